using System.Collections.Generic;

namespace ZalviVan
{
    // Copie préparée par la sauvegarde automatique : fichiers collectés, archive compressée et registres protégés exclus.
    public sealed class BackupPlan
    {
        public readonly string Id;
        public readonly Dictionary<string, string> Files;
        public readonly byte[] Compressed;
        public readonly int Excluded;
        public BackupPlan(string id, Dictionary<string, string> files, byte[] compressed, int excluded) { Id = id; Files = files; Compressed = compressed; Excluded = excluded; }
    }
}
