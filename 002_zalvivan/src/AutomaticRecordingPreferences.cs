/*
 * Holds an automatic-start flag with a version; Validate rejects null or any version other than 1.
 */
using System;
using System.Security.Principal;
using QuabeVio;

namespace ZalviVan {
public class AutomaticRecordingPreferences {
 public int Version=1; public bool Enabled;
 public static void Validate(AutomaticRecordingPreferences value){ if(value==null || value.Version!=1) throw new Exception("Préférence de démarrage automatique invalide."); }
}
}
