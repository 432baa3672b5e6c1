/*
 * Looks for the game client among running processes and returns one sample. Known is false when
 * the process list cannot be read.
 */
using System;
using System.Diagnostics;

namespace ZalviVan {
  // Cherche le client Albion parmi les processus ouverts ; le lanceur et l’anti-triche ne comptent pas.
  public static class GameProcessProbe {
    public static bool ClientName(string name){return string.Equals(name,"Albion-Online",StringComparison.OrdinalIgnoreCase);}
    public static GameSample Read(){
      Process[] all;
      try{all=Process.GetProcesses();}catch{return new GameSample{Known=false};}
      try{
        foreach(Process process in all){
          string name;try{name=process.ProcessName;}catch{continue;}
          if(!ClientName(name))continue;
          // Adding the start time keeps a reused process id from looking like the same game
          // session.
          string key=process.Id.ToString();try{key+="@"+process.StartTime.ToUniversalTime().Ticks;}catch{}
          return new GameSample{Known=true,Key=key};
        }
        // List read but no client found: known absence.
        return new GameSample{Known=true};
      }
      finally{foreach(Process process in all)process.Dispose();}
    }
  }
}
