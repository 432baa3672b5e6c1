/*
 * Prices the items of an activity session through the market price provider and reports the
 * outcome in the status bar. PriceFind sends at most one request of up to 10 item names. Items not
 * yet priced go first, so repeated runs work through a longer list. Each usable price replaces the
 * session's earlier value for that kind and item and marks the activities as changed. PriceShow
 * summarises the returned quotes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DorriRel;
using QuabeVio;

namespace ZalviVan
{
    /// <summary>
    /// Unit price suggested for one item, with its observation time and sample count.
    /// </summary>
    public class ActivitySuggestedPrice { public decimal Unit; public string Time; public long Observations; }
    /// <summary>
    /// One item's pricing outcome; Usable is false when it was not asked for or no price could be
    /// computed.
    /// </summary>
    public class ActivityQuote { public int ItemId; public string Item, Server, Source; public bool Usable; public ActivitySuggestedPrice Suggested; }
    public class ActivityPricing { public string Updated; public List<ActivityQuote> Quotes = new List<ActivityQuote>(); }

    public partial class FormApp
    {
        // Portées du dialogue « Ajouter / Vérifier une opération » (EditEconomicRow) dont EconomicRowSave.OnSaveClick (FormApp.HandlerScopes.cs) est le bouton Enregistrer.
        private sealed class EconomicRowEdit { public EconomicTransaction row, old; public FormApp owner; }
        private sealed class EconomicRowDialog { public Form dialog; }
        private sealed partial class EconomicRowSave { public EconomicRowEdit edit; public EconomicRowDialog window; public TextBox quantity, player, server, item, unit, gross, taxes, acquisition, note; public ComboBox kind; public DateTimePicker date; public CheckBox confirmed; }

        // Chiffre les objets d’une session (10 objets par requête AODP, méthode de prix commune) et garde chaque prix dans la session.
        async Task<ActivityPricing> PriceFind(ActivityView v, ActivitySession s, Dictionary<int, long> items)
        {
            if (economyProvider == null) throw new Exception("Prix AODP indisponibles.");
            // Crafted items use the chosen quality, with no selection (index -1) treated as 1;
            // every other kind prices quality 1.
            string region = (s.Server ?? "").ToLowerInvariant(); int quality = v.Kind == "craft" ? Math.Max(1, v.Quality.SelectedIndex + 1) : 1;
            var settings = new ValuationSettings { Method = valuationSettings.Method, City = valuationSettings.City }; var now = DateTime.UtcNow;
            var ids = items.Keys.ToDictionary(k => k, k => ActivityItems.Unique(k));
            // false sorts before true, so items still lacking a unit price come first. Only names
            // matching the tier pattern are sent, deduplicated, and at most 10 of them.
            var asked = ids.OrderBy(x => ActivityValuation.Unit(s, new ActivityTotal { Kind = v.Kind, ItemIndex = x.Key }) != null).Select(x => x.Value).Where(x => x != null && System.Text.RegularExpressions.Regex.IsMatch(x, @"\AT[1-8]_[A-Z0-9_]+(?:@[1-4])?\z")).Distinct().Take(10).ToList();
            // Makes no request when nothing qualifies.
            var rows = asked.Count == 0 ? new List<EconomyQuote>() : (await economyProvider.FetchAsync(PriceQuery.Create(region, string.Join(",", asked), settings.QueryLocations, quality.ToString()), CancellationToken.None)).Snapshot.Rows;
            var result = new ActivityPricing { Updated = now.ToString("o") };
            foreach (var pair in ids)
            {
                // Items left out of this request get no point and come back unusable.
                var point = asked.Contains(pair.Value) ? CommonValuation.Calculate(rows, region, pair.Value, quality, settings, now) : null;
                var quote = new ActivityQuote { ItemId = pair.Key, Item = pair.Value, Server = s.Server, Usable = point != null }; result.Quotes.Add(quote);
                if (point == null) continue;
                quote.Source = point.Markets; quote.Suggested = new ActivitySuggestedPrice { Unit = point.Unit, Time = point.Observed, Observations = point.Samples };
                // Removes any earlier value for this kind and item so each keeps one price.
                s.Values.RemoveAll(x => x.Kind == v.Kind && x.ItemIndex == pair.Key);
                s.Values.Add(new ActivityValue { Kind = v.Kind, ItemIndex = pair.Key, Item = pair.Value, Location = point.Location, Quality = quality, Source = "AODP", Method = point.Method, Markets = point.Markets, Samples = point.Samples, Observed = point.Observed, Valued = now.ToString("o"), UnitPrice = point.Unit });
                activityDirty = true;
            }
            return result;
        }

        void PriceShow(ActivityPricing result)
        {
            // unknown counts indexes with no item name.
            int priced = result.Quotes.Count(q => q.Usable), unknown = result.Quotes.Count(q => q.Item == null);
            // The relaunch hint appears when more than 10 recognised items remain. For example, 14
            // quotes with 2 unknown leaves 12, which is more than 10.
            status.Text = priced + "/" + result.Quotes.Count + " objets chiffrés · " + valuationSettings.Description + " · AODP, prix de moins d’une heure" + (unknown > 0 ? " · " + unknown + " index non reconnus" : "") + (result.Quotes.Count - unknown > 10 ? " · 10 objets par requête : relance pour les suivants" : "");
        }
    }
}
