/*
 * Form logic for four tasks: sharing a finished play session's report to its call, storing
 * personal goals, reporting goal progress, and reading guild chest registers from screenshots. The
 * live reader runs on a timer. visualEpoch marks each reader run, so results that arrive after an
 * await for an older run are dropped. visualBusy blocks overlapping ticks, and pendingVisualPage
 * pauses reading while a page awaits review. Pages from the timer or from an imported file go into
 * a review grid. Confirming that grid merges the rows into a copy of the chest, saves it, and may
 * restart the reader.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DorriRel;

namespace ZalviVan
{
    public partial class FormApp : Form
    {
        /// <summary>
        /// Publishing needs a session that is both linked to a call and ended. The hub's call
        /// options are fetched first, and the call's actor must match the one that linked the
        /// session. The user confirms a summary before anything is sent. Duration is clamped to
        /// between 1 and 604800 seconds (seven days). For example, a two-hour session sends 7200,
        /// and an end before the start sends 1.
        /// </summary>
        async Task ShareCurrentPlay(){try{PlaySession session=ChosenPlay();if(session==null||session.CallId==null)throw new Exception("Choisis une session associée à un call.");if(session.Ended==null)throw new Exception("Termine la session avant de préparer son bilan.");PlayValues v=EffectivePlayTotals(session);CallOptions call=await HubGet<CallOptions>("/api/manager/hub?kind=call&guild_id="+session.CallGuild+"&id="+session.CallId);HubRules.Options(call,playerSession.actor);if(session.CallActor!=call.actor)throw new Exception("Reconnecte le compte Discord qui a associé cette session au call.");string details=PlayTitle(session)+"\nCall : "+session.CallTitle+"\nDégâts "+v.Damage.ToString("N0")+" · soins "+v.Healing.ToString("N0")+"\nFame "+v.Fame.ToString("N0")+" · silvers observés "+(v.SilverKnown?(v.SilverIn-v.SilverOut).ToString("N0"):"inconnus")+"\nRécoltes "+v.Harvest.ToString("N0")+" · crafts "+v.Crafts.ToString("N0")+"\n\nMesure déclarative d’un seul compagnon. Publier dans le salon du call ?";if(MessageBox.Show(this,details,"Vérifier le bilan avant partage",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;await HubAction(session.CallGuild,"report",session.CallId,call.revision,"publish",new{client_id=session.Id,player=session.Player,server=session.Server,seconds=(long)Math.Max(1,Math.Min(604800,(UniverseRules.Utc(session.Ended)-UniverseRules.Utc(session.Started)).TotalSeconds)),damage=(long)Math.Round(v.Damage),healing=(long)Math.Round(v.Healing),silver_in=(long)Math.Round(v.SilverIn),silver_out=(long)Math.Round(v.SilverOut),silver_known=v.SilverKnown,fame=(long)Math.Round(v.Fame),harvest=(long)v.Harvest,crafts=(long)v.Crafts,players=v.Players.Count,partial=v.Partial});}catch(Exception error){MessageBox.Show(this,error.Message,"Partager mon bilan");}}

        void SaveGoal(Form form,ManagerTextBox player,ComboBox server,ComboBox kind,ComboBox period,NumericUpDown target)
        {
            try
            {
                // The kind combo's index maps positionally onto the four kind strings. The period
                // is stored as the raw selected index.
                PersonalGoal goal=new PersonalGoal(){Id=Guid.NewGuid().ToString("N"),Player=player.Text.Trim(),Server=server.SelectedItem as string,Kind=new[]{"fame","silver","harvest","craft"}[kind.SelectedIndex],Period=period.SelectedIndex,Target=target.Value};
                // The book is deep-copied through JSON, so a Validate failure leaves the live
                // universe untouched.
                UniverseBook book=Model.Json().Deserialize<UniverseBook>(Model.Json().Serialize(universe));
                book.Goals.Add(goal);
                UniverseRules.Validate(book);
                universe=book;
                // The book object was replaced, so the current session is looked up again by id in
                // the new book; it becomes null if no session matches.
                if(playCurrent!=null)playCurrent=universe.Sessions.FirstOrDefault(x=>x.Id==playCurrent.Id);
                universeDirty=true;
                SaveUniverse();
                RenderGoals();
                // Setting DialogResult closes the modal goal form. On error, the form stays open
                // with a message.
                form.DialogResult=DialogResult.OK;
            }
            catch(Exception error){MessageBox.Show(form,error.Message);}
        }

        /// <summary>
        /// Builds one grid row for a goal and increments reached when the current value meets the
        /// target.
        /// </summary>
        object GoalRow(PersonalGoal g,ref int reached)
        {
            DashboardSummary summary=DashboardRules.Calculate(fameHistory,activitySessions,journalBook,g.Player,g.Server,g.Period,DateTime.UtcNow);
            // The silver ledger is built only for silver goals; the other kinds read the dashboard
            // summary.
            SilverBookResult silver=g.Kind=="silver"?SilverBook.Build(BookReports(),D.SilverHistory,D.MarketMails,D.MailSettlements,AldeTro.MailRules.Owner(g.Player,g.Server),g.Period,DateTime.UtcNow):null;
            decimal current=g.Kind=="fame"?summary.Fame:g.Kind=="harvest"?(decimal)summary.Harvest:g.Kind=="craft"?(decimal)summary.Crafts:silver.Net;
            if(current>=g.Target)reached++;
            // A silver measure is partial if any incoming or outgoing amount is unknown or entries
            // are pending.
            bool partial=g.Kind=="silver"?silver.UnknownIncoming>0m||silver.UnknownOutgoing>0m||silver.Pending>0:summary.Partial;
            // Progress treats a negative current value as zero and caps at 100 %. For example,
            // 2500 against 10000 shows 25 %. A partial measure overrides the reached or
            // in-progress label.
            return new
            {
                Joueur=g.Player,
                Serveur=g.Server,
                Objectif=g.Kind=="fame"?"Fame":g.Kind=="silver"?"Silvers nets":g.Kind=="harvest"?"Ressources":"Crafts",
                Période=g.Period==0?"24h glissantes":"7 jours glissants",
                Actuel=current,
                Cible=g.Target,
                Progression=Math.Min(100m,Math.Max(0m,current)*100m/g.Target).ToString("N0")+" %",
                État=partial?"Mesure partielle":current>=g.Target?"Atteint":"En cours"
            };
        }

        async void VisualTimerTick(object o,EventArgs e)
        {
            // Skips ticks while disabled, during an earlier analysis, or while a page awaits
            // review.
            if(!visualEnabled||visualBusy||pendingVisualPage!=null)return;
            // Changing the selected chest stops the reader.
            if(SelectedChest()==null||SelectedChest().Id!=visualTarget){StopVisualReader();return;}
            // The epoch is captured before the await so a stop or restart during analysis can be
            // detected afterwards.
            int epoch=visualEpoch;
            visualBusy=true;
            try
            {
                try
                {
                    string message;
                    // The capture bitmap is disposed once reading finishes, on every path out of
                    // the block.
                    using(Bitmap capture=VisualChestReader.VisibleAlbion(out message))
                    {
                        VisualState(message,capture==null?"waiting_game":"analysing");
                        if(capture==null)return;
                        VisualChestPage page=await VisualChestReader.Read(capture);
                        if(IsDisposed||epoch!=visualEpoch||!visualEnabled)return;
                        lastVisualOutcome="Dernière analyse "+DateTime.Now.ToString("HH:mm:ss")+" : "+VisualChestReader.PageMessage(page);
                        // Only recognised chest previews with at least one row are queued;
                        // anything else leaves the reader running and retrying.
                        if(page.type=="chest_image_preview"&&page.rows!=null&&page.rows.Length>0)QueueVisualPage(page);
                        else VisualState("Lecture activée ; nouvelle tentative tant que le registre est affiché.","not_recognized");
                    }
                }
                catch(Exception error)
                {
                    // An error stops the reader only if it belongs to the current run; errors from
                    // an outdated run are ignored.
                    if(!IsDisposed&&epoch==visualEpoch)
                    {
                        StopVisualReader();
                        VisualState("Lecture arrêtée : "+error.Message,"error");
                    }
                }
            }
            finally{visualBusy=false;}
        }

        /// <summary>
        /// Imports a screenshot file instead of reading the live game window.
        /// </summary>
        async void ImportChestCapture()
        {
            try
            {
                GuildChest chest=RequireChest();
                RequireRegisterOperation(chest.DiscordGuildId);
                string target=chest.Id;
                // The live reader is stopped first so it cannot queue a competing page.
                StopVisualReader();
                using(OpenFileDialog dialog=new OpenFileDialog())
                {
                    dialog.Filter="Capture PNG/JPEG (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg";
                    if(dialog.ShowDialog(this)!=DialogResult.OK)return;
                    // Files over 20,000,000 bytes are rejected before decoding.
                    if(new FileInfo(dialog.FileName).Length>20000000L)throw new Exception("Image trop volumineuse.");
                    using(Bitmap image=new Bitmap(dialog.FileName))
                    {
                        VisualChestPage page=await VisualChestReader.Read(image);
                        // The chest id is captured before the await, and the result is dropped
                        // silently if another chest was selected meanwhile.
                        if(IsDisposed||SelectedChest()==null||SelectedChest().Id!=target)return;
                        if(page.type!="chest_image_preview"||page.rows==null||page.rows.Length==0)throw new Exception("Aucun registre français lisible détecté. Les quatre en-têtes doivent être visibles.");
                        WithRegisterRights(ChestRegisterScope,delegate
                        {
                            // The selection is checked again inside the rights callback, because
                            // that check runs after another asynchronous step.
                            if(SelectedChest().Id!=target)return;
                            lastVisualPage="";
                            QueueVisualPage(page);
                            ReviewVisualPage();
                        },false,false);
                    }
                }
            }
            catch(Exception error)
            {
                if(!IsDisposed)MessageBox.Show(this,error.Message,"Lecture de capture",MessageBoxButtons.OK,MessageBoxIcon.Information);
            }
        }

        void ValidateVisualReview(GuildChest chest,bool resumeReader,int resumeEpoch,Form dialog,DataTable table,DataGridView grid)
        {
            // Confirmation runs only inside WithRegisterRights for the chest register scope.
            WithRegisterRights(ChestRegisterScope,delegate{ConfirmVisualReview(chest,resumeReader,resumeEpoch,dialog,table,grid);},false,false);
        }

        void FormatVisualReview(Form dialog,DataGridView grid)
        {
            // Only the header text changes; columns are still addressed by their underscore names.
            foreach(DataGridViewColumn column in grid.Columns)column.HeaderText=column.HeaderText.Replace('_',' ');
            grid.Columns["À_vérifier"].ReadOnly=true;
            grid.Columns["Objet"].FillWeight=260f;
            grid.Columns["Joueur"].FillWeight=120f;
            grid.Columns["Date_UTC"].FillWeight=150f;
            grid.Columns["Quantité"].FillWeight=70f;
            grid.Columns["À_vérifier"].FillWeight=190f;
            grid.DefaultCellStyle.WrapMode=DataGridViewTriState.True;
            foreach(DataGridViewRow row in grid.Rows)
            {
                row.Height=52;
                // Empty quantity cells are tinted dark red so the user sees which values still
                // need entering.
                if(String.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Quantité"].Value)))row.Cells["Quantité"].Style.BackColor=Color.FromArgb(85,35,35);
            }
            // With a render path set, the laid-out dialog is saved as an image and closed
            // immediately. DoEvents lets pending layout and painting run before the capture.
            if(visualRenderPath!=null)
            {
                Application.DoEvents();
                using(Bitmap render=new Bitmap(dialog.Width,dialog.Height))
                {
                    dialog.DrawToBitmap(render,new Rectangle(0,0,render.Width,render.Height));
                    render.Save(visualRenderPath);
                }
                dialog.Close();
            }
        }

        void ConfirmVisualReview(GuildChest chest,bool resumeReader,int resumeEpoch,Form dialog,DataTable table,DataGridView grid)
        {
            // Rights and chest selection are checked again, because the dialog may have stayed
            // open while either changed.
            RequireRegisterOperation(chest.DiscordGuildId);
            if(SelectedChest().Id!=chest.Id)throw new Exception("Le coffre sélectionné a changé.");
            // Commits any cell still being edited into the table before rows are read.
            grid.EndEdit();
            List<ChestEntry> entries=new List<ChestEntry>();
            foreach(DataRow row in table.Rows)
            {
                DateTime at;
                long quantity;
                int enchantment,quality;
                // Every row must parse or nothing is merged. The date is read as UTC in
                // "yyyy-MM-dd HH:mm" and may not be in the future. The quantity may carry a sign,
                // and the enchantment and quality must be integers.
                if(!DateTime.TryParseExact((string)row["Date_UTC"],"yyyy-MM-dd HH:mm",CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out at)||at>DateTime.UtcNow||!long.TryParse((string)row["Quantité"],NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out quantity)||!int.TryParse((string)row["Enchantement"],out enchantment)||!int.TryParse((string)row["Qualité"],out quality))throw new Exception("Corrige toutes les dates, quantités et variantes avant de valider.");
                entries.Add(new ChestEntry(){At=at.ToString("o"),Player=(string)row["Joueur"],Item=(string)row["Objet"],Quantity=quantity,Enchantment=enchantment,Quality=quality,Visual=true});
            }
            // The merge works on a deep copy, so a failed merge leaves the listed chest unchanged.
            GuildChest updated=Model.Json().Deserialize<GuildChest>(Model.Json().Serialize(chest));
            int added=ChestLedger.MergePage(updated,entries,DateTime.UtcNow.ToString("o"));
            GuildChest previous=D.GuildChests[D.GuildChests.IndexOf(chest)];
            int index=D.GuildChests.IndexOf(chest);
            // The updated chest is swapped in before saving. If Save throws, the previous object
            // is put back and the error rethrown.
            try
            {
                D.GuildChests[index]=updated;
                Save();
            }
            catch
            {
                D.GuildChests[index]=previous;
                throw;
            }
            pendingVisualPage=null;
            visualReaderState=added+" nouveaux mouvements vérifiés · lecture visuelle arrêtée.";
            RefreshChests(updated.Id);
            // The reader restarts only if requested, rights remain, and no recording stop happened
            // since the review opened. Incrementing the epoch voids any analysis still in flight.
            if(resumeReader&&CanUseGuildRegister(chest.DiscordGuildId)&&resumeEpoch==recordingStopEpoch)
            {
                visualTarget=updated.Id;
                visualEnabled=true;
                visualEpoch++;
                visualTimer.Start();
                visualReaderState=added+" mouvements ajoutés · lecture visuelle active pour "+updated.Name;
            }
            UpdateCaptureButton();
            status.Text=visualReaderState;
            RefreshChestDetails();
            dialog.Close();
        }
    }
}
