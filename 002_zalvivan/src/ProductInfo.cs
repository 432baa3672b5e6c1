namespace ZalviVan {
 // Nom et version affichés par l’application (titres des messages, diagnostic d’aide).
 public static class ProductInfo {
  public const string Name="ZalviVan";
  public static readonly string Version=typeof(ProductInfo).Assembly.GetName().Version.ToString(3);
 }
}
