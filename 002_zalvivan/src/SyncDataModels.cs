/*
 * Field-only shapes for one synced row and for the envelope that carries it with status flags.
 */
namespace ZalviVan {
    public class SyncRow { public string key; public string body; public string digest; public string device; public int revision; public long updated; }
    public class SyncEnvelope { public string actor; public long checked_at; public bool enabled; public bool conflict; public SyncRow row; }
}
