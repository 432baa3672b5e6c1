namespace LanleTo
{
    /// <summary>Offre de marché déjà observée, relue pour la synchronisation des sites.</summary>
    public class MarketInputRow
    {
        public MarketOrder Order;
    }
}
