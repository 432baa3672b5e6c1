/*
 * Builds the main window's home page, its left navigation menu, a detachable combat-meter window
 * and the game-recording bar, and polls the game process to start and stop recordings. The home
 * page holds two stacked panels: a card grid and a session dashboard. ShowSessionHome swaps them,
 * and UpdateSessionBar reads the same visibility to decide whether the session bar shows. Game
 * polling runs through PollGame and ApplyGameSample, where gameWatch turns each sample into an
 * "opened" or "closed" transition that resets the per-launch flags and starts or stops recordings.
 * MakeGameRecordingBar wires the timer's Tick handler, and EnableGameDetection starts that timer
 * once the form is first shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace ZalviVan {
    public partial class FormApp : Form {
        /// <summary>
        /// Keeps at most one floating meter window: a second call only activates the open one.
        /// meterWindow and floatingMeters track that window's lifetime, and RefreshFloatingCombat
        /// checks them before pushing any data.
        /// </summary>
        void OpenCombatMeterWindow(){
            if(meterWindow!=null&&!meterWindow.IsDisposed){ meterWindow.Activate(); return; }
            var window=new Form{Text="SOLNERA · Compteur de la mesure affichée",Icon=Theme.AppIcon,ClientSize=new Size(1000,370),
                MinimumSize=new Size(720,280),StartPosition=FormStartPosition.CenterParent,BackColor=Theme.Bg,ForeColor=Theme.Text,Font=Theme.Font(9,FontStyle.Regular)};
            // There are two rows: a fixed 32-pixel strip for the always-on-top checkbox, and the
            // remaining height for the meters.
            var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2};
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,32));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            window.Controls.Add(layout);
            var top=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};
            var pinned=new CheckBox{Text="Garder cette fenêtre au premier plan",AutoSize=true,ForeColor=Theme.Gold,Margin=new Padding(9,7,0,0)};
            // The handler captures the window and checkbox locals, so each window toggles only its
            // own TopMost.
            pinned.CheckedChanged+=delegate{ window.TopMost=pinned.Checked; };
            top.Controls.Add(pinned); layout.Controls.Add(top,0,0);
            // The new meters take the metric selected on the main page at opening time. This code
            // does not sync later changes in either direction.
            var meters=new LiveCombatMeters{SelectedMetric=liveMeters.SelectedMetric};
            layout.Controls.Add(meters,0,1);
            meterWindow=window; floatingMeters=meters;
            // Clearing both fields on close makes RefreshFloatingCombat skip its work. It also
            // makes the next OpenCombatMeterWindow build a new window instead of reaching a
            // disposed one.
            window.FormClosed+=delegate{ meterWindow=null; floatingMeters=null; };
            // The window is shown with this form as owner, then filled at once instead of waiting
            // for the next refresh.
            window.Show(this); RefreshFloatingCombat();
        }
        void RefreshFloatingCombat(){
            // Returns quietly when no window is open or the user has already closed it.
            if(floatingMeters==null||meterWindow==null||meterWindow.IsDisposed) return;
            LiveCombatSnapshot c=DisplayedCombat();
            // A null snapshot is passed as null rows, 0 seconds and null spells, which clears the
            // meters instead of leaving the previous fight on screen.
            floatingMeters.UpdateData(c==null?null:c.rows,c==null?0:c.seconds,c==null?null:c.spells);
        }
        /// <summary>
        /// Places both home panels on one workspace page with Dock Fill. sessionHome starts hidden
        /// and simpleHome is visible. ShowSessionHome switches between them later, so it depends on
        /// this method having run first.
        /// </summary>
        void MakeFriendlyHome(){
            var home=workspace.AddPage();
            simpleHome=new Panel{Dock=DockStyle.Fill}; sessionHome=new Panel{Dock=DockStyle.Fill,Visible=false};
            home.Controls.Add(sessionHome); home.Controls.Add(simpleHome);
            var sessionLayout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2};
            // The session dashboard fills the space above a 42-pixel bottom row that holds the
            // return button.
            sessionLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100)); sessionLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,42));
            sessionHome.Controls.Add(sessionLayout);
            var sessionContent=new Panel{Dock=DockStyle.Fill}; sessionLayout.Controls.Add(sessionContent,0,0); MakeSessionDashboard(sessionContent);
            var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3};
            // The simple home uses three rows: a 62-pixel heading, the card grid taking the
            // remaining height, and a 48-pixel bottom bar.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,62));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
            simpleHome.Controls.Add(layout);
            var heading=new Panel{Dock=DockStyle.Fill};
            var title=Theme.Label("Que veux-tu faire aujourd’hui ?",19,Theme.GoldLight); title.Font=Theme.Font(19,FontStyle.Bold);
            title.SetBounds(5,0,700,30); heading.Controls.Add(title);
            var sub=Theme.Label("Choisis une carte pour commencer. Tu peux revenir à l’accueil à tout moment.",10,Theme.Muted);
            sub.SetBounds(5,35,850,25); heading.Controls.Add(sub);
            layout.Controls.Add(heading,0,0);
            // The grid has 2 columns and 3 rows. Each column takes 50% and each row a third, so
            // the six cards share the space equally.
            var cards=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=3,Margin=Padding.Empty};
            for(int i=0;i<2;i++) cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
            for(int i=0;i<3;i++) cards.RowStyles.Add(new RowStyle(SizeType.Percent,100f/3f));
            string[] titles={"Mes silvers","Mes combats","Trésorerie de guilde","Énergie siphonnée","Coffres de guilde","Sites et projets"};
            string[] bodies={"Mes gains, mes dépenses et mes ventes.","Les dégâts, soins et sorts de mon groupe.","Qui dépose, qui retire et pour quelle raison.","Les dépôts et retraits d’énergie de la guilde.","Lire un registre et faire le bilan des objets.","Craft, îles et demandes sur Discord."};
            // Each value is both the card's icon and the page index given to Navigate. The four
            // arrays are parallel: the loop runs to glyphs.Length and reads the other three at the
            // same i, so they must keep the same length and order.
            int[] glyphs={1,2,12,13,10,11};
            Color[] accents={Theme.Green,Color.FromArgb(224,151,119),Theme.Gold,Color.FromArgb(124,190,211),Color.FromArgb(177,157,220),Theme.GoldLight};
            for(int i=0;i<glyphs.Length;i++){
                // The value is copied into a local because a for-loop variable is shared by every
                // closure. Without the copy, every card would navigate to the index left after the
                // loop ends.
                int target=glyphs[i];
                var card=new ActionTile{Heading=titles[i],Description=bodies[i],Glyph=target,Accent=accents[i],AccessibleName=titles[i]+". "+bodies[i]};
                card.Click+=delegate{ Navigate(target); };
                // A card goes to column i%2 and row i/2. For example, i=3 lands in column 1, row
                // 1, and i=4 in column 0, row 2.
                cards.Controls.Add(card,i%2,i/2);
            }
            layout.Controls.Add(cards,0,1);
            var bottom=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1};
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,205));
            // homeSaved is only docked and padded here. RefreshFriendlyHome sets its text.
            homeSaved.Dock=DockStyle.Fill; homeSaved.Padding=new Padding(5,14,0,0); bottom.Controls.Add(homeSaved,0,0);
            var summary=new ManagerButton{Text="Résumé d’une sortie",Dock=DockStyle.Fill,Height=36,Margin=new Padding(4,8,4,3)};
            // The summary button shows the session dashboard in place of the cards. The return
            // button wired below goes back to the cards.
            summary.Click+=delegate{ Run(delegate{ ShowSessionHome(true); }); };
            friendlyTips.SetToolTip(summary,"Retrouver le bilan des opérations saisies manuellement pour une sortie.");
            bottom.Controls.Add(summary,1,0); layout.Controls.Add(bottom,0,2);
            var returnButton=new ManagerButton{Text="← Revenir aux cartes",Width=200,Height=35,Dock=DockStyle.Fill,Margin=new Padding(0,5,0,0)};
            returnButton.Click+=delegate{ ShowSessionHome(false); }; sessionLayout.Controls.Add(returnButton,0,1);
            // The shared tooltip component is released with the form.
            FormClosed+=delegate{ friendlyTips.Dispose(); };
        }
        /// <summary>
        /// Switches between the card grid and the session dashboard and shows or hides the session
        /// bar with it. If displayPanels has a "session" entry, row 1 is toggled through
        /// CollapsibleRows. Otherwise, the bar's visibility and the 53-pixel height of mainLayout's
        /// row 1 are set directly.
        /// </summary>
        void ShowSessionHome(bool show){
            simpleHome.Visible=!show; sessionHome.Visible=show; CollapsibleRows rows;
            if(displayPanels.TryGetValue("session",out rows)) rows.SetRowEnabled(1,show);
            else { sessionBar.Visible=show; mainLayout.RowStyles[1].Height=show?53:0; }
            // BringToFront is called as well as setting Visible, so the chosen panel ends up on
            // top of its sibling.
            if(show) sessionHome.BringToFront(); else simpleHome.BringToFront();
        }
        /// <summary>
        /// Recomputes whether the session bar belongs on the current workspace page. It returns
        /// early until the bar exists and uses the same two-way toggle as ShowSessionHome.
        /// </summary>
        void UpdateSessionBar(){
            if(sessionBar==null) return;
            int index=workspace.Index;
            // The bar shows on pages 3, 4, 6 and 8 in every case. On other pages it depends on the
            // selected tab. Page 9 shows it unless preparation tab 2 is selected, or when those
            // tabs do not exist yet. Page 7 shows it only on outing tab 2, and page 1 only on
            // silver tab 1. Page 2 shows it on progress tab 3, or on tab 2 when statisticSource's
            // selected value is "manual". Page 0 shows it only while the session dashboard is
            // visible.
            bool show=(new[]{3,4,6,8}.Contains(index)) || (index==9&&(preparationTabs==null||preparationTabs.SelectedIndex!=2))
                || (index==7&&outingTabs!=null&&outingTabs.SelectedIndex==2) || (index==1&&silverTabs!=null&&silverTabs.SelectedIndex==1)
                || (index==2&&progressTabs!=null&&(progressTabs.SelectedIndex==3||(progressTabs.SelectedIndex==2&&statisticSource.SelectedValue as string=="manual")))
                || (index==0&&sessionHome!=null&&sessionHome.Visible);
            CollapsibleRows rows;
            if(displayPanels.TryGetValue("session",out rows)) rows.SetRowEnabled(1,show);
            else { sessionBar.Visible=show; mainLayout.RowStyles[1].Height=show?53:0; }
        }
        /// <summary>
        /// The live dashboard is refreshed even before the home label exists. Only the label update
        /// depends on homeSaved.
        /// </summary>
        void RefreshFriendlyHome(){
            RefreshLiveDashboard();
            if(homeSaved==null) return;
            // Both report collections are counted as one total.
            int count=D.Reports.Count+D.SilverReports.Count;
            // The plural "s" is added for every count except 1, so 0 and 2 read as plural.
            // Example: 1 report, 0 guild registers, 3 chests.
            homeSaved.Text=count+" rapport"+(count==1?"":"s")+"  ·  "+D.GuildAccounts.Count+" registre"+(D.GuildAccounts.Count==1?"":"s")+
                " de guilde  ·  "+D.GuildChests.Count+" coffre"+(D.GuildChests.Count==1?"":"s")+" sur ce PC";
        }
        /// <summary>
        /// ProductivityHelp gets the first chance to answer. Pages 17 and up share one general
        /// message. Pages 14, 15 and 16 have their own texts, and all lower pages read from guide.
        /// </summary>
        void ShowPageHelp(){
            if(ProductivityHelp()) return;
            if(workspace.Index>=17){ MessageBox.Show(this,"Mes objectifs suit tes relevés connus. Mes sessions regroupe les gains de ta partie. Sauvegardes conserve tes archives locales et propose une copie privée facultative. L’administration exige ton compte opérateur SOLNERA. Les publications et restaurations demandent une confirmation.","Les nouveaux outils SOLNERA"); return; }
            // guide is indexed directly by workspace.Index, so its entries must stay in page
            // order. Its 14 entries cover indexes 0 to 13, which are the only indexes that reach
            // the final else.
            string[] guide={
"Choisis ton personnage et la période sur le tableau de bord. Les cartes ouvrent le détail des compteurs. Les entrées de donjon aléatoire/Brumes sont observées automatiquement ; utilise Ajouter une activité faite pour déclarer une fin de donjon ou un coffre ouvert. Les catégories du menu à gauche se déplient en cliquant dessus.\n\nPour suivre ta partie : ouvre Albion puis clique Commencer le suivi dans la barre du haut. Les compteurs restent sur ton PC.\n\nPour retrouver tes outils en ligne : ouvre Sites et projets et connecte-toi avec Discord.",
"1. Clique Démarrer et indique ton personnage.\n2. Si le solde n’apparaît pas, change une fois de zone dans Albion.\n3. Ouvre tes courriers de vente pour les relever.\n\nLe Bilan des silvers rassemble les mouvements connus. Un courrier à vérifier doit être rapproché d’un paiement avant d’être compté.",
"1. Dans Réglages, indique ton personnage et garde Groupe auto coché.\n2. Clique Démarrer une mesure, puis change une fois de zone.\n3. Les membres reçus sont listés dans Membres suivis ; leurs dégâts sont mesurés quand leur identité est reçue à portée. Si le groupe reste inconnu, rejoindre à nouveau le groupe peut être nécessaire.\n\nUn membre parti garde ses résultats précédents. Pour une liste saisie à la main, décoche Groupe auto. DPS signifie dégâts par seconde ; HPS signifie soins par seconde. Les couleurs distinguent les joueurs dans les barres et les sorts. Graphique des sorts affiche les icônes disponibles ; ? indique une image inconnue ou indisponible. Chiffres et Tableau conservent les valeurs précises. Résultats du groupe permet de consulter les mesures enregistrées dans cette même page.",
"Prépare une sortie : note les rôles, les builds et le rendez-vous. Clique Enregistrer quand tu as terminé.",
"Prépare les étapes de ton itinéraire dans l’ordre. Ce carnet ne déplace pas ton personnage et ne détecte pas les ressources.",
"Sauvegarder crée une copie de tes données personnelles et des registres autorisés par tes rôles Discord. Garde-la dans un endroit facile à retrouver.\n\nRestaurer remplace le carnet par cette copie après confirmation.\n\nExporte séparément les sessions Fame, Récolte et Fabrication depuis leurs onglets, et le journal depuis le tableau de bord. Pour tout conserver, copie le dossier des données après arrêt des relevés.\n\nLes outils en ligne se trouvent dans Sites et projets.",
"Choisis un rapport pour comparer les joueurs et leurs sorts. Les chiffres concernent seulement les mesures enregistrées.",
"Calls Discord affiche les activités qui te mentionnent directement, via tes rôles actuels ou une mention générale, ainsi que tes inscriptions. Connecte-toi avec Discord dans Mon espace SOLNERA ou Sites et projets. Les salons privés restent protégés. Ouvrir dans Discord permet de répondre ou de t’inscrire ; la lecture dans Compagnon ne publie aucun message. Mes sorties enregistrées conserve tes anciens carnets.",
"1. Indique ton personnage et ton serveur, puis Démarrer la session.\n2. Change une fois de zone et récolte normalement.\n3. Les ressources reçues et leurs bonus apparaissent ici. La même session suit aussi la fabrication.\n4. Arrête la session pour la clôturer ; elle se sauvegarde aussi toutes les 5 secondes.\n\nChiffrer utilise la méthode commune AODP : moyenne des six villes royales disposant de données fraîches, ou une ville précise. Le bouton Prix change la préférence pour Récolte, Fabrication et Coffres. La valeur est une estimation avant frais, pas une vente. Exporte la session pour la sauvegarder séparément. Mes relevés manuels reste disponible.",
"1. Démarre une session et change une fois de zone.\n2. Fabrique normalement dans Albion. La production est ajoutée après les confirmations reçues. Les actions incomplètes restent signalées.\n3. Sélectionne un objet et Chiffrer pour utiliser la méthode AODP commune ; indique la qualité supposée de cette estimation. Le nombre de villes avec un relevé récent est indiqué.\n4. Renseigne les coûts des matériaux et les autres frais. Un résultat net apparaît seulement quand tous les coûts et prix sont connus.\n\nLes qualités réelles et le coût des matériaux ne sont pas déduits automatiquement. Un objet produit ne crée pas de gain dans Mes silvers. Exporte la session pour une sauvegarde séparée. Mes projets de craft conserve ton ancien calculateur.",
"1. Utilise Gérer → Ajouter un coffre, puis sélectionne-le.\n2. Dans Albion, ouvre son registre et clique sur Copier.\n3. Clique Coller le registre ou active la réception des copies.\n4. Vérifie les objets et confirme leur ajout.\n\nCopie les autres pages pour compléter l’historique.\n\nBilan par joueur rassemble les coffres autorisés de cette guilde et de ce serveur : une ligne par joueur/coffre, total par joueur et par coffre. Prix de référence permet une estimation AODP ou manuelle ; les prix inconnus ou anciens restent exclus. Les variations ne sont pas un inventaire complet ni des silvers encaissés.",
            "Connecte-toi avec ton Discord habituel. Tu retrouveras tes projets, Craft, les îles et les demandes au bot.\n\nPour une demande Discord, prépare le brouillon ici, puis vérifie et confirme sa publication dans Discord.\n\nLe bouton Ouvrir dans mon navigateur permet d’utiliser les mêmes sites dans ton navigateur habituel.",
"1. Choisis ta guilde ou clique Ajouter ma guilde.\n2. Dans Albion : Registres de guilde → Argent, puis clique sur l’icône Copier.\n3. Reviens ici et clique Coller le registre.\n4. Vérifie la guilde et les montants, puis confirme l’ajout.\n\nLe bilan montre les pages enregistrées, pas le solde complet de la guilde.",
"1. Choisis ta guilde ou clique Ajouter ma guilde.\n2. Dans Albion : Registres de guilde → Énergie siphonnée, puis clique sur Copier.\n3. Reviens ici et clique Coller le registre.\n4. Vérifie la guilde et confirme l’ajout.\n\nLes quantités représentent de l’énergie, pas des silvers."
            };
            // Pages 10, 12 and 13 get a rights paragraph before their help text. Every other page
            // gets an empty prefix.
            string rights=((workspace.Index==10||workspace.Index==12||workspace.Index==13)?"Droits requis : Chef de guilde ou Officier sur le Discord de cette guilde. Connecte-toi dans Sites et projets, puis clique Vérifier mes droits. Chaque registre doit être associé à sa guilde Discord.\n\n":"");
            string text;
            if(workspace.Index==16) text="Choisis ta guilde dans Demandes. Mes demandes et mes parts affiche tes commandes et tes engagements. Une confirmation précède les publications et les réceptions Discord. Préparer ce craft ouvre la recette, le stock à confirmer et la marge AODP. Utilise Connexions en bas à gauche pour vérifier le compte et régler les rappels.";
            else if(workspace.Index==15) text="Démarre le relevé en indiquant ton personnage, puis change une fois de zone. Les gains de base, Premium et sac sont séparés. Le rythme par heure apparaît après une minute mesurée, repos compris. Les bonus non confirmés sont signalés. Enregistrement automatique toutes les 5 secondes. Exporte la session pour une copie séparée du carnet.\n\nÉliminations PvP : killboard public, renommée personnelle distincte de la progression et sans bonus Premium. Une élimination à zéro reste visible. Les assistances ne sont pas incluses. Le killboard peut publier avec retard ; une minute minimum entre vérifications.";
            else if(workspace.Index==14) text="Le relevé du marché démarre à la détection du jeu. Il se trouve aussi dans Plus d’outils → Marché. Après un arrêt volontaire, il reste arrêté jusqu’au prochain lancement du jeu ou à une action manuelle.\n\n1. Vérifie que le relevé est actif.\n2. Ouvre un marché dans Albion et consulte les objets.\n3. Si le lieu reste inconnu, change une fois de zone puis rouvre le marché.\n4. Utilise les filtres et Exporter pour Excel.\n\nLes meilleurs prix affichés concernent uniquement les offres reçues, avant frais. Les offres chiffrées ne sont pas déchiffrées. Aucun clic, recherche ou achat n’est effectué à ta place. Prix temporaires sur ce PC : 24heures /10 000offres ; séparés du carnet personnel et de sa sauvegarde.\n\nAODP · réseaux et transports : consulte les prix par serveur, objet, qualité et lieux. Un réseau renvoie plusieurs lieux, Rest compris ; chaque résultat garde sa localisation. Prix AODP hors transport : renseigne le coût total et vérifie les taxes pour calculer le net. Les pistes restent des hypothèses sans garantie de stock. Cache et pauses après erreur, aucun nouvel essai automatique. Le partage AODP est une option personnelle distincte : seules les offres fraîches consultées dans le jeu sont admissibles, jamais les prix téléchargés ou les relevés de combat/récolte/craft.";
            else text=guide[workspace.Index];
            // The title takes its page name from pageNames at the same index, so pageNames must
            // cover every page that can show help.
            MessageBox.Show(this,rights+text,"Comment utiliser « "+pageNames[workspace.Index]+" » ?",MessageBoxButtons.OK,MessageBoxIcon.Information);
        }
        /// <summary>
        /// Creates one navigation button for each slot of navigation, with glyph and target equal
        /// to that index. Only the indexes listed in groups are placed under headings. Indexes 3,
        /// 4, 6 and 7 are reached through the "Autres outils" drop-down menu instead.
        /// </summary>
        void AddFriendlyMenu(FlowLayoutPanel nav){
            // target is copied for the same reason as in the card loop: each click must keep its
            // own page index.
            for(int index=0;index<navigation.Length;index++){ int target=index;
                navigation[index]=new ManagerButton{Text=pageNames[target],Navigation=true,Width=180,Height=36,Margin=new Padding(0,0,0,3),Font=Theme.Font(9.5f,FontStyle.Regular),Glyph=target}; navigation[index].Click+=delegate{ Navigate(target); };
            }
            // The order inside each group sets the display order, not the numeric index. For
            // example, 15 and 14 sit between 2 and 8 under the first heading.
            string[] titles={"MA PARTIE","MA GUILDE","MES OUTILS"}; int[][] groups={new[]{0,1,2,15,14,8,9},new[]{12,13,10},new[]{11,5}};
            for(int g=0;g<titles.Length;g++){ Label title=Theme.Label(titles[g],8,Theme.Muted); title.Width=180; title.Margin=Padding.Empty; title.Height=22; title.Padding=new Padding(9,6,0,0); nav.Controls.Add(title); foreach(int index in groups[g]) nav.Controls.Add(navigation[index]); }
            otherTools=new ManagerButton{Text="Autres outils",Navigation=true,Width=180,Margin=new Padding(0,0,0,3),Height=36,Glyph=3,Font=Theme.Font(9.5f,FontStyle.Regular)};
            var menu=new ContextMenuStrip{BackColor=Theme.Panel,ForeColor=Theme.Text,ShowImageMargin=false};
            foreach(int index in new[]{3,4,6,7}){ int target=index; menu.Items.Add(pageNames[target],null,delegate{ Navigate(target);}); }
            otherTools.ContextMenuStrip=menu;
            // Visibility is read before Show, then set to the opposite afterwards. A click while
            // the menu is open therefore hides it, and a click while it is closed leaves it open,
            // 2 pixels below the button.
            otherTools.Click+=delegate{ bool show=otherTools.ContextMenuStrip.Visible; otherTools.ContextMenuStrip.PerformLayout(); otherTools.ContextMenuStrip.Width=180; otherTools.ContextMenuStrip.Show(otherTools,0,otherTools.Height+2); otherTools.ContextMenuStrip.Visible=!show; };
            nav.Controls.Add(otherTools);
            // The context menu is not owned by a container, so it is disposed explicitly when the
            // form closes.
            FormClosed+=delegate{ menu.Dispose(); };
        }
        /// <summary>
        /// A reader counts as running only when it exists, reports Running, and has recorded no
        /// Failure.
        /// </summary>
        bool CombatRunning { get { return combatReader!=null && combatReader.Running && combatReader.Failure==null; } }
        bool SilverRunning { get { return silverReader!=null && silverReader.Running && silverReader.Failure==null; } }
        /// <summary>
        /// A recording server override wins. Otherwise the current profile's server is used, or
        /// D.Recording.Server when there is no current profile.
        /// </summary>
        string CaptureServer(){ return recordingServerOverride ?? (Current()==null ? D.Recording.Server : Current().Server); }
        /// <summary>
        /// Builds the recording bar with a 22-pixel status row above a row of buttons. It also adds
        /// the timer's Tick handler and the close cleanup, so each call adds another pair of
        /// handlers.
        /// </summary>
        Control MakeGameRecordingBar(){
            var panel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,BackColor=Theme.Panel,Padding=new Padding(10,2,8,2),Margin=new Padding(0,0,0,5)};
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute,22));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            gameStatus.Dock=DockStyle.Fill; gameStatus.AutoEllipsis=true; panel.Controls.Add(gameStatus,0,0);
            var buttonsPanel=Flow(); buttonsPanel.Padding=Padding.Empty; buttonsPanel.AutoScroll=false;
            gameStart=new ManagerButton{Text="Commencer ma session",Width=225,Height=32,Primary=true};
            gameStart.Click+=delegate{ Run(ShowStartAllRecordings); };
            gameStop=new ManagerButton{Text="Tout arrêter",Width=135,Height=32}; gameStop.Click+=delegate{ StopEveryRecording(false); };
            gameLater=new ManagerButton{Text="Plus tard",Width=105,Height=32};
            // Postpones through gameWatch, then redraws so the bar reflects the deferred state
            // immediately.
            gameLater.Click+=delegate{ gameWatch.Later(); RenderGameRecordingState(); };
            foreach(ManagerButton button in new ManagerButton[]{gameStart,gameStop,gameLater}){ button.Margin=new Padding(0,0,6,0); }
            buttonsPanel.Controls.AddRange(new Control[]{gameStart,gameStop,gameLater,MakeAutomaticRecordingChoice()}); panel.Controls.Add(buttonsPanel,0,1);
            // The timer only ticks once EnableGameDetection has started it.
            gameTimer.Tick+=delegate{ PollGame(); }; FormClosed+=delegate{ gameTimer.Stop(); gameTimer.Dispose(); gameTip.Dispose(); };
            RenderGameRecordingState(); return panel;
        }
        /// <summary>
        /// Polling begins when the form is first shown: one poll runs immediately, then the timer
        /// takes over.
        /// </summary>
        internal void EnableGameDetection(){
            gameDetectionEnabled=true;
            Shown+=delegate{ PollGame(); gameTimer.Start(); };
        }
        void PollGame(){
            // gameTickBusy blocks a nested poll while one is still running. The finally block
            // clears it even when the sample fails.
            if(gameTickBusy||IsDisposed) return; gameTickBusy=true;
            // A failure while reading or applying a sample is stored in recordingProblems and
            // displayed, instead of escaping from the timer handler.
            try{ ApplyGameSample(GameProcessProbe.Read()); } catch(Exception ex){ recordingProblems=ex.Message; RenderGameRecordingState(); }
            finally{ gameTickBusy=false; }
        }
        /// <summary>
        /// gameWatch turns each sample into a transition string. "opened" clears the per-launch
        /// flags and the game notice. "closed" stops every recording and sets a notice.
        /// </summary>
        void ApplyGameSample(GameSample sample){
            string transition=gameWatch.Observe(sample);
            if(transition=="opened"){ marketAutoAttempted=false; automaticRecordingAttempted=false; automaticRecordingNotice=""; }
            // The market starts automatically at most once per game launch. This happens only when
            // automatic recording is not configured, the sample and the watcher both report the
            // game as known and present, and no attempt has been made yet. The flag is set before
            // trying, so a failure is not retried until the next "opened" or "closed" transition
            // resets it.
            if(!automaticRecordingConfigured && sample.Known && sample.Present && gameWatch.Present && !gameWatch.Unknown && !marketAutoAttempted){ marketAutoAttempted=true;
                // When the test hook is set, it replaces StartMarket.
                try{ if(AutomaticMarketStartForTest!=null) AutomaticMarketStartForTest(); else StartMarket(); } catch(Exception ex){ recordingProblems="Marché automatique : "+ex.Message; } }
            TryAutomaticRecordings(sample);
            TryResumeTracking(sample);
            if(transition=="opened") gameNotice="";
            // On close, the flags are reset so the next launch can try again. The notice is chosen
            // after StopEveryRecording(true) runs, so it reads recordingSavePending as left by
            // that stop.
            if(transition=="closed"){ marketAutoAttempted=false; automaticRecordingAttempted=false; automaticRecordingNotice=""; StopEveryRecording(true);
                gameNotice=recordingSavePending?"Albion fermé : sauvegarde à reprendre.":"Albion fermé : relevés arrêtés et sauvegardés."; }
            RenderGameRecordingState();
        }
        /// <summary>
        /// Maps a combat reader's state to a status word, checking in this order: missing, failed,
        /// stopped, no snapshot yet, zero interfaces, then whether the player's own character is
        /// known. Failure is tested before Running, so a failed reader reads as interrupted even if
        /// it still reports Running.
        /// </summary>
        static string ReaderSummary(CombatReaderClient reader){
            if(reader==null) return "arrêtés"; if(reader.Failure!=null) return "interrompus"; if(!reader.Running) return "arrêtés";
            LiveCombatSnapshot snap=reader.Latest; if(snap==null) return "démarrage"; if(snap.interfaces==0) return "connexion à vérifier"; return snap.self_known?"actifs":"en attente de ton personnage";
        }
    }
}
