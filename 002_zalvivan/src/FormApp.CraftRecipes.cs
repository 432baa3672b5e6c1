/*
 * Runs three async actions for the form: a reminder poll, a craft-plan creator and a price
 * estimator. The poll fetches the player's calls from the hub, compares each one with its stored
 * record and shows tray balloons for changed calls or calls about to start. The plan creator picks
 * a catalog item in a dialog, loads and checks its recipe, then stores a new preparation plan. The
 * estimator prices the selected plan's materials and its sale item from market snapshots, and
 * swaps in the priced copy only if the user accepts. The two preparation actions share
 * preparationBusy, so only one can run at a time, and each saves with SavePreparations after
 * changing the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Security.Cryptography;

namespace ZalviVan
{
    public partial class FormApp : Form
    {
        private async Task PollCallRemindersAsync()
        {
            // The badge is refreshed before the guards, so it still updates when the poll itself
            // is skipped.
            UpdateConnectionBadge();
            if (!callReminderPrefs.Enabled || reminderBlocked || remindersBusy || hubActionBusy || playerSession == null || DateTime.UtcNow < remindersAfter || IsDisposed)
            {
                return;
            }
            remindersBusy = true;
            // The next poll is set one minute ahead before the request starts, so an in-flight or
            // successful poll cannot repeat sooner; the catch blocks may push it later.
            remindersAfter = DateTime.UtcNow.AddMinutes(1);
            // The actor is read before the await, so record keys use the session that was active
            // when the poll began.
            var actor = playerSession.actor;
            try
            {
                var live = await HubGet<PlayerCalls>("/api/manager/my-calls?offset=0&view=all");
                PlayerConnectionRules.Calls(live, actor, "all");
                var messages = new List<string>();
                foreach (var call in live.calls)
                {
                    // Records are keyed per hashed actor, guild and call, so two players on one
                    // machine keep separate reminder state.
                    var key = CallReminderRules.Hash(actor) + ":" + call.guild_id + ":" + call.id;
                    var version = CallReminderRules.Version(call);
                    var had = callReminderPrefs.Seen.TryGetValue(key, out var previous);
                    // A stored value has the form "version|reminderKey": "v3|abc" gives "v3" and
                    // "abc", and a value without "|" gives an empty reminder key.
                    var lastVersion = had ? previous.Split('|')[0] : null;
                    var lastReminder = had && previous.Contains("|") ? previous.Split('|')[1] : "";
                    // The reminder key hashes the start time together with the lead minutes, so a
                    // new start time or a new Minutes setting allows one more reminder for the
                    // same call.
                    var reminderKey = CallReminderRules.Hash(call.start + "|" + callReminderPrefs.Minutes);
                    var due = CallReminderRules.Due(call, DateTime.UtcNow, callReminderPrefs.Minutes);
                    // A change is reported only for a call seen in an earlier poll, so a first
                    // sighting never counts as a change. A change notice also wins over a due
                    // reminder in the same pass, and it applies only to cancelled or active calls.
                    if (had && lastVersion != version && callReminderPrefs.Changes && (call.status == "Annulée" || PlayerConnectionRules.Active(call)))
                    {
                        messages.Add(call.title + (call.status == "Annulée" ? " : call annulé." : " : horaire ou activité modifié."));
                    }
                    else if (due && lastReminder != reminderKey)
                    {
                        messages.Add(call.title + " : départ dans moins de " + callReminderPrefs.Minutes + " minutes.");
                        // Storing the key marks this reminder as sent, so later polls with the
                        // same start and minutes stay silent.
                        lastReminder = reminderKey;
                    }
                    // The record is written for every call, including new ones, so each version
                    // change is announced only once.
                    callReminderPrefs.Seen[key] = version + "|" + lastReminder;
                    // After the loop this holds the URL of the last call in the list.
                    notificationCallUrl = call.url;
                }
                if (callReminderPrefs.Seen.Count > 4000)
                {
                    // When the store grows past 4000 entries, it is cut to the first 3000 in
                    // dictionary enumeration order.
                    callReminderPrefs.Seen = callReminderPrefs.Seen.Take(3000).ToDictionary(x => x.Key, x => x.Value);
                }
                SaveReminders();
                if (messages.Count > 0 && callTray != null && !IsDisposed)
                {
                    // At most three lines are shown; with 5 messages the balloon lists 3 and ends
                    // with "Et 2 autre(s)." for 9000 ms.
                    callTray.ShowBalloonTip(9000, "Tes sorties SOLNERA", string.Join("\n", messages.Take(3)) + (messages.Count > 3 ? "\nEt " + (messages.Count - 3) + " autre(s)." : ""), ToolTipIcon.Info);
                    if (callReminderPrefs.Sound) System.Media.SystemSounds.Asterisk.Play();
                }
            }
            catch (CompanionRequestError httpError)
            {
                // Any pause the server asks for is honoured, but the retry never comes sooner than
                // 60 seconds.
                remindersAfter = DateTime.UtcNow.AddSeconds(Math.Max(60, httpError.Pause));
            }
            catch { remindersAfter = DateTime.UtcNow.AddMinutes(1); }
            finally { remindersBusy = false; }
        }

        private async Task LoadPreparationCatalogAsync()
        {
            // A second call while one is running returns quietly, with no message.
            if (preparationBusy) return;
            preparationBusy = true;
            try
            {
                // Each check below throws, and the outer catch shows its text in a message box;
                // the list holds at most 100 plans.
                if (preparationBlocked) throw new Exception("Archive préservée : préparation bloquée.");
                if (preparationPlans.Count >= 100) throw new Exception("Supprime un ancien projet avant d’en créer un autre.");
                // The catalog is fetched once and reused on later calls.
                if (preparationCatalog == null) preparationCatalog = await HubGet<CraftCatalog>("/api/manager/craft-catalog");
                if (preparationCatalog.items == null || preparationCatalog.items.Length > 10000) throw new Exception("Catalogue invalide.");
                // A pending demand fills in the default quantity and enchantment; otherwise they
                // are 1 and 0.
                CraftCatalogItem product = null; int quantity = preparationDemand == null ? 1 : preparationDemand.data.quantity; int enchantment = preparationDemand == null ? 0 : preparationDemand.data.enchantment; string region = "europe"; int quality = 1;
                using (var d = HubDialog("Choisir ma recette de craft", 655))
                {
                    var body = HubBody(d);
                    HubNote(body, preparationDemand == null ? "Choisis l’objet exact dans le catalogue. La recette provient du calculateur SOLNERA ; aucun matériau n’est deviné." : "Demande #" + preparationDemand.id + " : " + DemandTitle(preparationDemand.data) + "\nConfirme l’objet exact : certains noms du bot désignent une famille d’objets.", 68);
                    var search = new ManagerTextBox { Width = 665, MaxLength = 100, Text = preparationDemand == null ? "" : preparationDemand.data.item };
                    HubField(body, "Rechercher un nom ou un identifiant (ex. T4_BAG)", search);
                    var products = HubCombo();
                    HubField(body, "Objet exact", products);
                    // The search matches the term anywhere in the id or the French name, ignoring
                    // case, keeps the first 100 hits and selects the first one.
                    Action refreshProducts = () => { products.Items.Clear(); var term = (search.Text ?? "").Trim(); products.Items.AddRange(preparationCatalog.items.Where(x => x.id.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 || ((x.fr ?? "").IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0)).Take(100).Cast<object>().ToArray()); if (products.Items.Count > 0) products.SelectedIndex = 0; };
                    HubButton(body, "Rechercher (100 résultats maximum)", refreshProducts); refreshProducts();
                    var qty = new NumericUpDown { Minimum = 1, Maximum = 999999, Value = quantity, Width = 180 };
                    HubField(body, "Quantité d’objets à fabriquer", qty);
                    var enchant = new NumericUpDown { Minimum = 0, Maximum = 4, Value = enchantment, Width = 180 };
                    HubField(body, "Enchantement", enchant);
                    var server = HubCombo(); server.Items.AddRange(new object[] { "europe", "americas", "asia" }); server.SelectedIndex = 0; HubField(body, "Serveur Albion", server);
                    var qual = new NumericUpDown { Minimum = 1, Maximum = 5, Value = 1, Width = 180 };
                    HubField(body, "Qualité supposée pour le prix de vente (1 à 5)", qual);
                    // The chosen values are copied out only when an item is selected; setting OK
                    // closes the dialog.
                    HubButton(body, "Charger la recette", () => { product = products.SelectedItem as CraftCatalogItem; if (product == null) { MessageBox.Show(d, "Recherche puis choisis un objet exact."); return; } quantity = (int)qty.Value; enchantment = (int)enchant.Value; quality = (int)qual.Value; region = (string)server.SelectedItem; d.DialogResult = DialogResult.OK; });
                    HubButton(body, "Annuler", () => d.Close());
                    ManagerStyle.Apply(d);
                    // Cancelling returns through finally, which clears the busy flag and keeps the
                    // pending demand.
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                }
                var recipe = await HubGet<CraftRecipe>("/api/manager/craft-recipe?item=" + product.id + "&enchantment=" + enchantment);
                // The reply must echo the requested item and enchantment, list 1 to 30 materials
                // and give an output of 1 to 1000, or it is rejected.
                if (recipe.item != product.id || recipe.enchantment != enchantment || recipe.materials == null || recipe.materials.Length == 0 || recipe.materials.Length > 30 || (recipe.output < 1 || recipe.output > 1000)) throw new Exception("Recette non vérifiable.");
                // Demand links the plan as "guild:id" and stores the acting player; each material
                // is keyed by its price id.
                var p = new CraftPreparationPlan { Id = Guid.NewGuid().ToString("N"), Name = product.fr + " × " + quantity, Item = product.id, Enchantment = enchantment, Quantity = quantity, Output = recipe.output, Quality = quality, Region = region, Demand = preparationDemand == null ? null : preparationDemand.guild_id + ":" + preparationDemand.id, DemandActor = preparationDemand == null || playerSession == null ? null : playerSession.actor, Materials = recipe.materials.Select(m => new PreparationMaterial { Item = m.price_id, Name = MailItems.Label(m.price_id), PerBatch = m.count, Returnable = m.returnable }).ToList() };
                PreparationMath.Validate(p);
                preparationPlans.Add(p);
                try { SavePreparations(); }
                catch { preparationPlans.Remove(p); throw; }
                ReloadPreparations(p.Id);
                // The pending demand is cleared only after the plan has been saved.
                preparationDemand = null;
            }
            catch (Exception e) { MessageBox.Show(this, e.Message, "Préparation du craft"); }
            finally { preparationBusy = false; }
        }

        private async Task EstimatePreparationPricesAsync()
        {
            var p = SelectedPreparation;
            if (p == null || preparationBusy) return;
            preparationBusy = true;
            try
            {
            var settings = new ValuationSettings { Method = valuationSettings.Method, City = valuationSettings.City };
            // A JSON round trip makes a separate copy, so the displayed plan stays as it was until
            // the user confirms.
            var updated = Model.Json().Deserialize<CraftPreparationPlan>(Model.Json().Serialize(p));
            var valued = 0;
            foreach (var material in updated.Materials)
            {
                // Materials are always priced at quality "1".
                var price = await economyProvider.FetchAsync(QuabeVio.PriceQuery.Create(p.Region, material.Item, settings.QueryLocations, "1"), CancellationToken.None);
                var sample = CommonValuation.Calculate(price.Snapshot.Rows, p.Region, material.Item, 1, settings, DateTime.UtcNow);
                // When no sample is found, old prices are cleared instead of kept, so a material
                // is never left with a stale value.
                if (sample == null) { material.Unit = null; material.Observed = null; material.Markets = null; }
                else { material.Unit = sample.Unit; material.Observed = sample.Observed; material.Markets = sample.Markets; valued++; }
            }
            // An enchanted sale item adds an "@" suffix: item T4_BAG with enchantment 2 is priced
            // as "T4_BAG@2", and enchantment 0 keeps the plain id.
            var r = p.Enchantment == 0 ? "" : "@" + p.Enchantment;
            var sellId = p.Item + r;
            var sale = await economyProvider.FetchAsync(QuabeVio.PriceQuery.Create(p.Region, sellId, settings.QueryLocations, p.Quality.ToString()), CancellationToken.None);
            var sell = CommonValuation.Calculate(sale.Snapshot.Rows, p.Region, sellId, p.Quality, settings, DateTime.UtcNow);
            updated.Sale = sell == null ? (decimal?)null : sell.Unit;
            updated.SaleObserved = sell == null ? null : sell.Observed;
            updated.SaleMarkets = sell == null ? null : sell.Markets;
            // If the form is disposed or the user says no, the list is left unchanged.
            if (IsDisposed || MessageBox.Show(this, valued + " / " + updated.Materials.Count + " matériaux avec un prix de moins d’une heure.\nVente : " + (sell == null ? "prix inconnu" : sell.Unit.ToString("N0") + " par objet · " + sell.Samples + " marché(s)") + "\nMéthode : " + settings.Description + "\n\nLes prix absents resteront inconnus. Les frais d’atelier, de vente et de transport sont à renseigner. Utiliser ces estimations ?", "Prix communs AODP", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The copy replaces the original at the original's position.
            preparationPlans[preparationPlans.IndexOf(p)] = updated;
            SavePreparations(); ReloadPreparations(updated.Id);
            }
            catch (Exception e) { MessageBox.Show(this, e.Message, "Estimation des prix"); }
            finally { preparationBusy = false; }
        }
    }
}
