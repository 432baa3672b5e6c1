/*
 * Links a personal crafting preparation to a shared demand fetched from the hub, and loads the
 * guild list and demand feed for the demands tab. ShowDemandProgress checks the stored demand link
 * and the response's proof against the current actor. It then computes the allocated and remaining
 * quantities and lets the user assign crafts observed in one activity session, committing the
 * change through a copied universe. LoadDemandGuilds and RefreshNativeDemands share the
 * demandsBusy flag: a refresh asked for while busy sets demandsRefreshPending and runs later from
 * RefreshNativeDemands' finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DorriRel;

namespace ZalviVan {
public partial class FormApp : Form {
    async Task ShowDemandProgress(){
        var plan=SelectedPreparation; if(plan==null) return;
        try{
            if(plan.Demand==null) throw new Exception("Ce projet n’est pas associé à une demande. Utilise Préparer ce craft depuis Demandes.");
            // The link is stored as "guildId:demandId"; it needs exactly two parts, and the guild
            // part must pass GuildPermissionRules.Id before it goes into the query string.
            string[] parts=plan.Demand.Split(':');
            if(parts.Length!=2||!GuildPermissionRules.Id(parts[0])) throw new Exception("Association de demande invalide.");
            DemandOptions detail=await HubGet<DemandOptions>("/api/manager/hub?kind=demand&guild_id="+parts[0]+"&id="+parts[1]);
            string actor=playerSession.actor;
            HubRules.Proof(detail.actor,detail.checked_at,actor);
            if(detail.request==null||detail.request.people==null||detail.request.data==null) throw new Exception("Demande non vérifiable.");
            // Declining the re-link aborts the whole dialog; accepting saves the preparations at
            // once.
            if(plan.DemandActor!=actor){
                if(MessageBox.Show(this,"Lier ce projet personnel à la demande accessible avec ton compte Discord actuel ? Les réceptions restent confirmées par le demandeur.","Associer mon projet",MessageBoxButtons.YesNo)!=DialogResult.Yes) return;
                plan.DemandActor=actor; SavePreparations();
            }
            DemandPerson person;
            if(!detail.request.people.TryGetValue(actor,out person)) throw new Exception("Prends une part dans Demandes avant d’associer ta production.");
            // Enchantment 2 on item "X" gives "X@2"; enchantment 0 keeps the plain name.
            string item=plan.Item+(plan.Enchantment==0?"":"@"+plan.Enchantment);
            // Any region other than "europe" or "asia" maps to Americas.
            string server=plan.Region=="europe"?"Europe":plan.Region=="asia"?"Asia":"Americas";
            var sessions=activitySessions.Where(s=>s.Server==server&&UniverseRules.AvailableCraft(activitySessions,s.Id,item,server)>0L).OrderByDescending(s=>s.Started).ToList();
            // Each allocation of this plan and item counts for no more than what its session can
            // still supply, so shrunken availability lowers the total.
            long allocated=universe.Allocations.Where(x=>x.Plan==plan.Id&&x.Item==item).Sum(x=>Math.Min(x.Quantity,UniverseRules.AvailableCraft(activitySessions,x.Session,item,server)));
            // Example: share 50, received 10, allocated 30 gives 20 left; if received were 60, the
            // result is floored at 0.
            long remaining=Math.Max(0L,person.quantity-Math.Max((long)person.received,allocated));
            using(Form form=HubDialog("Avancement de ma demande #"+parts[1],640)){
                FlowLayoutPanel body=HubBody(form);
                HubNote(body,plan.Name+"\nMa part : "+person.quantity+" · réceptions confirmées : "+person.received+"\nCrafts affectés : "+allocated+" · reste à préparer : "+remaining,86);
                HubNote(body,"Les crafts sont rapprochés par objet, enchantement et serveur. Leur qualité doit être vérifiée. Une même quantité ne peut pas être affectée à plusieurs projets. La réception reste une confirmation du demandeur.",77);
                ComboBox combo=HubCombo();
                foreach(ActivitySession s in sessions){
                    long available=UniverseRules.AvailableCraft(activitySessions,s.Id,item,server);
                    // Subtracts what other plans already took from this session. Example: 40
                    // available, 15 elsewhere gives 25 offered, floored at 0.
                    long elsewhere=universe.Allocations.Where(x=>x.Session==s.Id&&x.Item==item&&x.Plan!=plan.Id).Sum(x=>x.Quantity);
                    combo.Items.Add(new AllocationChoice{Session=s.Id,Name=s.Player+" · "+DateTimeOffset.Parse(s.Started).LocalDateTime.ToString("dd/MM HH:mm"),Available=Math.Max(0L,available-elsewhere)});
                }
                if(combo.Items.Count>0) combo.SelectedIndex=0;
                HubField(body,"Session de fabrication observée",combo);
                var quantity=new NumericUpDown{Minimum=0m,Maximum=1000000000000m,Width=230};
                HubField(body,"Quantité totale de cette session affectée à ce projet",quantity);
                Action fill=delegate{
                    var choice=combo.SelectedItem as AllocationChoice; if(choice==null) return;
                    var existing=universe.Allocations.FirstOrDefault(x=>x.Plan==plan.Id&&x.Session==choice.Session&&x.Item==item);
                    // Prefills with this plan's existing allocation, otherwise with the smaller of
                    // the person's share and the offer, and always caps it at the offer. Example:
                    // share 50, offer 25, none existing gives 25.
                    quantity.Value=Math.Min(choice.Available,existing==null?Math.Min((long)person.quantity,choice.Available):existing.Quantity);
                };
                combo.SelectedIndexChanged+=delegate{fill();};
                // Needed for the first selection, which was set before the handler was attached.
                fill();
                HubButton(body,"Associer cette production",delegate{
                    try{
                        var choice=combo.SelectedItem as AllocationChoice;
                        if(choice==null) throw new Exception("Aucun craft correspondant observé. Choisis une session après fabrication.");
                        // A JSON round trip gives a deep copy, so if Allocate throws, the live
                        // universe is left untouched.
                        var copy=Model.Json().Deserialize<UniverseBook>(Model.Json().Serialize(universe));
                        UniverseRules.Allocate(copy,activitySessions,plan.Id,choice.Session,item,server,(long)quantity.Value);
                        universe=copy;
                        // Re-points the current play session into the replaced book by id; it
                        // becomes null if no session matches.
                        if(playCurrent!=null) playCurrent=universe.Sessions.FirstOrDefault(x=>x.Id==playCurrent.Id);
                        universeDirty=true; SaveUniverse();
                        form.DialogResult=DialogResult.OK;
                        MessageBox.Show(form,"Production affectée au suivi. Aucune livraison n’a été déclarée dans Discord.");
                    }catch(Exception error){ MessageBox.Show(form,error.Message);}
                });
                HubButton(body,"Ouvrir la demande dans Discord",delegate{OpenWeb(detail.request.Url);});
                HubButton(body,"Fermer",delegate{form.Close();});
                ManagerStyle.Apply(form);
                form.ShowDialog(this);
            }
        }catch(Exception ex){ MessageBox.Show(this,ex.Message,"Avancement de la demande");}
    }

    /// <summary>
    /// While LoadDemandGuilds refills the combo, demandsSelecting is true, so those selection
    /// changes only clear the cards.
    /// </summary>
    async void DemandsGuildChanged(object sender,EventArgs e){
        ClearDemandCards();
        if(!demandsSelecting) await RefreshNativeDemands();
    }

    async Task LoadDemandGuilds(){
        if(demandsBusy) return;
        demandsBusy=true;
        try{
            try{
                HubContext context=await LoadHubContext();
                string selected=demandsGuild.SelectedItem is HubGuild?((HubGuild)demandsGuild.SelectedItem).id:null;
                demandsSelecting=true;
                demandsGuild.Items.Clear();
                demandsGuild.Items.AddRange(context.guilds);
                // Reselects the previously chosen guild by id, falling back to the first guild.
                if(demandsGuild.Items.Count>0) demandsGuild.SelectedItem=context.guilds.FirstOrDefault(x=>x.id==selected)??context.guilds[0];
                ClearDemandCards();
                demandsState.Text=context.guilds.Length==0?"Aucun serveur SOLNERA accessible pour ton compte.":"Choisis ta guilde. Les droits Discord sont vérifiés à chaque action.";
                if(context.@partial) demandsState.Text+=" Certains serveurs n’ont pas répondu.";
            }catch(Exception ex){ ClearDemandCards(); demandsState.Text=ex.Message;}
        }finally{ demandsSelecting=false; demandsBusy=false;}
        // Runs after the finally block has cleared demandsBusy, so this refresh is not deferred.
        await RefreshNativeDemands();
    }

    async Task RefreshNativeDemands(){
        HubGuild guild=demandsGuild.SelectedItem as HubGuild;
        // A refresh asked for during another load is only flagged, and it is run again once that
        // load ends.
        if(demandsBusy){ demandsRefreshPending=true; return;}
        if(guild==null||playerSession==null) return;
        demandsBusy=true;
        demandsState.Text="Chargement des demandes…";
        // If demandsGeneration changes during the await, the fetched result is discarded below.
        int generation=demandsGeneration;
        string actor=playerSession.actor;
        try{
            try{
                HubDemands data=await HubGet<HubDemands>("/api/manager/hub?kind=demands&guild_id="+guild.id);
                HubRules.Proof(data.actor,data.checked_at,actor);
                // The feed is rejected on a missing list, more than 100 requests, a wrong guild
                // id, missing data, more than 25 people, a negative quantity or received count, or
                // a URL that fails Jump.
                bool valid=data.requests!=null&&data.requests.Length<=100&&!data.requests.Any(r=>r==null||r.guild_id!=guild.id||r.data==null||r.people==null||r.people.Count>25||r.people.Values.Any(p=>p==null||p.quantity<0||p.received<0)||!PlayerConnectionRules.Jump(r.Url));
                if(!valid) throw new Exception("Les demandes ne peuvent pas être vérifiées.");
                // Also drops the result if the form was disposed or the signed-in actor changed or
                // logged out meanwhile.
                if(generation!=demandsGeneration||IsDisposed||playerSession==null||actor!=playerSession.actor) return;
                ApplyDemandFeed(data,guild.id,actor);
            }catch(Exception ex){ ClearDemandCards(); demandsState.Text=ex.Message;}
        }finally{
            demandsBusy=false;
            // Replays a deferred refresh once, without awaiting it.
            if(demandsRefreshPending&&!IsDisposed){ demandsRefreshPending=false; _=RefreshNativeDemands();}
        }
    }
}}
