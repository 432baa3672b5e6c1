using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZalviVan {
    // Préférence transférable gardée sous le profil de l’utilisateur, liée au secret de transfert.
    // Mono n’a pas le coffre d’identifiants de Windows : la valeur est un fichier de
    // LocalApplicationData/ZalviVan/credentials, chiffré par ProtectedData (portée utilisateur, secret en entropie).
    public static class WindowsCredentialStore {
        public static void Save<T>(T value, string secret) {
            if (value == null || string.IsNullOrEmpty(secret)) throw new ArgumentException("Préférence ou secret de transfert absent.");
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(Model.Json().Serialize(value)), Encoding.UTF8.GetBytes(secret), DataProtectionScope.CurrentUser);
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalviVan", "credentials");
            CompleteBackup.WriteAtomic(Path.Combine(folder, "ZalviVan." + typeof(T).Name + ".bin"), data);
        }
    }
}
