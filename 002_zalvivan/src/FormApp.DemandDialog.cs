/*
 * Two modal flows for guild demands: one opens an existing demand so the current player can
 * reserve, withdraw, confirm a receipt, close or cancel it, and the other builds and publishes a
 * new demand. Both first fetch hub data and pass its actor and timestamp to HubRules.Proof with
 * the session actor. The dialog's button callbacks only record what was chosen and set
 * DialogResult.OK. After the form is disposed, a second confirmation box must be accepted before
 * HubAction sends the change and RefreshNativeDemands reloads the list. Any exception ends the
 * flow in a message box instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.IO.Compression;

namespace ZalviVan
{
    public partial class FormApp : Form
    {
        /// <summary>
        /// Fetches the demand again by the guild and id of row instead of trusting the list entry.
        /// The revision from that fetch is later passed unchanged to HubAction together with the
        /// recorded action and payload.
        /// </summary>
        async Task OpenNativeDemand(HubDemand row)
        {
            try
            {
                DemandOptions options = await HubGet<DemandOptions>("/api/manager/hub?kind=demand&guild_id=" + row.guild_id + "&id=" + row.id);
                HubRules.Proof(options.actor, options.checked_at, playerSession.actor);
                HubDemand request = options.request;
                // The dialog opens only if the fetched request has data and people, lists at most
                // 25 people, and matches the guild and id of row; otherwise the thrown message is
                // shown by the catch below.
                if (request == null || request.data == null || request.people == null || request.people.Count > 25 || request.id != row.id || request.guild_id != row.guild_id) throw new Exception("Demande non vérifiable.");
                // action stays null unless a button callback sets it, so closing with Fermer sends
                // nothing.
                string actor = playerSession.actor, action = null; object payload = null;
                Form form = HubDialog("Demande #" + request.id, 775);
                try
                {
                    FlowLayoutPanel left = HubBody(form);
                    HubNote(left, DemandTitle(request.data) + "\n" + (request.data.note ?? ""), 75);
                    // The received figure sums every person's received count; for example, people
                    // at 3 and 5 on a quantity of 20 show "8 / 20".
                    HubNote(left, "Statut : " + request.status + " · reçu : " + request.people.Values.Sum(x => x.received) + " / " + request.data.quantity + "\nSeul le demandeur peut confirmer une réception ou terminer la demande.", 65);
                    // The name box is editable only when the server returned no name. When it is
                    // locked, the reserve payload sends null for the name rather than its text.
                    ManagerTextBox name = new ManagerTextBox { Width = 350, MaxLength = 30, Text = options.name ?? "", Enabled = options.name == null };
                    NumericUpDown quantity = new NumericUpDown { Minimum = 1, Maximum = 999999, Width = 180 };
                    // mine is null when the actor has no share yet. That starts the spinner at 1
                    // and hides the withdraw button.
                    DemandPerson mine; request.people.TryGetValue(actor, out mine);
                    // Clamped to at least 1 because Value below Minimum would throw; a share of 0
                    // therefore shows as 1.
                    quantity.Value = mine == null ? 1 : Math.Max(1, mine.quantity);
                    // Index 0 means not set. Harvest demands also offer T2 and T3, while the other
                    // kinds start at T4.
                    ComboBox level = HubCombo(); level.Items.Add("Non renseigné"); level.Items.AddRange(request.data.kind != "Récolte" ? new[] { "T4", "T5", "T6", "T7", "T8" } : new[] { "T2", "T3", "T4", "T5", "T6", "T7", "T8" });
                    level.SelectedItem = options.level ?? "Non renseigné";
                    HubField(left, "Pseudo Albion", name);
                    HubField(left, "Ma quantité totale prise en charge", quantity);
                    // Transport demands hide the tier field, and the reserve payload sends a null
                    // level for them, as it does when index 0 is selected.
                    if (request.data.kind != "Transport") HubField(left, "Tier maîtrisé (facultatif, mémorisé dans mon profil)", level);
                    FlowLayoutPanel buttons = new FlowLayoutPanel { Width = 680, Height = 95 }; left.Controls.Add(buttons);
                    // Reserving and withdrawing are offered only while the status is "open".
                    if (request.status == "open")
                    {
                        HubButton(buttons, "Prendre / modifier ma part", () =>
                        {
                            // An empty or blank name keeps the dialog open without recording an
                            // action.
                            if (string.IsNullOrWhiteSpace(name.Text)) { MessageBox.Show(form, "Confirme ton pseudo Albion."); return; }
                            action = "reserve"; payload = new { quantity = (int)quantity.Value, name = name.Enabled ? name.Text.Trim() : null, level = request.data.kind == "Transport" || level.SelectedIndex == 0 ? null : (string)level.SelectedItem };
                            form.DialogResult = DialogResult.OK;
                        });
                        if (mine != null) HubButton(buttons, "Libérer ma part non livrée", () => { action = "withdraw"; payload = new { }; form.DialogResult = DialogResult.OK; });
                    }
                    // Only the owner of an open demand sees the receipt, close and cancel
                    // controls.
                    if (actor == request.owner_id && request.status == "open")
                    {
                        ComboBox providers = HubCombo();
                        // Lists only people who still owe items; someone with quantity 10 and
                        // received 10 is left out, and if nobody owes anything the receipt fields
                        // are not added.
                        foreach (KeyValuePair<string, DemandPerson> r in request.people.Where(x => x.Value.received < x.Value.quantity)) providers.Items.Add(new DemandProviderChoice { Id = r.Key, Person = r.Value });
                        if (providers.Items.Count > 0)
                        {
                            providers.SelectedIndex = 0; HubField(left, "Membre dont je confirme la livraison", providers);
                            NumericUpDown received = new NumericUpDown { Minimum = 1, Maximum = 999999, Width = 180 }; HubField(left, "Quantité reçue maintenant", received);
                            // The payload carries both the newly received amount and the received
                            // count this dialog was showing for that provider.
                            HubButton(left, "Confirmer cette réception", () => { DemandProviderChoice choice = (DemandProviderChoice)providers.SelectedItem; action = "receive"; payload = new { provider_id = choice.Id, received = (int)received.Value, current = choice.Person.received }; form.DialogResult = DialogResult.OK; });
                        }
                        // Close and cancel both fall into the last branch of the confirmation
                        // message below.
                        HubButton(left, "Clôturer cette demande", () => { action = "closed"; payload = new { }; form.DialogResult = DialogResult.OK; });
                        HubButton(left, "Annuler cette demande", () => { action = "cancelled"; payload = new { }; form.DialogResult = DialogResult.OK; });
                    }
                    HubButton(left, "Fermer", () => form.Close());
                    ManagerStyle.Apply(form);
                    // Returning here still runs the finally, so the form is disposed on every
                    // path.
                    if (form.ShowDialog(this) != DialogResult.OK || action == null) return;
                }
                finally { form.Dispose(); }
                // Picks the confirmation text from the recorded action; any action other than
                // reserve, receive or withdraw gets the termination wording.
                string message = action == "reserve" ? "Enregistrer ta part sur la demande Discord ?" : action == "receive" ? "Confirmer que tu as réellement reçu cette quantité ?" : action == "withdraw" ? "Libérer ta quantité restante ? Les réceptions déjà confirmées restent enregistrées." : "Terminer cette demande ? Les parts restantes ne pourront plus être livrées sur cette demande.";
                if (MessageBox.Show(this, message, "Confirmer la modification", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // The request is sent only after this second confirmation, and the list is
                // refreshed only if the send did not throw.
                await HubAction(request.guild_id, "demand", request.id, options.revision, action, payload);
                await RefreshNativeDemands();
            }
            catch (Exception error) { MessageBox.Show(this, error.Message, "Demande de guilde"); }
        }

        /// <summary>
        /// Returns true only after the demand is published. It returns false if the user cancels
        /// the dialog or either confirmation, and after any error.
        /// </summary>
        async Task<bool> SendDemand()
        {
            try
            {
                HubContext context = await HubGet<HubContext>("/api/manager/hub?kind=context");
                HubRules.Proof(context.actor, context.checked_at, playerSession.actor);
                // Stops before building the form when the context lists no guild.
                if (context.guilds == null || context.guilds.Length == 0) throw new Exception("Aucune guilde Discord partagée avec le bot et un salon exploitable.");
                // These locals are filled by the create callback and read after the dialog closes,
                // because the form and its controls are disposed before publishing.
                DemandData sent = null; string gid = null, channelName = null, guildName = null;
                HubChannel destination = null;

                Form form = HubDialog("Créer une demande de guilde", 675);
                try
                {
                    FlowLayoutPanel left = HubBody(form);
                    // No guild is preselected, so the channel list stays empty until the user
                    // picks one. Until then the create button refuses with the channel message.
                    ComboBox guild = HubCombo(); guild.DisplayMember = "name"; guild.Items.AddRange(context.guilds);
                    ComboBox channel = HubCombo(); channel.DisplayMember = "name";
                    // ! Le salon choisi n’existe que s’il appartient à la guilde choisie.
                    guild.SelectedIndexChanged += delegate { channel.Items.Clear(); channel.Items.AddRange(((HubGuild)guild.SelectedItem).channels); if (channel.Items.Count > 0) channel.SelectedIndex = 0; };
                    HubField(left, "Guilde Discord", guild); HubField(left, "Salon", channel);
                    ComboBox kind = HubCombo(); kind.Items.AddRange(new[] { "Craft", "Transport", "Récolte", "Autre" }); kind.SelectedIndex = 0;
                    HubField(left, "Type de demande", kind);
                    ComboBox category = HubCombo(); category.DisplayMember = "name";
                    foreach (HubCategory entry in context.categories) category.Items.Add(entry);
                    ComboBox item = HubCombo(); item.DisplayMember = "name"; item.Sorted = true;
                    // Changing category refills the sorted item list and selects its first entry
                    // when there is one.
                    category.SelectedIndexChanged += delegate { item.Items.Clear(); if (category.SelectedItem is HubCategory) item.Items.AddRange(((HubCategory)category.SelectedItem).items); if (item.Items.Count > 0) item.SelectedIndex = 0; };
                    // Set after the handler is attached so that the first category's items are
                    // loaded.
                    if (category.Items.Count > 0) category.SelectedIndex = 0;
                    ComboBox material = HubCombo(); material.Items.AddRange(new[] { "Ressource", "Matériau" });
                    // "Aucune" stays at index 0 and is sent as that string when chosen.
                    ComboBox city = HubCombo(); city.Items.Add("Aucune"); city.Items.AddRange(context.cities); city.SelectedIndex = 0;
                    ComboBox from = HubCombo(); from.Items.AddRange(context.cities);
                    ComboBox to = HubCombo(); to.Items.AddRange(context.cities);
                    // Index 3 preselects T4.
                    ComboBox tier = HubCombo(); tier.Items.AddRange(new[] { "T1", "T2", "T3", "T4", "T5", "T6", "T7", "T8" }); tier.SelectedIndex = 3;
                    NumericUpDown enchant = new NumericUpDown { Minimum = 0, Maximum = 4 };
                    NumericUpDown amount = new NumericUpDown { Minimum = 1, Maximum = 999999, Width = 140, Value = 1 };
                    ComboBox quality = HubCombo(); quality.Items.AddRange(new[] { "Normale", "Bonne", "Exceptionnelle", "Exemplaire", "Chef-d’œuvre" });
                    ManagerTextBox cargo = new ManagerTextBox { Width = 350, MaxLength = 150 };
                    ManagerTextBox volume = new ManagerTextBox { Width = 230, MaxLength = 80 };
                    ComboBox risk = HubCombo(); risk.Items.AddRange(new[] { "Aucun", "PVP", "Contrebande" }); risk.SelectedIndex = 0;
                    CheckBox red = new CheckBox { Text = "Zone rouge ou PvP", Width = 330, AutoSize = false };
                    NumericUpDown reward = new NumericUpDown { Minimum = 0, Maximum = 3000000000, ThousandsSeparator = true, Width = 140 };
                    NumericUpDown value = new NumericUpDown { Minimum = 0, Maximum = 3000000000, ThousandsSeparator = true, Width = 140 };
                    ManagerTextBox note = new ManagerTextBox { Width = 567, Height = 58, Multiline = true };
                    DateTimePicker deadline = new DateTimePicker { Width = 210, Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy HH:mm", Checked = false };

                    // Shows the controls only when the current kind equals selected. If a
                    // control's Tag holds a Label, that label follows the same visibility.
                    Action<string, Control[]> visibility = delegate(string selected, Control[] controls)
                    {
                        foreach (Control control in controls) { control.Visible = selected == (string)kind.SelectedItem; if (control.Tag is Label) ((Control)control.Tag).Visible = selected == (string)kind.SelectedItem; }
                    };
                    // Kind indexes are 0 Craft, 1 Transport, 2 Harvest and 3 Other. Material and
                    // city show for indexes 1 and 2, and tier, enchantment and quantity are hidden
                    // only for Other.
                    EventHandler visibilityChanged = delegate
                    {
                        visibility("Craft", new Control[] { category, item, quality });
                        foreach (Control control in new Control[] { material, city }) { control.Visible = kind.SelectedIndex == 1 || kind.SelectedIndex == 2; if (control.Tag is Label) ((Control)control.Tag).Visible = kind.SelectedIndex == 1 || kind.SelectedIndex == 2; }
                        visibility("Transport", new Control[] { from, to, cargo, volume, risk, red, reward, value });
                        foreach (Control control in new Control[] { tier, enchant, amount }) { control.Visible = kind.SelectedIndex != 3; if (control.Tag is Label) ((Control)control.Tag).Visible = kind.SelectedIndex != 3; }
                    };
                    // The handler is attached after kind was set to index 0, so it first runs when
                    // the user changes the kind.
                    kind.SelectedIndexChanged += visibilityChanged;
                    HubField(left, "Catégorie", category); HubField(left, "Nom de l’objet", item); HubField(left, "Matière demandée", material); HubField(left, "Ville de récupération", city);
                    HubField(left, "Ville de départ", from); HubField(left, "Ville de livraison", to);
                    HubField(left, "Cargaison demandée", cargo); HubField(left, "Volume estimé", volume);
                    HubField(left, "Tier", tier); HubField(left, "Enchantement", enchant); HubField(left, "Quantité", amount); HubField(left, "Qualité minimale", quality);
                    HubField(left, "Risque accepté", risk); HubField(left, "", red); HubField(left, "Récompense", reward); HubField(left, "Valeur indicative", value);
                    HubField(left, "Remarques (500 caractères max.)", note); HubField(left, "Date limite (facultatif)", deadline);

                    FlowLayoutPanel row = new FlowLayoutPanel { Width = 680, Height = 110 }; left.Controls.Add(row);
                    HubButton(row, "Créer la demande dans Discord", delegate
                    {
                        // A null destination means no channel is selected, which includes the case
                        // where the chosen guild has no channels.
                        destination = channel.SelectedItem as HubChannel;
                        if (destination == null) { MessageBox.Show(form, "Choisis un salon où toi et le bot pouvez écrire."); return; }
                        HubGuild selectedGuild = (HubGuild)guild.SelectedItem;
                        gid = selectedGuild.id; guildName = selectedGuild.name;
                        channelName = destination.name;
                        // Every field is read whether or not it is visible, so hidden inputs still
                        // reach the payload. Quantity is forced to 1 for Other, and a checked
                        // deadline is sent as a UTC round-trip string.
                        sent = new DemandData
                        {
                            kind = (string)kind.SelectedItem,
                            category = category.SelectedItem is HubCategory ? ((HubCategory)category.SelectedItem).name : null,
                            item = item.SelectedItem as string, material = material.SelectedItem as string, city = city.SelectedItem as string,
                            departure = from.SelectedItem as string, destination = to.SelectedItem as string,
                            cargo = cargo.Text.Trim(), volume = volume.Text.Trim(),
                            tier = (string)tier.SelectedItem, enchantment = (int)enchant.Value, quantity = kind.SelectedIndex == 3 ? 1 : (int)amount.Value,
                            quality = (string)quality.SelectedItem, risk = (string)risk.SelectedItem, red_zone = red.Checked,
                            reward = (long)reward.Value, value = (long)value.Value, note = note.Text.Trim(),
                            deadline = deadline.Checked ? deadline.Value.ToUniversalTime().ToString("o") : null
                        };
                        // Craft needs an item. Transport needs different departure and destination
                        // cities and non-empty cargo and volume; for example, the same city at
                        // both ends keeps the dialog open.
                        if ((sent.kind == "Craft" && sent.item == null) || (sent.kind == "Transport" && (sent.departure == sent.destination || sent.cargo == "" || sent.volume == ""))) { MessageBox.Show(form, "Complète l’objet ou les détails du trajet."); return; }
                        // Craft and Other demands at T2 or T3 are refused, while Transport and
                        // Harvest accept any tier.
                        if (sent.kind != "Transport" && sent.kind != "Récolte" && (sent.tier == "T2" || sent.tier == "T3")) { MessageBox.Show(form, "Ce type de demande commence au T4."); return; }
                        form.DialogResult = DialogResult.OK;
                    });
                    HubButton(row, "Annuler", () => form.Close());
                    if (form.ShowDialog(this) != DialogResult.OK) return false;
                }
                finally { form.Dispose(); }
                // Fetches the context again after the dialog closes, because the guild or channel
                // may have become unavailable in the meantime.
                HubContext recheck = await HubGet<HubContext>("/api/manager/hub?kind=context");
                HubRules.Proof(recheck.actor, recheck.checked_at, playerSession.actor);
                // The guild id and channel id chosen in the dialog must both still appear in the
                // fresh context.
                if (!recheck.guilds.Any(x => x.id == gid && x.channels.Any(y => y.id == destination.id))) throw new Exception("La guilde ou le salon Discord n’est plus disponible. Ouvre la demande à nouveau.");
                if (MessageBox.Show(this, "Publier cette demande dans " + guildName + " / " + channelName + " ?", "Confirmer la publication", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return false;
                // A new demand is sent with no id and no revision.
                await HubAction(gid, "demand", null, null, "create", sent);
                MessageBox.Show(this, "Demande publiée dans " + guildName + " / " + channelName + ". Elle apparaît aussi dans l’onglet Demandes.", "Demande créée");
                // The list is refreshed before returning true, so the new demand can be found
                // there.
                await RefreshNativeDemands(); return true;
            }
            catch (Exception error) { MessageBox.Show(this, error.Message, "Nouvelle demande"); return false; }
        }
    }
}
