using System;

namespace ZalviVan
{
    public partial class FormApp
    {
        // Points d’entrée des contrôles de démarrage automatique (AutomaticRecordingChecks) : vides en usage normal.
        Action AutomaticMarketStartForTest;
        /// <summary>
        /// These are unset outside the automatic start checks, like the hook above.
        /// </summary>
        Action<RecordingOptions> AutomaticAllStartForTest;
        Func<GameSample> RecordingGameProbeForTest;
    }
}
