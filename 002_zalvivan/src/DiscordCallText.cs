/*
 * Rewrites timestamp tokens of the form <t:seconds:style> as French local-time text, then removes
 * ** bold markers.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
namespace ZalviVan {
 public static class DiscordCallText {
  public static string Display(string value){
   if(value==null)return "";
   string text=Regex.Replace(value,@"<t:([0-9]{1,12})(?::([tTdDfFR]))?>",m=>{
    try {
     // If the seconds are out of range, the catch returns the token unchanged.
     DateTimeOffset date=DateTimeOffset.FromUnixTimeSeconds(long.Parse(m.Groups[1].Value)).ToLocalTime();
     string style=m.Groups[2].Success?m.Groups[2].Value:"f";
     if(style=="R"){
      TimeSpan span=date-DateTimeOffset.Now;
      double minutes=Math.Abs(span.TotalMinutes);
      if(minutes<1)return span.TotalSeconds>=0?"dans quelques instants":"il y a quelques instants";
      int count;string unit;
      // Counts round up, so 90 minutes ahead gives ceil(1.5) = 2, which reads "dans 2 heures".
      if(minutes<60){count=(int)Math.Ceiling(minutes);unit="minute";}
      else if(minutes<1440){count=(int)Math.Ceiling(minutes/60);unit="heure";}
      else {count=(int)Math.Ceiling(minutes/1440);unit="jour";}
      return (span.TotalSeconds>=0?"dans ":"il y a ")+count+" "+unit+(count>1?"s":"");
     }
     // The style "f" and a missing style both use the default long format.
     string format=style=="t"?"HH:mm":style=="T"?"HH:mm:ss":style=="d"?"dd/MM/yyyy":style=="D"?"dd MMMM yyyy":style=="F"?"dddd dd MMMM yyyy à HH:mm":"dd MMMM yyyy à HH:mm";
     return date.ToString(format,CultureInfo.GetCultureInfo("fr-FR"));
    }catch{return m.Value;}
   });
   // The lazy match strips each ** pair separately, even across line breaks.
   return Regex.Replace(text,@"\*\*(.*?)\*\*","$1",RegexOptions.Singleline);
  }
 }
}
