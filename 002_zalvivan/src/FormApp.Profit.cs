/*
 * Edits and exports the activity profit book. EditProfit opens a modal form that starts blank, is
 * filled from an existing outcome row, or is seeded from a craft plan. On save it parses each
 * field and runs the outcome through ProfitRules.Check. It then applies the result to a JSON deep
 * copy of profitBook and passes that copy to CommitProfit, so a failed save leaves the live book
 * untouched. ExportProfit validates the whole book and writes it as JSON to a file the user picks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace ZalviVan
{
    public partial class FormApp
    {
        /// <summary>
        /// A null row creates a new outcome, and a non-null row is replaced in place by its Id. A
        /// non-null plan supplies the Craft kind, the plan name as the note and its Id as
        /// Reference. It also supplies an estimate when its sale price is fresh. While
        /// profitBlocked is set, the method shows a message and changes nothing.
        /// </summary>
        void EditProfit(ActivityOutcome row, CraftPreparationPlan plan)
        {
            if (profitBlocked)
            {
                MessageBox.Show(this, "Archive de bilans préservée ; modification bloquée.");
                return;
            }
            // Declared outside the try so the finally block can dispose the dialog even if
            // building it throws partway through.
            Form f = null;
            try
            {
                f = HubDialog(row == null ? "Mon bilan d’activité" : "Modifier mon bilan", 820);
                FlowLayoutPanel panel = HubBody(f);
                HubNote(panel, "Renseigne seulement les montants que tu connais. L’estimation n’est jamais considérée comme de l’argent encaissé. Les coûts comprennent les achats, matières, taxes, ateliers et transports que tu souhaites compter.", 85);
                ComboBox kind = HubCombo();
                kind.Items.AddRange(ProfitRules.Kinds);
                // A new row defaults to Craft when opened from a plan and to Récolte otherwise; an
                // edit keeps the stored kind.
                kind.SelectedItem = row == null ? (plan == null ? "Récolte" : "Craft") : row.Kind;
                HubField(panel, "Activité", kind);
                // Stored times are UTC text and the picker works in local time; the save handler
                // converts back with ToUniversalTime.
                DateTimePicker at = new DateTimePicker { Width = 330, Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy HH:mm", Value = row == null ? DateTime.Now : UniverseRules.Utc(row.At).ToLocalTime() };
                HubField(panel, "Date du bilan", at);
                var defaults = RecordingDefaults();
                ManagerTextBox player = new ManagerTextBox { Width = 330, MaxLength = 100, Text = row == null ? defaults.Player : row.Player };
                HubField(panel, "Personnage", player);
                ComboBox server = HubCombo();
                server.Items.AddRange(RecordingRules.Servers);
                server.SelectedItem = row == null ? defaults.Server : row.Server;
                HubField(panel, "Serveur", server);
                // The estimate uses a stored value first. Otherwise it is the produced quantity
                // times the plan's sale price, when that price passes PreparationMath.Fresh at the
                // current UTC time. Failing both, it is blank. For example, 40 produced at a sale
                // of 250 gives 10000.
                ManagerTextBox estimate = new ManagerTextBox { Width = 260, Text = row != null && row.Estimated.HasValue ? row.Estimated.Value.ToString() : ((plan != null && PreparationMath.Fresh(plan.Sale, plan.SaleObserved, plan.SaleMarkets, DateTime.UtcNow)) ? ((decimal)PreparationMath.Produced(plan) * plan.Sale.Value).ToString() : "") };
                HubField(panel, "Valeur estimée (facultative, silvers)", estimate);
                // Blank and 0 differ here: blank stays null and means unknown, while 0 records
                // that nothing was received.
                ManagerTextBox received = new ManagerTextBox { Width = 260, Text = row != null && row.Received.HasValue ? row.Received.Value.ToString() : "" };
                HubField(panel, "Argent réellement reçu (vide si inconnu ; 0 si aucun)", received);
                ManagerTextBox costs = new ManagerTextBox { Width = 260, Text = row == null ? "0" : row.Costs.ToString() };
                HubField(panel, "Total des coûts connus (silvers)", costs);
                CheckBox complete = new CheckBox { Text = "J’ai vérifié tous les frais et coûts de ce bilan", AutoSize = true, Checked = row != null && row.CostsComplete, ForeColor = Theme.Gold };
                panel.Controls.Add(complete);
                ManagerTextBox minutes = new ManagerTextBox { Width = 260, Text = row != null && row.Minutes.HasValue ? row.Minutes.Value.ToString() : "" };
                HubField(panel, "Durée en minutes (facultative)", minutes);
                ManagerTextBox note = new ManagerTextBox { Width = 640, MaxLength = 1000, Text = row == null ? (plan == null ? "" : plan.Name) : row.Note };
                HubField(panel, "Description", note);
                HubButton(panel, "Enregistrer le bilan", () =>
                {
                    try
                    {
                        // Each parser and Check may throw; the catch below shows the message and
                        // keeps the dialog open with the entered values.
                        decimal? won = ProfitRules.Parse(received.Text);
                        long?est = ProfitRules.ParseEstimate(estimate.Text);
                        long cost = ProfitRules.ParseCost(costs.Text);
                        int?m = ProfitRules.ParseMinutes(minutes.Text);
                        // Reference follows the plan when one is given and otherwise keeps the
                        // edited row's reference. An edit keeps its Id so the replacement below
                        // can find it.
                        ActivityOutcome o = ProfitRules.Check(new ActivityOutcome
                        {
                            Id = row == null ? null : row.Id,
                            At = UniverseRules.TextUtc(at.Value.ToUniversalTime()),
                            Kind = kind.SelectedItem as string,
                            Reference = plan == null ? (row == null ? null : row.Reference) : plan.Id,
                            Player = player.Text,
                            Server = server.SelectedItem as string,
                            Estimated = est,
                            Received = won,
                            Costs = cost,
                            CostsComplete = complete.Checked,
                            Minutes = m,
                            Note = note.Text
                        });
                        // Serializing and deserializing gives an independent copy, so the add or
                        // replace below never touches profitBook itself; only CommitProfit
                        // receives the result.
                        ProfitBook next = Model.Json().Deserialize<ProfitBook>(Model.Json().Serialize(profitBook));
                        if (row == null)
                        {
                            next.Rows.Add(o);
                        }
                        else
                        {
                            // Matched by Id. If the row has left the book meanwhile, the save
                            // fails rather than appending a duplicate.
                            int ix = next.Rows.FindIndex(x => x.Id == row.Id);
                            if (ix < 0) throw new Exception("Bilan introuvable dans l’archive.");
                            next.Rows[ix] = o;
                        }
                        CommitProfit(next);
                        f.DialogResult = DialogResult.OK;
                        f.Close();
                    }
                    catch (Exception e) { MessageBox.Show(this, e.Message); }
                });
                HubButton(panel, "Annuler", () => { f.DialogResult = DialogResult.Cancel; f.Close(); });
                ManagerStyle.Apply(f);
                f.ShowDialog(this);
            }
            finally
            {
                if (f != null) f.Dispose();
            }
        }
        void ExportProfit()
        {
            // A null path means the save dialog was cancelled.
            string file = PickSave("Bilans JSON (*.json)|*.json", "SOLNERA-bilans-activites.json");
            if (file == null) return;
            // Validation runs before the write, so if it throws the target file is not written.
            ProfitRules.Validate(profitBook);
            Model.AtomicWrite(file, Model.Json().Serialize(profitBook));
        }
    }
}
