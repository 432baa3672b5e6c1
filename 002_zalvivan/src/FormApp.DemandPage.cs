/*
 * Builds two pages of the main window and keeps the device sync state. The progress page is
 * rebuilt by moving controls already placed on other workspace pages into a new tab control under
 * two clickable summary cards. The demand page gets its data through ApplyDemandFeed, which checks
 * the account and guild before storing the feed and calling RenderDemands. RenderDemands reuses
 * one card per key and calls LayoutDemandCard on each to rebuild its content; every expand,
 * collapse or tab change re-runs it, with open or closed state held in demandExpansion and scoped
 * to the signed-in actor. Sync state is read once from a JSON file, and a failed read sets
 * syncBlocked, after which SaveDeviceSync throws instead of writing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace ZalviVan;

public partial class FormApp : Form {
    private ValuationSettings valuationSettings;
    private Label status;
    private string selected;
    private CallReminderPrefs callReminderPrefs;
    /// <summary>
    /// When true, LocalSyncDocument throws for the "projects" key instead of serializing the
    /// production data.
    /// </summary>
    private bool preparationBlocked;
    /// <summary>
    /// Its SelectedIndex is written into the "interface" sync document.
    /// </summary>
    private ComboBox dashboardPeriod;
    /// <summary>
    /// Stays null until ConnectProgressPage runs, and RefreshProgressSummary returns at once while
    /// it is null.
    /// </summary>
    private TabControl progressTabs;
    private SummaryCard progressFame;
    private SummaryCard progressDps;

    private void ConnectProgressPage() {
        var combatOld = workspace.Pages[2]; var fameOld = workspace.Pages[15];
        // Both control lists are copied to arrays first, because moving a control to a new parent
        // changes the collection being enumerated.
        var combatControls = combatOld.Controls.Cast<Control>().ToArray();
        var fameControls = fameOld.Controls.Cast<Control>().ToArray();
        combatOld.Controls.Clear(); fameOld.Controls.Clear();
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        // Row 0 has a fixed 92 px for the two summary cards, and row 1 takes all remaining height
        // for the tabs.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        combatOld.Controls.Add(root);
        var summary = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        summary.Controls.Add(progressFame, 0, 0); summary.Controls.Add(progressDps, 1, 0);
        root.Controls.Add(summary, 0, 0);
        progressTabs = new ManagerTabs { Dock = DockStyle.Fill };
        var combatPage = Page(progressTabs, "Détail des combats"); combatPage.Padding = Padding.Empty;
        // When the older two-tab combat section exists, the contents of its first and second tabs
        // move into the combat and manual-measure tabs, and the emptied tab control is disposed
        // and the field cleared. Otherwise the combat page's own original controls go into the
        // combat tab.
        if (combatSectionTabs != null) {
            var oldCombat = combatSectionTabs;
            foreach (Control c in oldCombat.TabPages[0].Controls.Cast<Control>().ToArray()) combatPage.Controls.Add(c);
            var measurePage = Page(progressTabs, "Relevés manuels"); measurePage.Padding = Padding.Empty;
            foreach (Control c in oldCombat.TabPages[1].Controls.Cast<Control>().ToArray()) measurePage.Controls.Add(c);
            combatSectionTabs = null; oldCombat.Dispose();
        } else foreach (Control c in combatControls) combatPage.Controls.Add(c);
        var famePage = Page(progressTabs, "Détail de la Fame"); famePage.Padding = Padding.Empty;
        foreach (Control c in fameControls) famePage.Controls.Add(c);
        if (progressTabs.TabPages.Count == 3) { var tab = progressTabs.TabPages[1]; progressTabs.TabPages.Remove(tab); progressTabs.TabPages.Add(tab); }
        var groupPage = Page(progressTabs, "Résultats du groupe"); groupPage.Padding = Padding.Empty;
        // The group results come from workspace page 6, whose controls are moved, not copied.
        foreach (Control c in workspace.Pages[6].Controls.Cast<Control>().ToArray()) groupPage.Controls.Add(c);
        {
            var tab = progressTabs.TabPages[2];
            progressTabs.TabPages.Remove(tab);
            progressTabs.TabPages.Add(tab);
        }
        progressTabs.SelectedIndexChanged += (o, e) => UpdateSessionBar();
        root.Controls.Add(progressTabs, 0, 1);
        progressFame.Cursor = progressDps.Cursor = Cursors.Hand;
        progressFame.Click += (o, e) => progressTabs.SelectedIndex = 1;
        progressDps.Click += (o, e) => progressTabs.SelectedIndex = 0;
    }
    /// <summary>
    /// The Fame card shows the chosen session's total with thousands grouping, or a dash and a hint
    /// when there is no session.
    /// </summary>
    private void RefreshProgressSummary() {
        if (progressTabs == null) return;
        var session = ChosenFame();
        progressFame.Update(session == null ? "—" : session.State.Total.ToString("N0"), session == null ? "Démarre le suivi de Fame" : session.Player + " · " + session.Server + " · " + session.State.Count + " gains", Theme.Gold);
        var recording = RecordingDefaults();
        // The combat shown is the displayed one, or else the dashboard combat for the recording
        // defaults' player and server. It is labelled "in progress" only when it is the very
        // object held in combatSnapshot and a combat is running.
        var combat = DisplayedCombat() ?? DashboardCombat(recording.Player, recording.Server);
        var leader = DashboardRules.Leader(combat);
        progressDps.Update(leader == null ? "—" : leader.Dps.ToString("N1") + " / s", leader == null ? "Aucune mesure de dégâts" : leader.Name + " · " + (ReferenceEquals(combat, combatSnapshot) && CombatRunning ? "mesure en cours" : "dernière mesure") + (combat.auto_party && !combat.party_known ? " · groupe non reçu" : ""), Theme.GoldLight);
    }

    private async Task OpenDemandCraftProgress() {
        // Does nothing unless a guild is selected; workspace page 4 is shown before the refresh
        // starts.
        if (demandsGuild.SelectedItem is HubGuild) { workspace.Show(4); await RefreshNativeDemands(); }
    }
    private void MakeDemandPage(Control page) {
        // Four rows: a 52 px button bar, a 44 px guild list, a 48 px status label, and the tabs
        // filling the rest.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(8) };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        page.Controls.Add(root);
        var bar = Flow();
        // Refreshes the demands of the selected guild, or reloads the guild list when no guild is
        // selected. The task is discarded, so the button does not wait for it.
        HubButton(bar, "Actualiser", () => { var _ = demandsGuild.SelectedItem is HubGuild ? RefreshNativeDemands() : LoadDemandGuilds(); }).Width = 150;
        var create = HubButton(bar, "Nouvelle demande", () => { var _ = NewNativeDemand(); }); create.Width = 190; create.Primary = true;
        HubButton(bar, "Mes serveurs", () => { var _ = LoadDemandGuilds(); }).Width = 155;
        // Collapses every card of the current view for the selected guild, then redraws.
        demandCollapse = HubButton(bar, "Tout replier", () => {
            if (demandsGuild.SelectedItem is HubGuild guild) demandExpansion.Collapse(CurrentDemandsView, guild.id);
            RenderDemands();
        }); demandCollapse.Width = 145;
        root.Controls.Add(bar, 0, 0);
        demandsGuild = HubCombo(); demandsGuild.Width = 500; root.Controls.Add(demandsGuild, 0, 1);
        demandsGuild.SelectedIndexChanged += DemandsGuildChanged;
        demandsState = Theme.Label("Connecte Discord, puis clique Actualiser mes serveurs.", 10, Theme.Muted); demandsState.Dock = DockStyle.Fill; root.Controls.Add(demandsState, 0, 2);
        demandsTabs = new ManagerTabs { Dock = DockStyle.Fill };
        var mine = Page(demandsTabs, "Mes demandes et mes parts"); var guildPage = Page(demandsTabs, "Demandes de ma guilde");
        demandCards = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg }; mine.Controls.Add(demandCards);
        // One card panel is shared by both tabs: it is moved into whichever tab is selected and
        // redrawn, because CurrentDemandsView, and so every card key, depends on the selected tab.
        demandsTabs.SelectedIndexChanged += (o, e) => { demandsTabs.SelectedTab.Controls.Add(demandCards); RenderDemands(); };
        root.Controls.Add(demandsTabs, 0, 3);
        // Card widths derive from the panel's client width, so each resize lays every card out
        // again.
        demandCards.Resize += (o, e) => RenderDemands();
    }
    private void ClearDemandCards() {
        // Bumps demandsGeneration and drops the stored feed before disposing each card, so a later
        // RenderDemands draws the empty state.
        demandsGeneration++; demandsData = null;
        if (demandCards != null && !demandCards.IsDisposed) {
            foreach (Control c in demandCards.Controls.Cast<Control>().ToArray()) { c.Dispose(); }
            demandCards.Controls.Clear();
        }
    }
    private void ShowDemandPage() {
        // Guilds load only for a signed-in player with an empty guild list; a signed-in player who
        // already has guilds gets no action here.
        if (playerSession != null && demandsGuild.Items.Count == 0) _ = LoadDemandGuilds();
        else if (playerSession == null) demandsState.Text = "Connecte ton compte Discord avec le bouton Connexions en bas à gauche.";
    }
    /// <summary>
    /// Index 1 maps to the guild view and every other index, including -1, to the personal view.
    /// The string is part of each expansion key, so one demand keeps separate open or closed state
    /// in each tab.
    /// </summary>
    private string CurrentDemandsView { get { return demandsTabs.SelectedIndex == 1 ? "demands-guild" : "demands-mine"; } }
    private void ApplyDemandFeed(HubDemands data, string guild, string actor) {
        // Rejects the feed when the player signed out, the actor changed since the request, the
        // feed names another actor, or any request belongs to another guild. An empty request list
        // passes the guild check.
        if (playerSession == null || playerSession.actor != actor || data.actor != actor || data.requests.Any(r => r.guild_id != guild)) throw new Exception("Le compte ou la guilde a changé. Actualise les demandes.");
        demandExpansion.Scope(actor);
        demandsData = data; demandsUpdated = DateTime.Now; RenderDemands();
    }
    private void RenderDemands() {
        // The renderingDemands flag makes any call arriving while a render is running return at
        // once, and the finally block clears it even on an exception.
        if (renderingDemands || demandCards == null || demandCards.IsDisposed) return;
        renderingDemands = true;
        try {
            // AutoScrollPosition reports a negative Y, so it is negated here and assigned back
            // after layout to keep the reader's scroll position.
            var preserveY = -demandCards.AutoScrollPosition.Y;
            demandExpansion.Scope(playerSession == null ? null : playerSession.actor);
            demandCards.SuspendLayout(); demandCards.AutoScroll = false;
            var selected = demandsGuild.SelectedItem as HubGuild;
            // Cards are drawn only when the feed exists, belongs to the signed-in actor and a
            // guild is selected; otherwise the list is empty.
            bool current = demandsData != null && playerSession != null && demandsData.actor == playerSession.actor && selected != null;
            // Only the selected guild's requests are kept, and duplicate ids keep their first
            // occurrence: two rows with id 7 give one card.
            var rows = current ? demandsData.requests.Where(r => r.guild_id == selected.id).GroupBy(r => r.id).Select(g => g.First()).ToArray() : new HubDemand[0];
            // Cards update in place to avoid a full flicker on request, progress or expand actions.
            var previous = demandCards.Controls.OfType<NativeDemandCard>().ToDictionary(c => c.Key);
            // Non-card children, such as the empty-state label from the last render, are disposed
            // on every pass.
            foreach (Control stale in demandCards.Controls.Cast<Control>().Where(c => !(c is NativeDemandCard)).ToArray()) stale.Dispose();
            int y = 0, order = 0;
            foreach (var row in rows) {
                NativeDemandCard card; var key = CallExpansionMemory.Key(CurrentDemandsView, row.guild_id, row.id);
                if (!previous.TryGetValue(key, out card)) { card = new NativeDemandCard { Key = key, BackColor = Theme.Panel }; card.Paint += (pe, ev) => PageScroll.Card(ev.Graphics, new Rectangle(0, 0, card.Width, card.Height), true, 7); demandCards.Controls.Add(card); }
                else previous.Remove(key);
                // Cards stack with a 10 px gap, and the child index follows row order. With
                // heights 120 and 200, the second card sits at y 130 and y ends at 340, which
                // becomes the scroll height.
                card.Update(row); demandCards.Controls.SetChildIndex(card, order++); LayoutDemandCard(card); card.Location = new Point(0, y); y += card.Height + 10;
            }
            foreach (var stale in previous.Values) stale.Dispose();
            // With no cards, a hint label at least 200 px wide is shown, and 75 px of scroll
            // height is reserved for it.
            if (y == 0) { var message = Theme.Label(current ? "Aucune demande ouverte dans cette vue." : "Connecte Discord et choisis une guilde pour afficher les demandes.", 11, Theme.Muted); message.SetBounds(15,15,Math.Max(200,demandCards.ClientSize.Width-30),46); demandCards.Controls.Add(message); y = 75; }
            demandCards.AutoScrollMinSize = new Size(0, y); demandCards.AutoScroll = true;
            demandCards.ResumeLayout(); demandCards.AutoScrollPosition = new Point(0, preserveY);
            // The status line is only rewritten when a current feed is shown; a partial feed adds
            // a note.
            if (current) demandsState.Text = rows.Length + " demande(s) dans cette vue · actualisé à " + demandsUpdated.ToString("HH:mm:ss") + (demandsData.partial ? " · affichage partiel" : "") + "\nDéplie celles qui t’intéressent. Actualise après une modification dans Discord.";
        } finally { renderingDemands = false; }
    }
    private void LayoutDemandCard(NativeDemandCard card) {
        // Every child is disposed and rebuilt on each call, and y tracks the next free vertical
        // position.
        foreach (Control c in card.Controls.Cast<Control>().ToArray()) c.Dispose();
        card.Controls.Clear();
        card.Width = Math.Max(330, demandCards.ClientSize.Width - 25);
        var r = card.Row; var d = r.data; var totals = DemandCardSummary.Totals(r); card.Expanded = demandExpansion.IsOpen(CurrentDemandsView, r.guild_id, r.id);
        // Content width leaves 14 px margins on each side. The title keeps room for the 156 px
        // toggle plus 12 px: a 600 px card gives width 572 and a title width of 404.
        int width = card.Width - 28, y = 14, toggleWidth = 156, titleWidth = Math.Max(100, width - toggleWidth - 12);
        var title = Theme.Label(d.kind + " · " + DemandTitle(d), 12, Theme.Text);
        title.Font = Theme.Font(12, FontStyle.Bold); title.UseMnemonic = false; title.AutoSize = false;
        // Title height is the wrapped text height plus 6, never below 34, and y then advances by
        // at least 40 so the 36 px toggle fits.
        int titleHeight = Math.Max(34, TextRenderer.MeasureText(title.Text, title.Font, new Size(titleWidth, 5000), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + 6);
        title.SetBounds(14, y, titleWidth, titleHeight); card.Controls.Add(title);
        var toggle = new ManagerButton { Name = "DemandToggle", Text = card.Expanded ? "▾ Réduire" : "▸ Voir les détails", Width = toggleWidth, Height = 36 }; toggle.AccessibleName = (card.Expanded ? "Réduire " : "Déplier ") + title.Text; toggle.SetBounds(card.Width - 14 - toggleWidth, y, toggleWidth, 36);
        toggle.Click += (o, e) => { demandExpansion.Toggle(CurrentDemandsView, r.guild_id, r.id); RenderDemands(); };
        // Whole-card clicking only controls the title. Action buttons keep their own behaviour.
        title.Cursor = Cursors.Hand; title.Click += (o, e) => { demandExpansion.Toggle(CurrentDemandsView, r.guild_id, r.id); RenderDemands(); };
        card.Controls.Add(toggle); y += Math.Max(titleHeight, 40) + 4;
        // Places a word-wrapped label across the full content width at y, with its measured height
        // plus 4 and a minimum of 18, then moves y below it. NoPrefix and UseMnemonic false keep
        // any ampersand in the text visible.
        Action<string, float, Color, bool> add = (text, size, color, bold) => {
            var l = Theme.Label(text, size, color); if (bold) l.Font = Theme.Font(size, FontStyle.Bold);
            l.UseMnemonic = false; l.AutoSize = false; int height = Math.Max(18, TextRenderer.MeasureText(text, l.Font, new Size(width, 5000), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + 4); l.SetBounds(14, y, width, height); y += height; card.Controls.Add(l);
        };
        var roleLabel = playerSession != null && r.owner_id == playerSession.actor ? "Ta demande" : "Demande de guilde";
        add(DemandCardSummary.Status(r.status) + "   ·   " + roleLabel + "   ·   #" + r.id, 9, Theme.Gold, false);
        add("Reçu : " + totals.Received.ToString("N0") + " / " + d.quantity.ToString("N0") + "   ·   À prendre : " + totals.Available.ToString("N0"), 10, Theme.Text, false);
        var progress = new DemandProgress { Name = "DemandProgress", Percent = totals.Percent }; progress.SetBounds(14, y + 2, width, 8); card.Controls.Add(progress); y += 17;
        // mine stays null when no one is signed in or the actor has no entry in people, and then
        // the personal share line is skipped.
        DemandPerson mine = null; if (playerSession != null) r.people.TryGetValue(playerSession.actor, out mine);
        if (mine != null) add("Ma part : " + mine.quantity.ToString("N0") + "   ·   Livré : " + mine.received.ToString("N0"), 9, Theme.Muted, false);
        var deadline = DemandCardSummary.Deadline(d.deadline); if (deadline.Length > 0) add(deadline, 9, Theme.Muted, false);
        // A collapsed card stops after the summary lines, with 7 px of bottom padding.
        if (!card.Expanded) { card.Height = y + 7; card.Invalidate(); return; }
        y += 7; var line = new Panel { BackColor = Color.FromArgb(72,65,42) }; line.SetBounds(14,y,width,1); card.Controls.Add(line); y += 12;
        add("DÉTAILS DE LA DEMANDE", 9, Theme.Gold, true);
        add("Demandé : " + d.quantity.ToString("N0") + "   ·   Réservé : " + totals.Reserved.ToString("N0") + "   ·   Reçu : " + totals.Received.ToString("N0"), 10, Theme.Text, false);
        if (d.kind == "Craft") add("Qualité minimale : " + d.quality, 10, Theme.Text, false);
        if (d.kind == "Transport") { add("Chargement : " + d.cargo + "\nVolume / poids : " + d.volume, 10, Theme.Text, false); add("Risque : " + d.risk + (d.red_zone?" · passage en zone rouge":"") + "\nRécompense : " + d.reward.ToString("N0") + " silver · valeur du chargement : " + d.value.ToString("N0") + " silver", 10, Theme.Text, false); }
        add(string.IsNullOrWhiteSpace(d.note) ? "Aucune consigne supplémentaire." : d.note, 10, Theme.Text, false);
        // Craft cards carry three 185 px buttons, so below 620 px the panel gets two rows' height
        // for wrapping; other kinds carry two buttons and one row.
        y += 6; var buttons = new FlowLayoutPanel { WrapContents = true, Height = d.kind == "Craft" && width < 620 ? 88 : 44 }; buttons.SetBounds(14,y,width,buttons.Height);
        var open = new ManagerButton { Text = "Voir / participer", Width = 185 }; open.Click += async (o, e) => await OpenNativeDemand(r); buttons.Controls.Add(open);
        if (d.kind == "Craft") { var prep = new ManagerButton { Text = "Préparer ce craft", Width = 185 }; prep.Click += (o, e) => PrepareDemandCraft(r); buttons.Controls.Add(prep); }
        // A failure while opening the link shows its message in the status label and is not
        // raised.
        var discord = new ManagerButton { Text = "Voir dans Discord", Width = 185 }; discord.Click += (o, e) => { try { OpenWeb(r.Url); } catch (Exception ex) { demandsState.Text = ex.Message; } }; buttons.Controls.Add(discord);
        card.Controls.Add(buttons); y += buttons.Height + 12; card.Height = y; card.Invalidate();
    }
    /// <summary>
    /// Craft gives item plus tier.enchantment, so tier 4 and enchantment 1 give "4.1". Transport
    /// gives departure → destination, and every other kind gives material, tier.enchantment and
    /// city.
    /// </summary>
    private static string DemandTitle(DemandData d) {
        if (d.kind == "Craft") return d.item + " " + d.tier + "." + d.enchantment;
        if (d.kind == "Transport") return d.departure + " → " + d.destination;
        return d.material + " " + d.tier + "." + d.enchantment + " · " + d.city;
    }
    private async Task NewNativeDemand() {
        // Does nothing unless a player is signed in and a guild is selected.
        if (playerSession == null || !(demandsGuild.SelectedItem is HubGuild guild)) return;
        await SendDemand();
    }
    private bool ConfirmSyncConflict(string message) {
        // Returns true only when the user answers Yes.
        return MessageBox.Show(this, message, "Résoudre le conflit", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
    }
    private string SyncPath{get{return Path.Combine(DataRoot,"sync-state-v1.json");}}
    private void InitializeDeviceSync() {
        // A file over 5,000,000 bytes is treated like unreadable or invalid JSON. All of these
        // block sync and start from empty memory, while the file stays on disk.
        try { if (File.Exists(SyncPath)) { if (new FileInfo(SyncPath).Length>5000000) throw new Exception(); deviceSync=Model.Json().Deserialize<DeviceSyncMemory>(File.ReadAllText(SyncPath)); DeviceSyncRules.Validate(deviceSync); } }
        catch { syncBlocked=true; deviceSync=new DeviceSyncMemory(); syncMessage="L’ancien état de synchronisation est illisible et conservé. Aucune transmission automatique."; }
        // The timer starts only once the window is first shown and is disposed when the window
        // closes.
        syncTimer.Tick += async (o,e2) => await SynchronizeDevice(false);
        Shown += (o,e2) => syncTimer.Start();
        FormClosed += (o,e2) => syncTimer.Dispose();
        RenderDeviceSync();
    }
    /// <summary>
    /// Refuses to write while blocked, so the unreadable file is never overwritten. The state is
    /// validated before each atomic write.
    /// </summary>
    private void SaveDeviceSync() { if (syncBlocked) throw new Exception("Ancien état de synchronisation préservé."); DeviceSyncRules.Validate(deviceSync); Model.AtomicWrite(SyncPath,Model.Json().Serialize(deviceSync)); }
    /// <summary>
    /// Serializes the current local state for one sync key; any unknown key throws.
    /// </summary>
    private string LocalSyncDocument(string key) {
        switch(key){
            case "interface":
                return Model.Json().Serialize(new SyncedInterface{Navigation=statsView.Navigation,DashboardPeriod=dashboardPeriod.SelectedIndex,SilverPeriod=bookPeriod.SelectedIndex});
            case "prices":
                return Model.Json().Serialize(valuationSettings);
            case "reminders":
                return Model.Json().Serialize(new SyncedReminders{Minutes=callReminderPrefs.Minutes,Enabled=callReminderPrefs.Enabled,Sound=callReminderPrefs.Sound,Changes=callReminderPrefs.Changes});
            case "projects":
                if(preparationBlocked)throw new Exception("Projets illisibles : synchronisation des projets bloquée.");
                // Production data is validated before it is serialized, so invalid projects raise
                // instead of being sent.
                ProductionRules.Validate(production);return Model.Json().Serialize(production);
        } throw new Exception("Document inconnu.");
    }
    private bool EmptySyncDocument(string key,string local){
        // Projects count as empty when there are no plans or harvest entries and every stock
        // quantity is zero; an empty stock list also passes.
        if(key=="projects")return production.Plans.Count==0&&production.Stock.All(x=>x.Quantity==0)&&production.Harvest.Count==0;
        // Aucune préférence enregistrée n’est un état initial neutre : il ne doit pas écraser
        // les réglages déjà présents sur un autre PC lors de la création du compte.
        string empty=key=="interface"?Model.Json().Serialize(new SyncedInterface()):key=="prices"?Model.Json().Serialize(new ValuationSettings()):Model.Json().Serialize(new SyncedReminders());
        // The check compares serialized strings, so the local document is empty only when it
        // serializes exactly like a default-constructed object.
        return local==empty;
    }
}
