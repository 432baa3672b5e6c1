using System.Collections.Generic;

namespace ZalviVan
{
    /// <summary>Noms français, descriptions et sprites publics des sorts, par identifiant du jeu. -1 : attaque de base.</summary>
    public static class SpellCatalog
    {
        // Identifiant → { nom, description, sprite public }. Un impact reprend le sprite du sort qui le lance.
        static readonly Dictionary<int, string[]> spells = new Dictionary<int, string[]>
        {
            { 3407, new[] { "Châtiment", "Frappe sacrée sur une zone ; dégâts magiques aux ennemis touchés.", "SMITE_AOE" } },
            { 3410, new[] { "Châtiment (impact)", "Impact de Châtiment sur chaque ennemi touché.", "SMITE_AOE" } },
            { 3427, new[] { "Bénédiction", "Renforcement sans dégâts ni soins directs.", "BLESSING" } },
            { 3429, new[] { "Lumière salvatrice", "Soin direct d’un allié.", "HOLY_LIGHT" } }
        };
        /// <summary>
        /// -1 is the base attack. Unknown ids get a generic label rather than throwing.
        /// </summary>
        public static string Label(int spell)
        {
            string[] entry;
            return spell == -1 ? "Attaque de base" : spells.TryGetValue(spell, out entry) ? entry[0] : "Sort non identifié";
        }
        public static string Detail(int spell)
        {
            string[] entry;
            return spell == -1 ? "Attaque automatique de l’arme." : spells.TryGetValue(spell, out entry) ? entry[1] : "Identifiant absent du catalogue des sorts.";
        }
        /// <summary>
        /// Null for -1 and for unknown ids. Callers treat null as "icon not identified".
        /// </summary>
        public static string Icon(int spell)
        {
            string[] entry;
            return spells.TryGetValue(spell, out entry) ? entry[2] : null;
        }
    }
}
