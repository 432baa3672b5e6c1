/*
 * Runs console checks that a support diagnostic built from a live combat snapshot leaves out
 * names, messages and account fields while keeping the group and accepted counters. Check counts
 * passes in n and throws at the first failure.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace ZalviVan {
    public static class HardeningChecks {
        static int n;
        static BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static void Check(bool ok, string text) { if (!ok) throw new Exception(text); n++; Console.WriteLine("OK : " + text); }
        static object Get(object o, string key) { return o.GetType().GetField(key, flags).GetValue(o); }
        static void Set(object o, string key, object value) { o.GetType().GetField(key, flags).SetValue(o, value); }
        static void Call(object o, string key, params object[] args) { o.GetType().GetMethod(key, flags).Invoke(o, args); }
        public static void Run() {
            // Private fields carry marker words so the serialized diagnostic can be searched for
            // them.
            var snapshot = new LiveCombatSnapshot { player = "PRIVATE_CHARACTER", message = "SECRET_TOKEN", active_party = new[] { "PRIVATE_CHARACTER", "PRIVATE_OTHER" }, visible_players = new[] { "PRIVATE_CHARACTER" }, auto_party = true, party_known = true, self_known = true, interfaces = 1, accepted = 42 };
            var reader = SupportDiagnostics.Reader(snapshot, new ReaderRecovery(), true, false);
            var diagnostic = new SupportDiagnostic { Application = "0.13.3", CheckedUtc = DateTimeOffset.UtcNow.ToString("o"), Combat = reader, Fame = reader };
            string json = Model.Json().Serialize(diagnostic);
            // A plain substring search of the JSON, so these words anywhere in it fail the check.
            Check(!json.Contains("PRIVATE") && !json.Contains("SECRET") && !json.Contains("actor") && !json.Contains("cookie"), "Diagnostic exportable exclut noms, messages, compte et jetons");
            // The expected counts follow the snapshot: two names in active_party, one in
            // visible_players and 42 accepted.
            Check(reader.GroupMembers == 2 && reader.GroupIdentified == 1 && reader.Accepted == 42, "Diagnostic conserve les compteurs utiles du groupe incomplet");
            Check(SupportDiagnostics.Summary(diagnostic).Contains("1/2"), "Résumé de diagnostic rend le groupe incomplet lisible");
            Console.WriteLine(n + " contrôles de préparation aux essais réussis.");
        }
    }
}
