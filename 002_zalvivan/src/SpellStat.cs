namespace ZalviVan
{
    /// <summary>Totaux d’un sort pour un joueur : lancements, impacts, totaux et maximums par effet.</summary>
    public class SpellStat
    {
        public string Name;
        public int Spell, Casts, DamageHits, HealingHits, TakenHits;
        public decimal Damage, Healing, Taken, MaxDamage, MaxHealing, MaxTaken;
    }
}
