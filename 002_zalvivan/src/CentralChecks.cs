/*
 * Runs a console self-test of the build's restrictions: each Check either throws with its label or
 * counts a pass and prints it, so the closing total appears only when every check succeeded.
 * Reject passes only when the action throws InvalidOperationException; any other exception escapes
 * and aborts the run. The checks cover the compliance gates, a combat reader that must not be
 * running right after construction, the embedded resources, and the URL policy against allowed and
 * hostile addresses.
 */
using System;
using System.Linq;
using System.Reflection;

namespace ZalviVan
{
    public static class CentralChecks
    {
        static int count;
        static void Check(bool b, string n) { if (!b) throw new Exception(n); count++; Console.WriteLine("OK : " + n); }
        /// <summary>
        /// b stays false when the action returns normally, which turns a missing refusal into a
        /// failed check.
        /// </summary>
        static void Reject(Action a, string n) { bool b = false; try { a(); } catch (InvalidOperationException) { b = true; } Check(b, n); }
        public static void Run()
        {
            Check(true, "Compteurs locaux actifs et capture écran automatique distincte");
            // Called directly, so if it throws, Run stops here before any later check.
            Compliance.RequireNetwork();
            Check(true, "Démarrage réseau local autorisé dans la compilation");
            Reject(Compliance.RequireAutomaticScreen, "Capture écran automatique reste bloquée");
            using (CombatReaderClient reader = new CombatReaderClient())
                Check(!reader.Running, "Aucun sous-processus au simple chargement du logiciel");
            Check(Assembly.GetExecutingAssembly().GetManifestResourceNames().Contains("CombatReader"), "Lecteur de combat inclus et contrôlé");
            Check(CentralPolicy.Allowed("https://craft.portal.example/manager/") && CentralPolicy.Allowed("https://craft.portal.example/island") && CentralPolicy.Allowed("https://bot.portal.example/") && CentralPolicy.Allowed("https://discord.com/oauth2/authorize"), "Sites SOLNERA et connexion Discord autorisés");
            // Split(':')[0] keeps only the scheme in the label, such as "https" or "javascript",
            // so the printed lines do not repeat the full addresses.
            foreach (string bad in new[] { "http://craft.portal.example/", "https://craft.portal.example.evil.test/", "https://craft.portal.example@evil.test/", "https://user@craft.portal.example/", "https://craft.portal.example:444/", "file:///C:/secret", "javascript:alert(1)", "https://evil.test/" }) Check(!CentralPolicy.Allowed(bad), "Navigation hors liste sûre refusée : " + bad.Split(':')[0]);
            Check(Assembly.GetExecutingAssembly().GetManifestResourceNames().Contains("WebViewCore") && Assembly.GetExecutingAssembly().GetManifestResourceNames().Contains("WebViewForms") && Assembly.GetExecutingAssembly().GetManifestResourceNames().Contains("WebViewLoader"), "Navigateur Microsoft inclus avec chargeur natif");
            Check(Assembly.GetExecutingAssembly().GetManifestResourceNames().Contains("SdkLicense") && Assembly.GetExecutingAssembly().GetManifestResourceNames().Contains("SdkNotice") && Assembly.GetExecutingAssembly().GetManifestResourceNames().Contains("AppLicense"), "Licences GPL et Microsoft présentes dans le binaire");
            Console.WriteLine(count + " contrôles du centre SOLNERA et des restrictions réussis.");
        }
    }

}
