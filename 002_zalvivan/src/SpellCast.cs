namespace ZalviVan
{
    /// <summary>Un lancement du journal : joueur, sort et seconde depuis le début de la mesure.</summary>
    public class SpellCast
    {
        public string Name;
        public int Spell;
        /// <summary>
        /// Shown in the journal as hh:mm:ss.
        /// </summary>
        public decimal Seconds;
    }
}
