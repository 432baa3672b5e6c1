/*
 * Console self-test for the navigation preferences kept in StatsViewMemory, stopping at the first
 * failure. It expects old settings files to gain simple mode, every page to be either primary or
 * under More, and invalid lists to be rejected. It also expects choices to survive a JSON round
 * trip and a complete backup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviVan
{
    public static class NavigationChecks
    {
        static int count;

        static void Check(bool ok, string message)
        {
            if (!ok) throw new Exception(message);
            count++;
            Console.WriteLine("OK : " + message);
        }

        static void Reject(Action action, string message)
        {
            var thrown = false;
            try { action(); } catch { thrown = true; }
            Check(thrown, message);
        }

        public static void Run()
        {
            // Reset so the final message counts only this run.
            count = 0;
            // The JSON has only Version and DashboardPeriod; the check expects Validate to supply
            // Navigation with Simple set while keeping the period.
            var old = Model.Json().Deserialize<StatsViewMemory>("{\"Version\":1,\"DashboardPeriod\":2}");
            StatsViewMemory.Validate(old);
            Check(old.Navigation.Simple && old.DashboardPeriod == 2, "Anciennes préférences : mode simple ajouté sans perdre la période");
            var view = new NavigationPreferences();
            Check(NavigationPreferences.PrimaryPages(view).First() == (int)Page.Dashboard
                && NavigationPreferences.PrimaryPages(view).Length == 6, "Tableau de bord et cinq outils conseillés au premier lancement");
            // Primary pages plus More, both sorted, must equal All exactly, so no page is lost or
            // listed twice.
            Check(NavigationPreferences.PrimaryPages(view).Concat(NavigationPreferences.More(view)).OrderBy(x => x).SequenceEqual(NavigationPreferences.All.OrderBy(x => x)), "Tous les outils restent accessibles sans doublon");
            Check(new[] { (int)Page.Help, (int)Page.Backups, (int)Page.Administration }.All(x => NavigationPreferences.More(view).Contains(x)), "Aide, sauvegardes et administration dans le menu séparé");
            // An empty favorites list is expected to leave only the dashboard as primary.
            view.Favorites = new int[0];
            Check(NavigationPreferences.PrimaryPages(view).SequenceEqual(new[] { (int)Page.Dashboard }), "Aucun favori : tableau de bord conservé");
            // Each case must throw from Validate: a repeated page, an unknown number, the
            // administration page, and a null list.
            Reject(() => NavigationPreferences.Validate(new NavigationPreferences { Favorites = new[] { 1, 1 } }), "Doublons refusés");
            Reject(() => NavigationPreferences.Validate(new NavigationPreferences { Favorites = new[] { 999 } }), "Outil inconnu refusé");
            Reject(() => NavigationPreferences.Validate(new NavigationPreferences { Favorites = new[] { (int)Page.Administration } }), "Administration non ajoutée aux favoris ordinaires");
            Reject(() => NavigationPreferences.Validate(new NavigationPreferences { Favorites = null }), "Liste nulle refusée");
            // Favorites in the non-sorted order 9, 8 check that their order survives the reload.
            view = new NavigationPreferences { Simple = false, Favorites = new[] { 9, 8 } };
            var memory = new StatsViewMemory { Navigation = view, CombatPlayer = "Joueur test", DashboardPeriod = 2 };
            var reloaded = Model.Json().Deserialize<StatsViewMemory>(Model.Json().Serialize(memory));
            StatsViewMemory.Validate(reloaded);
            Check(!reloaded.Navigation.Simple && reloaded.Navigation.Favorites.SequenceEqual(view.Favorites)
                && reloaded.CombatPlayer == "Joueur test", "Mode complet et favoris conservés avec les autres réglages");
            // Packs a two-file map with Pack, reopens it, and reads the settings file back by
            // name.
            var files = new Dictionary<string, string> { { "book.json", Model.Json().Serialize(new Data()) }, { "statistics-view-v1.json", Model.Json().Serialize(memory) } };
            var opened = CompleteBackup.Open(CompleteBackup.Pack(files, 0));
            Check(!Model.Json().Deserialize<StatsViewMemory>(opened.Files["statistics-view-v1.json"]).Navigation.Simple, "Choix d’outils inclus dans les sauvegardes complètes existantes");
            // A missing Navigation is expected to throw rather than be silently replaced.
            Reject(() => StatsViewMemory.Validate(new StatsViewMemory { Navigation = null }), "Préférences invalides préservées au lieu d’être écrasées");
            Console.WriteLine(count + " contrôles du mode simple réussis.");
        }
    }
}
