namespace ZalviVan {
 // Une ligne de récolte d'une sortie : valeur estimée = Quantity × UnitValue (hors recettes).
 public class GatherEntry { public string Id,Session,Resource,Tier;public int Quantity;public decimal UnitValue;[System.Web.Script.Serialization.ScriptIgnore]public decimal Total{get{return Quantity*UnitValue;}} }
}
