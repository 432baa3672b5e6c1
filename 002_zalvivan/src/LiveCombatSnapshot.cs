/*
 * Plain data carriers for live combat data: a per-player row of totals and rates, a snapshot
 * combining these rows with party state, counters, spells, deaths and other activity states, and
 * an envelope pairing a snapshot with a token and sequence number.
 */
namespace ZalviVan
{
    public class LiveCombatRow
    {
        public string Name;
        public string Guild;
        public decimal Damage;
        public decimal Healing;
        public decimal Taken;
        public decimal Dps;
        public decimal Hps;
    }

    public class LiveCombatSnapshot
    {
        public DorriRel.ActivityState activities;
        public TeldaRen.VisitState visits;
        /// <summary>
        /// partial marks an incomplete capture, and the other two flags gate the group checks in
        /// CombatGroupStatus.
        /// </summary>
        public bool partial,auto_party,party_known;
        public ValleTia.FameState fame;
        public CysaVia.SilverState silver;
        public string type,player,message;
        public bool self_known;
        public decimal seconds;
        public LiveCombatRow[] rows;
        public long packets,health_packets,accepted,invalid;
        public int interfaces;
        /// <summary>
        /// The arrays start out empty rather than null, so copies with ToArray and lookups with
        /// Contains work on a fresh instance.
        /// </summary>
        public string[] active_party=new string[0];
        public string[] manual_players=new string[0];
        public string[] visible_players=new string[0];
        public AldeTro.MailBatch mail=new AldeTro.MailBatch();
        public SpellStat[] spells=new SpellStat[0];
        public SpellCast[] casts=new SpellCast[0];
        public System.Collections.Generic.List<string> deaths=new System.Collections.Generic.List<string>();
        /// <summary>
        /// Nullable, so a snapshot can carry no revision at all.
        /// </summary>
        public long? revision;
    }

    public class CombatEnvelope
    {
        public string token;
        public long sequence;
        public LiveCombatSnapshot data;
    }
}
