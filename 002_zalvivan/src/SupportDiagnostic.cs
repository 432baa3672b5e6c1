/*
 * Plain data holders for the help diagnostic. SupportDiagnostic records environment flags, one
 * ReaderDiagnostic each for the combat and fame readers, and a list of check texts.
 */
using System.Collections.Generic;

namespace ZalviVan
{
    // État d'un lecteur du serveur, repris dans le diagnostic d'aide.
    public class ReaderDiagnostic
    {
        public string State;
        public bool Identified;
        public bool Partial;
        public bool GroupKnown;
        public bool RecoveryWaiting;
        public bool RecoveryBlocked;
        public int Interfaces;
        public int GroupMembers;
        public int GroupIdentified;
        public int RecoveryAttempts;
        public long Accepted;
        public long Ignored;
    }

    // Instantané du diagnostic d'aide.
    public class SupportDiagnostic
    {
        public string Application;
        /// <summary>
        /// Schema starts at 1 unless a caller sets it.
        /// </summary>
        public int Schema = 1;
        public string CheckedUtc;
        public bool Windows64;
        public bool SqlitePresent;
        public bool NpcapPresent;
        public bool GameKnown;
        public bool GamePresent;
        public bool DiscordConnected;
        public bool AutomaticRecording;
        public ReaderDiagnostic Combat;
        public ReaderDiagnostic Fame;
        /// <summary>
        /// Checks starts empty rather than null, so texts can be added directly; Combat and Fame
        /// start as null.
        /// </summary>
        public List<string> Checks = new List<string>();
    }
}
