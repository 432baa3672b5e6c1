using System.Windows.Forms;

namespace ZalviVan
{
    // Connexion au serveur de guilde : état des calls après connexion, contexte du hub.
    public partial class FormApp : Form
    {
        bool playerConnectionReady;
        // Le panneau des calls passe de l’onglet « Calls actifs » à « Historique » : il appartient aux calls actifs quand l’onglet 0 est affiché.
        Control activeCalls { get { return outingTabs != null && outingTabs.SelectedIndex == 0 ? nativeCallsRoot : null; } }

        // Après chaque vérification de la connexion : les calls suivent le compte connecté et s’actualisent toutes les 30 secondes.
        void ApplyOutingCallsState()
        {
            playerConnectionEnabled = outingCallsEnabled = true;
            if (playerSession != null) nativeCallsTimer.Start();
            else { nativeCallsTimer.Stop(); ClearNativeCalls(); }
            ShowOutingCalls();
        }

        void ResetHubContext() { hubContext = null; }
    }
}
