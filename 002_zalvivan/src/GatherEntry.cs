namespace ZalviVan {
 // Une ligne de récolte d'une sortie : valeur estimée = Quantity × UnitValue (hors recettes).
 public class GatherEntry { public string Id,Session,Resource,Tier;public int Quantity;public decimal UnitValue; }
}
