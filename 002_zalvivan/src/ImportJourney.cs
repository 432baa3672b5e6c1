/*
 * Draws the four setup steps of a guild register as side-by-side boxes. Steps are done, current or
 * pending according to the public fields. The owner sets those fields and the control repaints
 * when invalidated or resized.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalviVan {
    /// <summary>Étapes d’un registre de guilde : guilde ajoutée, copie depuis Albion, vérification des lignes, bilan enregistré.</summary>
    public sealed class ImportJourney : Control {
        public string Guild = "";
        public bool HasGuild, Watching, HasSaved;
        public int Pending;
        public ImportJourney() { Dock = DockStyle.Fill; Margin = new Padding(3); DoubleBuffered = true; ResizeRedraw = true; AccessibleName = "Étapes du registre"; }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e); var g = e.Graphics;
            // Each step depends on the earlier ones. Step 2 is done once lines are pending or
            // saved. Step 3 is done once something is saved and nothing is pending. Step 4 is done
            // once something is saved.
            bool[] done = { HasGuild, HasGuild && (Pending > 0 || HasSaved), HasGuild && HasSaved && Pending == 0, HasGuild && HasSaved };
            string[] titles = { "1. Ajouter ma guilde", "2. Copier dans Albion", "3. Vérifier les lignes", "4. Consulter le bilan" };
            string[] notes = { HasGuild ? Guild : "Aucune guilde pour ce registre",
                Watching ? "Réception des copies active" : "Copier dans Albion, puis Coller ici",
                Pending > 0 ? Pending + " lignes à vérifier" : "Aucune ligne en attente",
                HasSaved ? "Mouvements enregistrés" : "Après la première vérification" };
            // current is the first unfinished step, or -1 when all are done. The width is split
            // into four equal columns minus an 8 px margin.
            int current = Array.IndexOf(done, false), width = (Width - 8) / 4;
            // Gives screen readers the current step, since the steps exist only as painted text.
            AccessibleDescription = current < 0 ? "Toutes les étapes sont faites." : "Étape en cours : " + titles[current];
            for (int i = 0; i < 4; i++) {
                var box = new Rectangle(i * (width + 2), 2, width - 2, Height - 5);
                // Done steps are green, the current step gold and later steps muted.
                Color ink = done[i] ? Theme.Green : i == current ? Theme.Gold : Theme.Muted;
                using (var path = Theme.Round(box, 8)) using (var fill = new SolidBrush(i == current ? Theme.Raised : Theme.Panel)) using (var pen = new Pen(i == current ? Theme.Gold : Theme.Line)) { g.FillPath(fill, path); g.DrawPath(pen, path); }
                TextRenderer.DrawText(g, (done[i] ? "✓ " : "") + titles[i], Theme.Font(9f, FontStyle.Bold), new Rectangle(box.X + 10, box.Y + 6, box.Width - 16, 20), ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(g, notes[i], Theme.Font(8.5f), new Rectangle(box.X + 10, box.Y + 28, box.Width - 16, Math.Max(16, box.Height - 32)), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
        }
    }
}
