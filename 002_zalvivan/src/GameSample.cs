namespace ZalviVan {
  // Un relevé de la détection d’Albion : Known=false si la liste des processus est illisible ; Key identifie l’ouverture du jeu.
  public class GameSample {
    public bool Known; public string Key;
    /// <summary>
    /// Known with a null Key means the client is confirmed absent.
    /// </summary>
    public bool Present { get { return Key!=null; } }
  }
}
