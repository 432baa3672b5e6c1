/*
 * Turns successive process samples into open and close events, tolerating brief gaps.
 */
namespace ZalviVan {
  // Suit l’ouverture d’Albion entre deux relevés : trois absences réussies d’affilée confirment la fermeture.
  public class GameWatch {
    int misses;
    public bool Present { get; private set; }
    public bool Unknown { get; private set; }
    public string Key { get; private set; }
    public bool Deferred { get; set; }
    public void Later(){Deferred=true;}
    public string Observe(GameSample sample){
      if(!sample.Known){Unknown=true;misses=0;return "unknown";}
      Unknown=false;
      // A new Key while present counts as a new opening.
      if(sample.Present){misses=0;if(Present&&sample.Key==Key)return "present";Present=true;Key=sample.Key;Deferred=false;return "opened";}
      if(!Present)return "absent";
      // Three absences in a row are needed: the 1st and 2nd return "waiting", the 3rd "closed".
      if(++misses<3)return "waiting";
      Present=false;Key=null;misses=0;return "closed";
    }
  }
}
