using System.Collections.Generic;

namespace ZalviVan
{
    /// <summary>Rapport de combat conservé dans le carnet (import SOLNERA ou mesure locale), séparé des sessions manuelles.</summary>
    public class ImportedReport
    {
        public string Id, Generated, Server, Character, CombatScope, LootScope, TradeScope;
        public decimal MeasuredSeconds, Sales, Purchases, Taxes;
        public List<StatRow> Rows;
        public List<SpellStat> Spells = new List<SpellStat>();
        public List<SpellCast> Casts = new List<SpellCast>();
        public CombatMemory Memory;
    }
}
