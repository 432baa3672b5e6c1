using System.Globalization;
using System.Text.RegularExpressions;

namespace ZalviVan {
 // Texte copié ou exporté : une seule ligne, nombres au format invariant.
 public static class ExportText {
  public static string Line(string format,params object[] values){return Regex.Replace(string.Format(CultureInfo.InvariantCulture,format,values),@"\s+"," ").Trim();}
 }
}
