using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviVan
{
    /// <summary>Lecture et contrôle du détail des sorts. Effet : 0 dégâts, 1 soins, 2 dégâts subis, 3 lancements.</summary>
    public static class SpellStatistics
    {
        public static decimal Value(SpellStat s, int metric) { return metric == 1 ? s.Healing : metric == 2 ? s.Taken : metric == 3 ? s.Casts : s.Damage; }
        public static int Hits(SpellStat s, int metric) { return metric == 1 ? s.HealingHits : metric == 2 ? s.TakenHits : metric == 3 ? s.Casts : s.DamageHits; }
        public static decimal Max(SpellStat s, int metric) { return metric == 1 ? s.MaxHealing : metric == 2 ? s.MaxTaken : metric == 3 ? 0 : s.MaxDamage; }
        public static void Validate(IEnumerable<string> players, IEnumerable<SpellStat> spells, IEnumerable<SpellCast> casts)
        {
            if (players == null || spells == null || casts == null) throw new Exception("Détail des sorts manquant.");
            var names = new HashSet<string>(players.Where(x => x != null).Select(x => x.Trim()), StringComparer.OrdinalIgnoreCase);
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = spells.ToList(); var log = casts.ToList();
            if (list.Count > 10000) throw new Exception("Détail des sorts trop volumineux.");
            if (log.Count > 500) throw new Exception("Journal des lancements limité à 500 entrées.");
            foreach (var s in list)
            {
                if (s == null || s.Name == null || !names.Contains(s.Name) || s.Spell < -1 || !keys.Add(s.Name.Trim() + "|" + s.Spell) || s.Casts < 0) throw new Exception("Sort invalide ou répété.");
                for (int m = 0; m < 3; m++)
                {
                    decimal value = Value(s, m), max = Max(s, m); int hits = Hits(s, m);
                    if (value < 0 || value > 1000000000000m || hits < 0 || max < 0 || max > value || (value > 0 && hits == 0)) throw new Exception("Totaux de sort incohérents.");
                }
            }
            decimal last = 0;
            foreach (var c in log)
            {
                if (c == null || c.Name == null || !names.Contains(c.Name) || c.Spell < -1 || c.Seconds < last || c.Seconds > 604800) throw new Exception("Chronologie des lancements invalide.");
                last = c.Seconds;
            }
        }
    }
}
