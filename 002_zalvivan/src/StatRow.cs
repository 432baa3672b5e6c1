namespace ZalviVan
{
    /// <summary>Totaux d’un joueur dans un rapport : relevé manuel, mesure sauvegardée ou import solnera.session.v1.</summary>
    public class StatRow
    {
        public string Player;
        public long Damage, Healing, Taken;
        public decimal? Dps, Hps;
        public decimal Loot;
    }
}
