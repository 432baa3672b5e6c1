/*
 * Turns item ids into display names from an embedded JSON resource, loaded once when the class is
 * first used. Without the resource the map is empty and Label returns the id unchanged. For
 * "T4_BAG@1" with no exact entry, the base "T4_BAG" name gets " .1" appended. The at>0 test keeps
 * a leading '@' from being split.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace ZalviVan {
  public static class MailItems {
    static Dictionary<string,string> items=Load();
    static Dictionary<string,string> Load() {
      using(Stream s=typeof(MailItems).Assembly.GetManifestResourceStream("ItemNames")){
        if(s==null) return new Dictionary<string,string>();
        using(var r=new StreamReader(s)) return Model.Json().Deserialize<Dictionary<string,string>>(r.ReadToEnd());
      }
    }
    public static string Label(string unique) {
      if(unique==null) return "";
      string name;
      if(items.TryGetValue(unique,out name)) return name;
      int at=unique.IndexOf('@');
      if(at>0 && items.TryGetValue(unique.Substring(0,at),out name)) return name+" ."+unique.Substring(at+1);
      return unique;
    }
  }
}
