/*
 * Builds two AODP pages: one fetches market prices, lists them per location and estimates a
 * transport trip and candidate routes; the other lets the user opt into sending market orders and
 * runs a timer that sends queued batches. It also loads and saves the automatic recording
 * preference. FetchEconomy passes the provider's result to AcceptEconomy, which stores
 * economySnapshot and fills the origin and destination lists. CalculateEconomy,
 * FindEconomyOpportunities and ChooseEconomyCandidate all need that snapshot. The shared
 * economyBinding flag keeps combo box rebinding from resetting fees or clearing results partway
 * through an update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using System.Globalization;
using System.Web.Script.Serialization;
using QuabeVio;

namespace ZalviVan
{
	public partial class FormApp : Form
	{
		/// <summary>
		/// Lays out a five-row page: three 44-pixel rows for the query controls and status, a
		/// filling row for the tabs, and a 40-pixel warning row. It then wires every assumption
		/// control so that any change marks the current estimate as out of date.
		/// </summary>
		void MakeAodpEconomyPage(Control host)
		{
			// The price cache file sits in the same folder as store.PathName, and
			// ChestPrices.Source is given this same provider instance.
			economyProvider = new AodpProvider(Path.Combine(Path.GetDirectoryName(store.PathName),"aodp-prices-v1.json")); ChestPrices.Source=economyProvider;
			if(economyProvider.Notice != null) economyStatus.Text = economyProvider.Notice;
			var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5}; host.Controls.Add(root);
			foreach(int height in new[]{44,44,44}) root.RowStyles.Add(new RowStyle(SizeType.Absolute,height));
			root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
			root.RowStyles.Add(new RowStyle(SizeType.Absolute,40));
			var row = Flow();
			// FetchEconomy maps the texts "Amériques" and "Asie" to their regions and any other
			// text to Europe, so these labels must match those comparisons.
			economyRegion.Items.AddRange(new object[] {"Europe", "Amériques", "Asie"}); economyRegion.SelectedIndex=0;
			// The last entry is a comma list, and FetchEconomy splits it into the five qualities.
			economyQuality.Items.AddRange(new object[] {"1", "2", "3", "4", "5", "1,2,3,4,5"}); economyQuality.SelectedIndex=0;
			EconomicField(row, "Serveur", economyRegion); EconomicField(row, "Objet(s)", economyItems); EconomicField(row, "Qualité(s)", economyQuality);
			// Add appends its button as the row's last control, so that control is kept as the
			// fetch button and disabled while a request runs.
			Add(row, "Consulter AODP", FetchEconomy); economyFetch=(ManagerButton)row.Controls[row.Controls.Count-1];
			root.Controls.Add(row, 0, 0);
			row=Flow(); EconomicField(row, "Lieux / réseaux", economyLocations);
			Add(row, "Réseaux + villes", ()=>economyLocations.Text="smugglersnetwork,Martlock,Bridgewatch,Fort Sterling");
			root.Controls.Add(row, 0, 1);
			economyStatus.Dock=DockStyle.Fill; root.Controls.Add(economyStatus, 0, 2);
			economyTabs=new ManagerTabs{Dock=DockStyle.Fill}; root.Controls.Add(economyTabs, 0, 3);
			Page(economyTabs, "Prix par localisation").Controls.Add(economyPrices);
			var calculator=Page(economyTabs,"Calculer un transport"); calculator.AutoScroll=true;
			// The five fixed rows take 44+40+40+28+44 = 196 of the 310 pixels, which leaves 114
			// pixels for the result label in the percent row.
			var calculationRows=new TableLayoutPanel{Dock=DockStyle.Top,Height=310,ColumnCount=1,RowCount=6}; calculator.Controls.Add(calculationRows);
			foreach(int height in new[]{44,40,40,28,44}) calculationRows.RowStyles.Add(new RowStyle(SizeType.Absolute,height));
			calculationRows.RowStyles.Add(new RowStyle(SizeType.Percent,100));
			// Items are KeyValuePair<EconomyQuote,string>, so "Value" shows the label text and Key
			// holds the quote.
			row=Flow(); economyFrom.DisplayMember=economyTo.DisplayMember="Value"; EconomicField(row, "De", economyFrom); EconomicField(row, "Vers", economyTo);
			calculationRows.Controls.Add(row, 0, 0);
			row=Flow(); EconomicField(row, "Quantité envisagée", economyQuantity); EconomicField(row, "Transport total (silvers)", economyTransport); EconomicField(row, "Autres frais", economyOther);
			calculationRows.Controls.Add(row, 0, 1);
			row=Flow(); EconomicField(row, "Taxe vente %", economyTax); EconomicField(row, "Frais de mise en vente %", economyListing); EconomicField(row, "Prix âgés de moins de (min)", economyAge);
			calculationRows.Controls.Add(row, 0, 2);
			calculationRows.Controls.Add(economyFees, 0, 3);
			row=Flow(); row.AutoScroll=false; row.Padding=Padding.Empty;
			Add(row, "Calculer le trajet et les pistes", CalculateEconomy); Add(row, "Modifier la recherche", ()=>economyTabs.SelectedIndex=0);
			calculationRows.Controls.Add(row, 0, 4);
			economyCalculation.Padding=new Padding(3,6,3,3); economyCalculation.Dock=DockStyle.Fill;
			calculationRows.Controls.Add(economyCalculation, 0, 5);
			var candidates=Page(economyTabs, "Pistes à vérifier"); var candidatesHost=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3}; candidatesHost.RowStyles.Add(new RowStyle(SizeType.Absolute,47));
			candidatesHost.RowStyles.Add(new RowStyle(SizeType.Percent,100));candidatesHost.RowStyles.Add(new RowStyle(SizeType.Absolute,44));candidates.Controls.Add(candidatesHost);
			var candidatesNote=Theme.Label("Pistes sous une même hypothèse de frais, à vérifier pour chaque trajet. Les prix anciens sont exclus.\nLes montants comparent l’offre de vente au départ à l’ordre d’achat à l’arrivée.",9,Theme.Muted);candidatesNote.Dock=DockStyle.Fill;candidatesHost.Controls.Add(candidatesNote,0,0);
			candidatesHost.Controls.Add(economyOpportunities,0,1);row=Flow();Add(row,"Chercher les pistes",FindEconomyOpportunities);Add(row,"Étudier le trajet sélectionné",ChooseEconomyCandidate);
			Add(row,"Modifier la recherche",()=>economyTabs.SelectedIndex=0);candidatesHost.Controls.Add(row,0,2);
			var warning=Theme.Label("Source AODP · prix hors transport, frais ajoutés séparément · chaque localisation reste distincte, Rest compris\nNi stock disponible ni exécution garantis. Cache 5 min minimum ; requêtes manuelles, sans boucle de relance.",9,Theme.Muted);
			warning.Dock=DockStyle.Fill;root.Controls.Add(warning,0,4);
			// Opening the third tab while its grid is empty computes candidates at once. Handler
			// exceptions, such as having no snapshot yet, are shown in a message box.
			economyTabs.SelectedIndexChanged+=(o,e)=>{if(economyTabs.SelectedIndex == 2 && economyOpportunities.Rows.Count == 0){try{FindEconomyOpportunities();}catch(Exception error){MessageBox.Show(this,error.Message,"Prix AODP");}}};
			foreach(var grid in new[] {economyPrices, economyOpportunities}) {grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.DisplayedCells;grid.ClipboardCopyMode=DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText;}
			foreach(var box in new[] {economyTransport, economyOther}) box.TextChanged+=(o,e)=>InvalidateEconomyCalculation();
			foreach(var box in new[] {economyQuantity, economyTax, economyListing, economyAge}) box.ValueChanged+=(o,e)=>InvalidateEconomyCalculation();
			// Rebinding destinations raises economyTo's own SelectedIndexChanged. With the flag
			// set, that nested handler neither unchecks fees nor invalidates. Fees are unchecked
			// because confirmation applies to one route, and a single invalidation follows once
			// the flag is cleared.
			economyFrom.SelectedIndexChanged+=(o,e)=>{if(!economyBinding){economyBinding=true;try{BindEconomyDestinations();economyFees.Checked=false;}finally{economyBinding=false;}InvalidateEconomyCalculation();}};
			economyTo.SelectedIndexChanged+=(o,e)=>{if(!economyBinding)economyFees.Checked=false;InvalidateEconomyCalculation();};
			economyFees.CheckedChanged+=(o,e)=>InvalidateEconomyCalculation();
			// Cancelling on close lets a pending FetchEconomy see the cancellation after its await
			// and return without touching controls.
			FormClosed+=(o,e)=>{economyCancel.Cancel();economyCancel.Dispose();};
		}
		/// <summary>
		/// Does nothing while combo boxes are being rebound. Otherwise it empties both the
		/// candidate grid and economyCandidates, so ChooseEconomyCandidate can never pick a row by
		/// index from stale results.
		/// </summary>
		void InvalidateEconomyCalculation()
		{
			if(economyBinding)return;
			economyCalculation.Text="Hypothèses modifiées : clique Calculer pour mettre à jour l’estimation.";
			economyOpportunities.DataSource = null;
			economyCandidates.Clear();
		}
		/// <summary>
		/// Because this is async void, every exception is caught here, shown, and followed by
		/// re-enabling the button in finally.
		/// </summary>
		async void FetchEconomy()
		{
			try
			{
				economyFetch.Enabled=false; economyStatus.Text="Chargement AODP…";
				// The local copy pins this request's token, so a later fetch or the form closing
				// decides whether this result is dropped.
				economyCancel=new CancellationTokenSource(); var cancel=economyCancel;
				var items=economyItems.Text.Split(',');
				// The check runs before trimming, so "a,,b", a trailing comma or blank input are
				// all rejected.
				if(items.Any(x=>x.Trim().Length == 0)) throw new Exception("Sépare les objets par une virgule, sans valeur vide.");
				for(int a=0;a<items.Length;a++)items[a]=items[a].Trim();
				var qualities=new List<int>();
				// "1,2,3,4,5" gives [1,2,3,4,5]; "0", "6" or "x" throws; duplicates such as "2,2"
				// are removed by Distinct below.
				foreach(var part in economyQuality.Text.Split(',')) {int value;if(!int.TryParse(part.Trim(),out value)||value<1||value>5)throw new Exception("La qualité doit être un nombre de 1 à 5, par exemple 1,2,3,4,5.");qualities.Add(value);}
				var query=new PriceQuery().WithItems(items).WithLocations(economyLocations.Text.Split(','))
					.WithQualities(qualities.Distinct().ToArray())
					.WithRegion(economyRegion.Text == "Amériques" ? AodpRegion.Americas : economyRegion.Text == "Asie" ? AodpRegion.Asia : AodpRegion.Europe);
				var result=await economyProvider.FetchAsync(query, cancel.Token);if(cancel.IsCancellationRequested)return;
				// AcceptEconomy rewrites the status text, so the notice is appended after that
				// call.
				AcceptEconomy(result); if(result.Notice != null) economyStatus.Text+=" · "+result.Notice;
			}
			catch(Exception error)
			{
				// A failure leaves economySnapshot as it was, so earlier prices stay usable for
				// calculations.
				MessageBox.Show(this,error.Message,"Prix AODP");economyStatus.Text="Prix AODP interrompus.";
			}
			finally
			{
				economyFetch.Enabled=true;
			}
		}
		void AcceptEconomy(PriceResult result)
		{
			// Validate runs before the assignment, so an invalid snapshot throws and the previous
			// one is kept.
			var snapshot=result.Snapshot; AodpPrices.Validate(snapshot); economySnapshot=snapshot;
			var rows=snapshot.Rows;
			economyStatus.Text="AODP · "+snapshot.Query.Region+" · "+snapshot.Query.Items+" · "+rows.Count+" résultats / "+rows.Select(x=>x.City).Distinct().Count()+" lieux\n"+
				"Chargé le "+AodpPrices.Utc(snapshot.Fetched).ToLocalTime().ToString("dd/MM HH:mm:ss")+(result.Cached?" · cache":" · API")+(result.Notice==null?"":" · "+result.Notice);
			// Sell is shown as the price and Buy under the "Ignored" columns. Underscores in the
			// anonymous property names become spaces in the headers just below.
			economyPrices.DataSource = rows.Select(x => new {
				x.Item,x.Quality,City=x.City,LocationId=x.LocationId??"Non fourni / inconnu",
				Price=x.Sell,Price_date=QuoteDate(x.SellDate),Ignored=x.Buy,Ignored_date=QuoteDate(x.BuyDate),Source="AODP"
			}).ToList();
			foreach(DataGridViewColumn column in economyPrices.Columns) column.HeaderText=column.HeaderText.Replace('_',' ');
			// The flag keeps rebinding both lists from triggering per-change invalidations; one
			// InvalidateEconomyCalculation runs after finally.
			economyBinding=true;
			try
			{
				// Only quotes with a sell price can be origins, sorted by item, then quality, then
				// city.
				var sellQuotes=rows.Where(x=>x.Sell.HasValue).OrderBy(x=>x.Item).ThenBy(x=>x.Quality).ThenBy(x=>x.City)
					.Select(x=>new KeyValuePair<EconomyQuote,string>(x,x.Item+" · Q"+x.Quality+" · "+x.City)).ToList();
				economyFrom.DataSource=sellQuotes.ToList(); BindEconomyDestinations(); economyFees.Checked=false;
			}
			finally
			{
				economyBinding=false;
			}
			InvalidateEconomyCalculation();
		}
		/// <summary>
		/// A null date shows "Aucun prix"; otherwise the UTC value is shown in local time as
		/// day/month and time.
		/// </summary>
		static string QuoteDate(string date)
		{
			return date==null?"Aucun prix":AodpPrices.Utc(date).ToLocalTime().ToString("dd/MM HH:mm:ss");
		}
		/// <summary>
		/// Returns 0 for a blank optional field. Otherwise it tries the current culture, then the
		/// invariant one, allowing only a decimal point: under French culture "12,5" and "12.5"
		/// both give 12.5, while "1 000", "-5", "10k" and padded text throw.
		/// </summary>
		static decimal EconomicMoney(string text,bool optional)
		{
			if(optional && string.IsNullOrWhiteSpace(text)) return 0;
			decimal value;
			if(!decimal.TryParse(text,NumberStyles.AllowDecimalPoint,CultureInfo.CurrentCulture,out value)&&!decimal.TryParse(text,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out value)) throw new Exception("Indique les frais en silvers, sans abréviation ni séparateur de milliers.");
			return value;
		}
		TransportAssumptions EconomyAssumptions()
		{
			// A blank transport total stays null and is shown later as "à renseigner", while blank
			// other costs count as 0.
			return new TransportAssumptions{Quantity=economyQuantity.Value,TransportTotal=String.IsNullOrWhiteSpace(economyTransport.Text)?null:(decimal?)EconomicMoney(economyTransport.Text,false),
				OtherCosts=EconomicMoney(economyOther.Text,true),SaleTaxPercent=economyTax.Value,ListingPercent=economyListing.Value,
				MaximumAgeMinutes=(int)economyAge.Value,FeesConfirmed=economyFees.Checked};
		}
		/// <summary>
		/// Needs a snapshot and both an origin and a destination. It writes the trip estimate, then
		/// refreshes the candidates using the same assumptions.
		/// </summary>
		void CalculateEconomy()
		{
			if(economySnapshot==null||economyFrom.SelectedItem==null||economyTo.SelectedItem==null) throw new Exception("Consulte d’abord les prix AODP.");
			var from=((KeyValuePair<EconomyQuote,string>)economyFrom.SelectedItem).Key;var to=((KeyValuePair<EconomyQuote,string>)economyTo.SelectedItem).Key;
			// The current UTC time is passed in, so the maximum-age setting is measured from now.
			var assumptions=EconomyAssumptions();var estimate=TransportEconomics.Calculate(from,to,assumptions,DateTime.UtcNow);
			economyCalculation.Text=from.City+" → "+to.City+" · "+from.Item+" · Q"+from.Quality+" · "+assumptions.Quantity.ToString("N0")+" unités envisagées\n"+
				"Achat : "+estimate.Purchase.ToString("N0")+" · Revente : "+estimate.Revenue.ToString("N0")+" · Taxes/frais vente : "+estimate.Taxes.ToString("N0")+"\n"+
				"Transport : "+(estimate.Transport.HasValue?estimate.Transport.Value.ToString("N0"):"à renseigner")+" · Autres frais : "+estimate.OtherCosts.ToString("N0")+" · Net : "+(estimate.Net.HasValue?estimate.Net.Value.ToString("N0"):"indéterminé")+"\n"+estimate.State+" · Stocks et quantités disponibles inconnus.";
			FindEconomyOpportunities();
		}
		/// <summary>
		/// Grid rows are built in the same order as economyCandidates, and ChooseEconomyCandidate
		/// relies on that to map a selected row back to its candidate.
		/// </summary>
		void FindEconomyOpportunities()
		{
			if(economySnapshot == null) throw new Exception("Consulte d’abord les prix AODP.");
			var assumptions=EconomyAssumptions();
			economyCandidates=TransportEconomics.Opportunities(economySnapshot.Rows,assumptions,DateTime.UtcNow);
			economyOpportunities.DataSource=economyCandidates
				.Select(x=>new {Item=x.From.Item,Quality=x.From.Quality,From_location=x.From.City,To_location=x.To.City,Spread=x.Spread,Net=x.Net,Departure_sale_offer=QuoteDate(x.From.SellDate),Return_buy_order=QuoteDate(x.To.BuyDate),Status="Frais et disponibilité à vérifier pour ce trajet"}).ToList();
			foreach(DataGridViewColumn column in economyOpportunities.Columns) column.HeaderText=column.HeaderText.Replace('_',' ');
		}
		void ChooseEconomyCandidate()
		{
			// The index guard covers a grid that still shows rows after economyCandidates has been
			// cleared.
			if(economyOpportunities.CurrentRow==null||economyOpportunities.CurrentRow.Index>=economyCandidates.Count)throw new Exception("Calcule les pistes puis sélectionne un trajet.");
			var candidate=economyCandidates[economyOpportunities.CurrentRow.Index];
			economyBinding=true;
			// The origin must be selected and destinations rebound first, because the destination
			// list depends on the origin.
			try{SelectEconomyQuote(economyFrom,candidate.From);BindEconomyDestinations();SelectEconomyQuote(economyTo,candidate.To);economyFees.Checked=false;}
			finally{economyBinding=false;}
			economyTabs.SelectedIndex=1;
			// Invalidating here also empties the candidate grid and list, so candidates must be
			// searched again afterwards.
			InvalidateEconomyCalculation();
		}
		/// <summary>
		/// Lists other locations with the same item and quality as the origin that have a positive
		/// buy or sell price; a missing price compares as false. With no snapshot or no origin, the
		/// list is empty.
		/// </summary>
		void BindEconomyDestinations()
		{
			if(economySnapshot==null||economyFrom.SelectedItem==null)economyTo.DataSource=new List<KeyValuePair<EconomyQuote,string>>();
			else
			{
				var from=((KeyValuePair<EconomyQuote,string>)economyFrom.SelectedItem).Key;
				economyTo.DataSource=economySnapshot.Rows.Where(x=>x.Item==from.Item&&x.Quality==from.Quality&&x.City!=from.City&&(x.Buy>0||x.Sell>0))
					.OrderBy(x=>x.City).Select(x=>new KeyValuePair<EconomyQuote,string>(x,x.Item+" · Q"+x.Quality+" · "+x.City)).ToList();
			}
		}
		static void SelectEconomyQuote(ComboBox combo,EconomyQuote quote)
		{
			// Selects the first item whose key is == to quote; if none matches, the current
			// selection is left unchanged.
			for(int i=0;i<combo.Items.Count;i++)if((EconomyQuote)((KeyValuePair<EconomyQuote,string>)combo.Items[i]).Key==quote){combo.SelectedIndex=i;return;}
		}
		string AutomaticRecordingPath{get{return Path.Combine(Path.GetDirectoryName(store.PathName),"automatic-recording-v1.json");}}
		/// <summary>
		/// An existing file marks the setting as configured even if it cannot be read. A file over
		/// 2000 bytes, a parse failure or a failed Validate keeps the file on disk, falls back to
		/// defaults and disables the checkbox.
		/// </summary>
		CheckBox MakeAutomaticRecordingChoice()
		{
			try
			{
				if(File.Exists(AutomaticRecordingPath))
				{
					automaticRecordingConfigured=true;
					if(new FileInfo(AutomaticRecordingPath).Length>2000)throw new Exception();
					automaticRecording=Model.Json().Deserialize<AutomaticRecordingPreferences>(File.ReadAllText(AutomaticRecordingPath));
					AutomaticRecordingPreferences.Validate(automaticRecording);
				}
			}
			catch
			{
				automaticRecordingBlocked=true;automaticRecording=new AutomaticRecordingPreferences();
				automaticRecordingNotice="Réglage automatique illisible : fichier conservé, démarrage manuel disponible.";
			}
			gameAutomatic=new CheckBox{Text="Auto à l’ouverture d’Albion",Name="automatic-recordings",Width=240,Height=32,ForeColor=Theme.Gold,
				Checked=automaticRecording.Enabled,Enabled=!automaticRecordingBlocked,Margin=new Padding(3,0,0,0)};
			gameTip.SetToolTip(gameAutomatic,"Démarre combats, silvers/courriers, Fame, récolte/craft et marché avec ton dernier personnage et serveur enregistrés. Compagnon doit rester ouvert. Tout arrêter suspend l’auto jusqu’à la prochaine ouverture du jeu. Ce choix reste sur ce PC ; les permissions et le partage de données restent inchangés.");
			gameAutomatic.CheckedChanged+=(o,e)=>{
				// The busy flag stops reentry when the catch branch resets Checked to the old
				// value.
				if(automaticChoiceBusy)return;automaticChoiceBusy=true;bool old=automaticRecording.Enabled;
				try
				{
					automaticRecording.Enabled=gameAutomatic.Checked;
					Model.AtomicWrite(AutomaticRecordingPath,Model.Json().Serialize(automaticRecording));
					automaticRecordingConfigured=true;automaticRecordingAttempted=false;automaticRecordingNotice="";
					if(automaticRecording.Enabled)
					{
						// Enabling clears the deferral and polls at once when game detection is
						// on, so recording can start without waiting.
						gameWatch.Deferred=false;
						if(gameDetectionEnabled)PollGame();
					}
					RenderGameRecordingState();
				}
				catch(Exception error)
				{
					// After a failed save, the preference and checkbox revert, and the checkbox is
					// disabled so the user cannot retry against a failing write.
					automaticRecording.Enabled=old;automaticRecordingNotice="Réglage automatique non enregistré : "+error.Message;
					gameAutomatic.Enabled=false;gameAutomatic.Checked=old;RenderGameRecordingState();
				}
				finally
				{
					automaticChoiceBusy=false;
				}
			};
			return gameAutomatic;
		}
		GameSample RecordingGameSample()
		{
			// A test probe, when set, replaces reading the real game process.
			return RecordingGameProbeForTest!=null?RecordingGameProbeForTest():GameProcessProbe.Read();
		}
		void MakeAodpSharingPage(Control host)
		{
			// The sharing settings file is stored beside store.PathName, like the price cache.
			contribution=new AodpContribution(Path.Combine(Path.GetDirectoryName(store.PathName),"aodp-sharing-v1.json"));
			var page=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4};
			foreach(int row in new[]{44,140,100}) page.RowStyles.Add(new RowStyle(SizeType.Absolute,row));
			page.RowStyles.Add(new RowStyle(SizeType.Percent,100));
			host.Controls.Add(page);
			page.Controls.Add(contributionEnabled,0,0);
			var details=Theme.Label("Contribution au service communautaire Albion Online Data Project.\n"+
				"Seuls les nouveaux ordres reçus pendant un relevé Marché sont transmis : objet, marché, serveur, prix, quantité, qualité et expiration.\n"+
				"Ni nom de joueur, guilde, coffre, courrier, combat ou prix téléchargé depuis l’API n’est envoyé.\n"+
				"Les anciens caches ne sont jamais rejoués. En cas d’erreur, l’envoi se met en pause et demande une reprise manuelle.\n"+
				"Fermer Compagnon ou désactiver ce partage arrête les envois en attente.",10,Theme.Text);
			details.Dock=DockStyle.Fill;page.Controls.Add(details,0,1);
			contributionStatus.Dock=DockStyle.Fill;page.Controls.Add(contributionStatus,0,2);
			var actions=Flow();
			Add(actions,"Reprendre les envois",()=>{contribution.Resume();RenderContribution();});
			Add(actions,"Voir le suivi du dernier lot",()=>{
				var settings=contribution.Settings;
				if(settings.Identifier==null)throw new Exception("Aucun lot avec accusé AODP.");
				// "europe" maps to the europe host, "asia" to east, and any other region to west.
				var server=settings.Region=="europe"?"europe":settings.Region=="asia"?"east":"west";
				Process.Start(new ProcessStartInfo("https://"+server+".albion-online-data.com/api/v2/stats/identifier/"+settings.Identifier){UseShellExecute=true});
			});
			page.Controls.Add(actions,0,3);
			contributionEnabled.Checked=contribution.Settings.Enabled;
			// The contributionChanging flag keeps the revert after a failed Enable from calling
			// Enable again.
			contributionEnabled.CheckedChanged+=(o,e)=>{
				if(contributionChanging)return;
				try{contribution.Enable(contributionEnabled.Checked);}
				catch(Exception error){contributionChanging=true;contributionEnabled.Checked=contribution.Settings.Enabled;contributionChanging=false;MessageBox.Show(this,error.Message,"Partage AODP");}
				RenderContribution();
			};
			// The timer is stopped while the async work runs, so ticks cannot overlap. The finally
			// block restarts it unless the form is disposed, and send errors are swallowed.
			contributionTimer.Tick+=async(o,e)=>{
				contributionTimer.Stop();
				try{
					if(contribution.Enabled)
					{
						// When enabled, one batch is attempted and then there is a one-second
						// pause.
						await contribution.TrySendAsync(CancellationToken.None);
						RenderContribution();
						await Task.Delay(1000);
					}
					// Up to three more attempts follow, one second apart, stopping at the first
					// that reports nothing was sent.
					for(int i=0;i<3;i++){var sent=await contribution.TrySendAsync(CancellationToken.None);RenderContribution();if(!sent)break;await Task.Delay(1000);}
				}catch{}
				finally{if(!IsDisposed)contributionTimer.Start();}
			};contributionTimer.Start();
			// Stops and disposes the timer before disposing the contribution so that no further
			// tick uses it.
			FormClosed+=(o,e)=>{contributionTimer.Stop();contributionTimer.Dispose();contribution.Dispose();};RenderContribution();
		}
		void RenderContribution()
		{
			// Returns early if the sharing page has not built the contribution yet. The resume
			// time is shown only when sending is paused and a next time is set.
			if(contribution==null)return;
			contributionStatus.Text=contribution.Message+"\n"+contribution.Settings.Acknowledged+" observations avec accusé de réception · "+
				contribution.Pending+" en attente · "+contribution.Ignored+" écartées (incomplètes, anciennes ou file pleine)"+
				(contribution.Settings.Paused&&contribution.Settings.Next!=null?"\nReprise possible après "+AodpPrices.Utc(contribution.Settings.Next).ToLocalTime().ToString("dd/MM HH:mm:ss"):"");
		}
	}
}
