/*
 * Saves a live combat snapshot alongside a report and rebuilds a snapshot from a saved report.
 * Capture copies a validated snapshot, and Restore rebuilds one, either from that copy or by
 * recomputing rows from the report's own figures. Validate checks that a stored copy still agrees
 * with the report rows. StatsViewMemory holds the statistics view preferences and checks their
 * ranges.
 */
using System;
using System.Linq;

namespace ZalviVan
{
    public class CombatMemory
    {
        public bool CapturePartial,AutoParty,PartyKnown,SelfKnown;
        public long Accepted,Invalid;
        public string[] ActiveParty=new string[0];
        public string[] ManualPlayers=new string[0];
        public string[] VisiblePlayers=new string[0];
        public LiveCombatRow[] Rows=new LiveCombatRow[0];

        public static CombatMemory Capture(LiveCombatSnapshot s)
        {
            // The snapshot is validated before copying, and the arrays and rows are copied, so
            // later changes to the live snapshot do not reach the saved memory.
            CombatReaderClient.Validate(s);
            return new CombatMemory{CapturePartial=s.partial,
                AutoParty=s.auto_party,PartyKnown=s.party_known,SelfKnown=s.self_known,
                Accepted=s.accepted,Invalid=s.invalid,
                ActiveParty=s.active_party.ToArray(),
                ManualPlayers=s.manual_players.ToArray(),
                VisiblePlayers=s.visible_players.ToArray(),
                Rows=s.rows.Select(x=>new LiveCombatRow{Name=x.Name,Damage=x.Damage,
                    Healing=x.Healing,Taken=x.Taken,Dps=x.Dps,Hps=x.Hps}).ToArray()
            };
        }

        public static bool Available(ImportedReport r)
        {
            // A report qualifies when it has 1 to 50 rows, each with a non-blank player name of at
            // most 100 characters and no control characters.
            return r!=null && r.Rows!=null && r.Rows.Count>0 && r.Rows.Count<=50 &&
                r.Rows.All(x=>x!=null && !string.IsNullOrWhiteSpace(x.Player) &&
                    x.Player.Length<=100 && !x.Player.Any(char.IsControl));
        }

        public static LiveCombatSnapshot Restore(ImportedReport r)
        {
            if(!Available(r)) throw new Exception("Ce rapport se consulte dans Résultats du groupe.");
            var m=r.Memory;
            // When the character name fails the same checks as the row names, the first row's
            // player stands in as the local player.
            var s=new LiveCombatSnapshot{type="snapshot",
                player=(!string.IsNullOrWhiteSpace(r.Character) && r.Character.Length<=100 && !r.Character.Any(char.IsControl))?r.Character:r.Rows[0].Player,
                seconds=r.MeasuredSeconds,message="Rapport sauvegardé",
                spells=r.Spells.ToArray(),casts=r.Casts.ToArray()
            };
            // Reports with saved memory get back their exact rows and party state; others are
            // rebuilt from their rows alone.
            if(m!=null)
            {
                s.partial=m.CapturePartial;s.rows=m.Rows;s.auto_party=m.AutoParty;
                s.party_known=m.PartyKnown;s.self_known=m.SelfKnown;s.accepted=m.Accepted;
                s.invalid=m.Invalid;s.active_party=m.ActiveParty;
                s.manual_players=m.ManualPlayers;s.visible_players=m.VisiblePlayers;
            }
            else
            {
                // A missing rate is derived from the totals: 12000 damage over 60 seconds gives
                // 200 per second, and zero measured seconds gives 0 instead of a division.
                s.rows=r.Rows.Select(x=>new LiveCombatRow{Name=x.Player,Damage=x.Damage,
                    Healing=x.Healing,Taken=x.Taken,
                    Dps=x.Dps ?? (r.MeasuredSeconds>0?x.Damage/r.MeasuredSeconds:0),
                    Hps=x.Hps ?? (r.MeasuredSeconds>0?x.Healing/r.MeasuredSeconds:0)}).ToArray();
            }
            CombatReaderClient.Validate(s);
            return s;
        }

        public static void Validate(ImportedReport r)
        {
            // A report without saved memory has nothing to compare.
            if(r.Memory==null) return;
            var s=Restore(r);
            // Restore already validates the snapshot, so only agreement with the report is checked
            // here.
            if(s.rows.Length!=r.Rows.Count) throw new Exception("Mémoire de combat incohérente.");
            foreach(var row in r.Rows)
            {
                // Names match without regard to case; two matching memory rows make
                // SingleOrDefault throw.
                var live=s.rows.SingleOrDefault(x=>x.Name.Equals(row.Player,StringComparison.OrdinalIgnoreCase));
                // Totals are rounded half away from zero before comparison, so 10.5 in memory must
                // match 11 in the report, while rates must match exactly whenever the report
                // stores them.
                if(live==null || Math.Round(live.Damage,0,MidpointRounding.AwayFromZero)!=row.Damage || Math.Round(live.Healing,0,MidpointRounding.AwayFromZero)!=row.Healing || Math.Round(live.Taken,0,MidpointRounding.AwayFromZero)!=row.Taken ||
                    (row.Dps.HasValue && row.Dps.Value!=live.Dps) ||
                    (row.Hps.HasValue && row.Hps.Value!=live.Hps)) throw new Exception("Mémoire différente du rapport de combat.");
            }
        }
    }

    public class StatsViewMemory
    {
        /// <summary>
        /// Defaults that a freshly created instance carries.
        /// </summary>
        public int Version=1,Page=0,DashboardPeriod=4,SilverPeriod=4,SilverTab=3,CombatTab=0,DetailsTab=0,FameTab=0,StatisticMetric=0;
        public NavigationPreferences Navigation=new NavigationPreferences();
        public System.Collections.Generic.Dictionary<string,bool> CollapsedPanels=new System.Collections.Generic.Dictionary<string,bool>();
        public string Combat,Silver,Fame,Activity,DashboardOwner,SilverOwner,StatisticSource,CombatPlayer,SilverPlayer,FamePlayer;
        public static void Validate(StatsViewMemory v)
        {
            // Page must be one of the listed values, periods and most tabs lie in 0 to 4, and the
            // metric lies in 0 to 3. Null text fields are allowed, and non-null ones have length
            // limits of 80, 250 or 100 characters and may hold no control characters.
            if(v==null || v.Version!=1 || !new[]{0,1,2,6,8,9,15}.Contains(v.Page) ||
                v.DashboardPeriod<0 || v.DashboardPeriod>4 || v.SilverPeriod<0 || v.SilverPeriod>4 ||
                v.SilverTab<0 || v.SilverTab>4 || v.CombatTab<0 || v.CombatTab>4 ||
                v.DetailsTab<0 || v.DetailsTab>4 || v.StatisticMetric<0 || v.StatisticMetric>3 ||
                new[]{v.Combat,v.Silver,v.Fame,v.Activity,v.StatisticSource}.Any(x=>x!=null&&(x.Length>80 || x.Any(char.IsControl))) ||
                new[]{v.DashboardOwner,v.SilverOwner}.Any(x=>x!=null&&(x.Length>250 || x.Any(char.IsControl))) ||
                new[]{v.CombatPlayer,v.SilverPlayer,v.FamePlayer}.Any(x=>x!=null&&(x.Length>100 || x.Any(char.IsControl))))
                throw new Exception("Préférences de statistiques invalides.");
            // Nested preferences are checked only after every field above has passed.
            NavigationPreferences.Validate(v.Navigation);
            PanelDisplayRules.Validate(v.CollapsedPanels);
        }
    }
}
