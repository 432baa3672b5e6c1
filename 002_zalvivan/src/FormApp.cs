/*
 * Builds a session dashboard and a market price page inside the form, and switches between
 * workspace pages. Navigate remaps a few page indices, updates the highlight, title and per-page
 * refreshes, then shows the page. RefreshDashboard totals the selected session's ledger into the
 * cards, chart and detail text. For the market, StartMarket opens a reader and starts marketTimer;
 * each tick PollMarket passes the reader's batch to AcceptMarket, which merges it into marketBook,
 * and SaveMarket writes the book to disk. StopMarket drains the last batch and saves.
 * marketSaveBlocked, set when the stored file fails to load, stops every save.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using LanleTo;
using QuabeVio;

namespace ZalviVan
{
    public partial class FormApp : Form
    {
        /// <summary>
        /// The price file lives in the same folder as store.PathName, so store must be set before
        /// this is read.
        /// </summary>
        private string MarketPath { get { return Path.Combine(Path.GetDirectoryName(store.PathName), "market-v1.json"); } }
        /// <summary>
        /// False when no reader exists, so callers need no separate null check.
        /// </summary>
        private bool MarketRunning { get { return marketReader != null && marketReader.Running; } }

        /// <summary>
        /// Builds a fixed 154-pixel strip of four equal metric cards above a 60/40 split between
        /// the chart and a detail card with two shortcut buttons.
        /// </summary>
        private void MakeSessionDashboard(Control p)
        {
            TableLayoutPanel page = new TableLayoutPanel{ Dock = DockStyle.Fill, ColumnCount=1, RowCount=2 };
            page.RowStyles.Add(new RowStyle(SizeType.Absolute,154)); page.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            p.Controls.Add(page);
            TableLayoutPanel cards = new TableLayoutPanel{ Dock=DockStyle.Fill, ColumnCount=4, RowCount=1, Margin=Padding.Empty };
            for (int c=0;c<4;c++) cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));
            Metric[] ms = new Metric[]{netCard,incomeCard,expenseCard,lootCard};
            // The outer cards get no margin on their outer edges so the row lines up with the
            // page, inner gaps are 6+6 = 12 pixels, and every card keeps 14 pixels below.
            for (int c=0;c<4;c++) { ms[c].Dock=DockStyle.Fill; ms[c].Margin=new Padding(c==0?0:6,0,c==3?0:6,14); cards.Controls.Add(ms[c],c,0); }
            page.Controls.Add(cards,0,0);
            TableLayoutPanel body = new TableLayoutPanel{ Dock=DockStyle.Fill, ColumnCount=2, RowCount=1, Margin=Padding.Empty };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,60)); body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,40));
            chart.Dock=DockStyle.Fill; chart.Margin=new Padding(0,0,10,0);
            body.Controls.Add(chart,0,0);
            Card detail = new Card{ Dock=DockStyle.Fill, Margin=new Padding(4,0,0,0) };
            TableLayoutPanel grid=new TableLayoutPanel{ Dock=DockStyle.Fill, ColumnCount=1, RowCount=4 };
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute,32));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute,96));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute,36));
            detail.Controls.Add(grid);
            Label t=Theme.Label("Ta sortie",14,Theme.Text); t.Dock=DockStyle.Fill; grid.Controls.Add(t,0,0);
            sessionDetail.Dock=DockStyle.Fill; grid.Controls.Add(sessionDetail,0,1);
            FlowLayoutPanel buttons=new FlowLayoutPanel{ Dock=DockStyle.Fill, FlowDirection=FlowDirection.TopDown, WrapContents=false };
            Add(buttons,"Préparer mon groupe",()=>Navigate(3));
            Add(buttons,"Organiser ma récolte",()=>Navigate(4));
            grid.Controls.Add(buttons,0,2);
            Label foot=Theme.Label("SOLNERA MANAGER  •  COMPANION",9,Theme.Green); foot.Dock=DockStyle.Fill; foot.Padding=new Padding(0,12,0,0); grid.Controls.Add(foot,0,3);
            body.Controls.Add(detail,1,0);
            page.Controls.Add(body,0,1);
        }

        /// <summary>
        /// Index 6 and index 15 are not shown as their own pages: both become page 2 with a
        /// different progressTabs tab. Example: Navigate(15) shows page 2 with tab 1 selected and
        /// uses pageNames[2] as the title.
        /// </summary>
        internal void Navigate(int index)
        {
            if (index == 6) { index = 2; if (progressTabs != null) progressTabs.SelectedIndex = 2; }
            if (index == 15) { index=2; if(progressTabs!=null)progressTabs.SelectedIndex=1; }
            HighlightNavigation(index);
            if (index == 0) ShowSessionHome(false);
            // otherTools is marked active only for the indices in this list, tested after the
            // remapping above.
            if (otherTools != null) { otherTools.Active = new[] { 3, 4, 6, 7 }.Contains(index); otherTools.Invalidate(); }
            workspace.Show(index);
            UpdateSessionBar();
            if (index == 7) ShowOutingCalls();
            if (index == 16) ShowDemandPage(); if (index == 21) RenderDeviceSync();
            // The history task is started but not awaited, so Navigate returns before loading
            // ends.
            if (index == 22) { RefreshHistoryMonths(); Task l=LoadSessionHistory(); }
            if (index == 23) RenderProfit();
            // pageNames and subtitles need an entry for every index that reaches this line.
            pageTitle.Text = pageNames[index]; pageSubtitle.Text = subtitles[index];
            // Only the navigation entry whose position equals index ends up active; an index past
            // the end leaves none active.
            for (int i=0;i<navigation.Length;i++){ navigation[i].Active=i==index; navigation[i].Invalidate(); }
            RememberStatsPage(index);
        }

        /// <summary>
        /// Applies grid display settings first, then recomputes the totals for the selected
        /// session.
        /// </summary>
        private void RefreshDashboard()
        {
            RefreshFriendlyHome();
            routes.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells; routes.DefaultCellStyle.WrapMode=DataGridViewTriState.True;
            if (combat.Columns.Contains("Loot_estimé")) combat.Columns["Loot_estimé"].HeaderText="Loot estimé";
            // Each decimal, long or int column is right-aligned; DPS and HPS show one decimal, all
            // others are rounded to whole numbers. Example: 1234.56 shows as 1,235 in an English
            // culture.
            foreach(DataGridView grid in new[]{money,combat,routes}) foreach(DataGridViewColumn c in grid.Columns)
                if(c.ValueType==typeof(decimal)||c.ValueType==typeof(long)||c.ValueType==typeof(int)){ c.DefaultCellStyle.Format=(c.Name=="DPS"||c.Name=="HPS")?"N1":"N0"; c.DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleRight;}
            // The four weights add up to 100; this assumes Date, Type and Montant exist whenever
            // Note does.
            if(money.Columns.Contains("Note")){
                money.Columns["Date"].FillWeight=23;
                money.Columns["Type"].FillWeight=18;
                money.Columns["Montant"].FillWeight=17;
                money.Columns["Note"].FillWeight=42;
            }

            Outing session=Current();
            List<Movement> items=D.Ledger.Where(x=>x.Session==selected).ToList();
            // Model.Income sorts each movement by its kind, and both sides add amounts as stored.
            // Example: income 5000 and costs 1200 give net 3800, shown in green; a negative net is
            // shown in red.
            decimal income=items.Where(x=>Model.Income(x.Kind)).Sum(x=>x.Amount);
            decimal cost=items.Where(x=>!Model.Income(x.Kind)).Sum(x=>x.Amount);
            decimal net=income-cost;
            netCard.UpdateValue(net.ToString("N0"), net<0?Theme.Red:Theme.Green);
            incomeCard.UpdateValue(income.ToString("N0"), Theme.Text);
            expenseCard.UpdateValue(cost.ToString("N0"), Theme.Text);
            lootCard.UpdateValue(D.Combats.Where(x=>x.Session==selected).Sum(x=>x.Loot).ToString("N0"), Theme.Gold);
            chart.Income=income; chart.Expense=cost;
            // Reverses the ledger order and takes five, so the last-added movements come first,
            // each prefixed with + or −.
            chart.Entries=items.AsEnumerable().Reverse().Take(5).Select(x=>(Model.Income(x.Kind)?"+ ":"− ")+x.Amount.ToString("N0")+"   ·   "+x.Kind+(string.IsNullOrEmpty(x.Note)?"":" — "+x.Note)).ToList(); chart.Invalidate();
            // An open session is measured up to now. The hourly rate is net divided by the hours
            // and is shown only after one minute. Example: net 3000 over 90 minutes gives 2,000
            // silver/h and the duration "1 h 30".
            if(session==null) sessionDetail.Text="Aucune sortie sélectionnée.\n\nClique Nouvelle sortie pour commencer.";
            else { DateTime st=DateTime.Parse(session.Started,null,DateTimeStyles.RoundtripKind), en=string.IsNullOrEmpty(session.Ended)?DateTime.UtcNow:DateTime.Parse(session.Ended,null,DateTimeStyles.RoundtripKind); TimeSpan span=en-st; string rate=span.TotalMinutes>=1?(net/(decimal)span.TotalHours).ToString("N0")+" silver/h":"—"; sessionDetail.Text=session.Name+"\n"+session.Character+"  ·  "+session.Server+"\n"+(string.IsNullOrEmpty(session.Ended)?"Session ouverte":"Session clôturée")+"  ·  "+(int)span.TotalHours+" h "+span.Minutes.ToString("00")+"\n\nRendement saisi\n"+rate+"\n"+items.Count+" opérations  ·  "+D.Combats.Count(x=>x.Session==selected)+" relevés"; }
        }

        internal int PageCount { get { return workspace.Pages.Count; } }

        /// <summary>
        /// Adds four tabs; the first one receives the manual price page, and the other three are
        /// filled by their own builder methods.
        /// </summary>
        private void MakeMarketPage(Control host)
        {
            ManagerTabs tabs = new ManagerTabs { Dock=DockStyle.Fill }; host.Controls.Add(tabs);
            TabPage manual = Page(tabs, "Mon relevé en jeu"), economy = Page(tabs, "AODP · réseaux et transports");
            // host is pointed at the first tab, so everything below is built into it and not into
            // the original container.
            MakeAodpEconomyPage(economy); MakeAodpSharingPage(Page(tabs,"Partager avec AODP")); MakeSiteMarketPage(Page(tabs,"Mes prix sur les sites SOLNERA")); host = manual;
            TableLayoutPanel root = new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=7};
            // Five fixed rows, then one fill row and a 47-pixel footer, give the seven rows that
            // RowCount declares.
            int[] hs=new[]{52,62,46,44,30}; for(int i=0;i<hs.Length;i++)root.RowStyles.Add(new RowStyle(SizeType.Absolute,hs[i]));
            root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,47));host.Controls.Add(root);
            // Add puts each button last in the panel, so reading the last control right after the
            // call gets the button just made.
            FlowLayoutPanel buttons=Flow(); Add(buttons,"Démarrer le relevé",StartMarket);marketStart=(ManagerButton)buttons.Controls[buttons.Controls.Count-1];marketStart.Primary=true;Add(buttons,"Arrêter",StopMarket);marketStop=(ManagerButton)buttons.Controls[buttons.Controls.Count-1];
            Add(buttons,"Exporter pour Excel",ExportMarket);Add(buttons,"Vider les anciens prix",ClearMarket);root.Controls.Add(buttons,0,0);
            Label guide=Theme.Label("1. Démarre le relevé   →   2. Ouvre le marché dans Albion   →   3. Consulte les objets et les pages\nLes offres affichées par le jeu apparaissent ici. Si le lieu reste inconnu, change une fois de zone puis rouvre le marché.",10f,Theme.Text);guide.Dock=DockStyle.Fill;guide.Padding=new Padding(4,4,4,0);root.Controls.Add(guide,0,1);
            marketState.Dock=DockStyle.Fill;marketState.Padding=new Padding(4,3,4,0);root.Controls.Add(marketState,0,2);
            FlowLayoutPanel filters=Flow();marketRegion.Items.AddRange(new object[]{"Tous les serveurs","Europe","Amériques","Asie"});marketRegion.SelectedIndex=0;filters.Controls.Add(marketRegion);
            marketLocation.DisplayMember="Value";marketLocation.ValueMember="Key";filters.Controls.Add(marketLocation);marketSide.Items.AddRange(new object[]{"Achats et ventes","Offres de vente","Ordres d’achat"});marketSide.SelectedIndex=0;filters.Controls.Add(marketSide);
            PlainHints.Cue(marketSearch,"Rechercher un objet…");filters.Controls.Add(marketSearch);marketFresh.Items.AddRange(new object[]{"Moins de 24 h","Moins de 1 h","Moins de 15 min"});marketFresh.SelectedIndex=0;filters.Controls.Add(marketFresh);filters.WrapContents=true;root.Controls.Add(filters,0,3);
            // Resizes the search box and freshness list to the free width, and only when more than
            // 280 pixels are free. Example: available 900 and prefix 600 give search = 300 and
            // freshness = max(120, min(168, 0)) = 120.
            root.Resize+=delegate{ int prefix=buttons.Width+marketRegion.Width+marketLocation.Width+marketSide.Width+40;int available=filters.ClientSize.Width-12;if(available>280){marketSearch.Width=Math.Max(175,Math.Min(330,available-prefix));marketFresh.Width=Math.Max(120,Math.Min(168,available-prefix-marketSearch.Width));}};
            marketTotals.Dock=DockStyle.Fill;marketTotals.Padding=new Padding(4,4,4,0);root.Controls.Add(marketTotals,0,4);
            ManagerTabs market=new ManagerTabs{Dock=DockStyle.Fill};Page(market,"Meilleurs prix observés").Controls.Add(marketBest);Page(market,"Offres reçues").Controls.Add(marketGrid);root.Controls.Add(market,0,5);
            marketScope.Dock=DockStyle.Fill;marketScope.Padding=new Padding(4,5,4,0);marketScope.Text="Relevé partiel des pages consultées · montants du jeu, frais non décomposés · conservation locale de24h /10 000offres\nLe meilleur prix reçu n’est pas nécessairement le meilleur prix de tout le marché. Partage communautaire réglable dans Partager avec AODP.";root.Controls.Add(marketScope,0,6);
            foreach(DataGridView x in new[]{marketGrid,marketBest}){x.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.DisplayedCells;x.ClipboardCopyMode=DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText;}
            // Every filter change redraws the market view at once.
            marketRegion.SelectedIndexChanged+=delegate{RenderMarket();};marketLocation.SelectedIndexChanged+=delegate{RenderMarket();};marketSide.SelectedIndexChanged+=delegate{RenderMarket();};
            marketSearch.TextChanged+=delegate{RenderMarket();};marketFresh.SelectedIndexChanged+=delegate{RenderMarket();};
            // A file over 8,000,000 bytes counts as unreadable. A loaded book is checked with
            // Validate and then merged with an empty batch at the current UTC time. Any failure
            // leaves the file untouched, starts an empty book and blocks saving.
            try{ if(File.Exists(MarketPath)){ if(new FileInfo(MarketPath).Length>8000000L) throw new Exception(); marketBook=MarketRules.Json().Deserialize<MarketBook>(File.ReadAllText(MarketPath));MarketRules.Validate(marketBook);MarketRules.Merge(marketBook,new MarketOrder[0],DateTime.UtcNow); } }
            catch{ marketBook=new MarketBook();marketSaveBlocked=true;marketState.Text="L’ancien fichier des prix est illisible et reste conservé. Tu peux consulter de nouveaux prix en mémoire ; utilise Vider les anciens prix pour créer une copie de sécurité et repartir."; }
            RefreshMarketLocations(); RenderMarket();
            // StopMarket runs on closing, and that call also saves. If saving is blocked and new
            // prices exist, any answer other than Yes cancels the close. If stopping or saving
            // throws, the close is cancelled too and the error is shown.
            marketTimer.Tick+=delegate{ PollMarket(); };FormClosing+=delegate(object sender,FormClosingEventArgs e){ try{ StopMarket(); if(marketSaveBlocked&&marketDirty&&MessageBox.Show(this,"Les nouveaux prix sont seulement en mémoire car l’ancien cache est illisible. Fermer sans les enregistrer ? Tu peux choisir Non puis les exporter.","Prix non enregistrés",MessageBoxButtons.YesNo)!=DialogResult.Yes) e.Cancel=true; }catch(Exception ex){ e.Cancel=true;MessageBox.Show(this,"Les prix restent en mémoire mais n’ont pas pu être enregistrés : "+ex.Message,"Relevé du marché"); } };
            // The timer and reader are disposed only after the form has closed, once the closing
            // handler is done with them.
            FormClosed+=delegate{ marketTimer.Dispose(); if(marketReader!=null) marketReader.Dispose(); };
        }
        /// <summary>
        /// Rebuilds the location list from the distinct locations in the book, sorted by display
        /// name. An empty key comes first and means every location. The previous choice is kept if
        /// it is still present and falls back to that key if not. marketChanging is raised while
        /// the list is rebound.
        /// </summary>
        private void RefreshMarketLocations()
        {
            marketChanging=true;object selected=marketLocation.SelectedValue as string;
            List<KeyValuePair<string,string>> items=new List<KeyValuePair<string,string>>{new KeyValuePair<string,string>("","Tous les lieux")};
            items.AddRange(marketBook.Orders.Select(r=>r.Location).Distinct().OrderBy(MarketRules.LocationName).Select(x=>new KeyValuePair<string,string>(x,MarketRules.LocationName(x))));
            marketLocation.DataSource=items;marketLocation.SelectedValue=items.Any(x=>x.Key.Equals(selected))?selected:"";marketChanging=false;
        }
        /// <summary>
        /// Does nothing if a reader is already running. Pending prices are saved before a new
        /// reader replaces the old one. If Start throws, the reader is disposed and cleared and the
        /// exception goes on to the caller.
        /// </summary>
        private void StartMarket()
        {
            if(MarketRunning)return;
            Compliance.RequireNetwork();SaveMarket();if(marketReader!=null)marketReader.Dispose();marketReader=new MarketReaderClient();try{marketReader.Start();}catch{marketReader.Dispose();marketReader=null;throw;}marketLast=null;marketWasRunning=true;
            marketState.Text="Lecture ouverte. Consulte le marché ; si le lieu n’est pas identifié, change une fois de zone.";marketTimer.Start();RenderMarket();RenderGameRecordingState();
        }
        /// <summary>
        /// Called by the timer. It takes the waiting batch, saves when changes are more than 10
        /// seconds old, and then stops on a reported failure or when the reader has ended. Errors
        /// go into the status text and are not thrown.
        /// </summary>
        private void PollMarket()
        {
            try{ if(marketReader==null)return;AcceptMarket(marketReader.Take());if(marketDirty&&(DateTime.UtcNow-marketSaved).TotalSeconds>10.0)SaveMarket();if(marketReader.Failure!=null){ string failure=marketReader.Failure;StopMarket();marketState.Text="Lecture arrêtée : "+failure;return; }if(marketWasRunning&&!marketReader.Running){StopMarket();marketState.Text="Lecture terminée ; prix conservés. Redémarre le relevé pour poursuivre.";} }
            catch(Exception ex){ marketState.Text="Les prix restent en mémoire ; enregistrement à reprendre : "+ex.Message; }
        }
        /// <summary>
        /// A null batch changes nothing. A batch marks the book dirty only if it brought orders or
        /// the merge changed the Removed count, and only then are the locations rebuilt.
        /// </summary>
        private void AcceptMarket(MarketBatch batch)
        {
            if(batch==null)return;marketLast=batch;
            if(batch.LiveCapture) QueueSiteMarket(batch.orders,true);
            if(contribution!=null){contribution.ReceiveLive(batch);RenderContribution();}
            long oldRemoved=marketBook.Removed;MarketRules.Merge(marketBook,batch.orders,DateTime.UtcNow);
            if(batch.orders.Length>0||marketBook.Removed!=oldRemoved){marketDirty=true;RefreshMarketLocations();}
            // Gold status means the batch had encrypted data but yielded no orders.
            marketState.Text=batch.message;marketState.ForeColor=batch.encrypted>0&&batch.orders.Length==0?Theme.Gold:Theme.Muted;RenderMarket();
        }
        /// <summary>
        /// Saves only when there are changes and saving is not blocked. The book is checked with
        /// Validate before the write, and the save time feeds the 10-second check in PollMarket.
        /// </summary>
        private void SaveMarket() { if(!marketDirty||marketSaveBlocked)return;MarketRules.Validate(marketBook);Model.AtomicWrite(MarketPath,MarketRules.Json().Serialize(marketBook));marketDirty=false;marketSaved=DateTime.UtcNow; }
        private void StopMarket()
        {
            // The timer stops first so no poll runs during shutdown. A final Take after Stop
            // collects what the reader still holds, and then the book is saved.
            marketTimer.Stop();if(marketReader!=null){marketReader.Stop();AcceptMarket(marketReader.Take());}marketWasRunning=false;SaveMarket();
            // The status is replaced only if a batch arrived since the last start.
            if(marketLast!=null)marketState.Text=marketSaveBlocked?"Lecture arrêtée. Les nouveaux prix sont seulement en mémoire ; exporte-les avant de fermer.":"Lecture arrêtée. Les prix observés restent disponibles pendant24heures.";
            RenderMarket();RenderGameRecordingState();
        }
    }
}
