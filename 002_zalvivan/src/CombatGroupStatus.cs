/*
 * Reports how complete the automatically detected combat group is, based on a live snapshot.
 * Missing lists party members whose identity has not arrived, Partial tells whether measurements
 * may leave people out, and Describe builds the status sentence shown to the user.
 */
using System;
using System.Linq;

namespace ZalviVan
{
    public static class CombatGroupStatus
    {
        public static string[] Missing(LiveCombatSnapshot s)
        {
            // Nothing counts as missing until auto party is on and a party list has arrived.
            if(s==null || !s.auto_party || !s.party_known) return new string[0];
            // The local player is missing until self_known is set, and every other member is
            // missing until they appear among visible players; names are compared without regard
            // to case.
            return s.active_party.Where(n=>n.Equals(s.player,StringComparison.OrdinalIgnoreCase)?!s.self_known:!s.visible_players.Contains(n,StringComparer.OrdinalIgnoreCase)).ToArray();
        }
        public static bool Partial(LiveCombatSnapshot s)
        {
            // An unknown party also counts as partial, even though Missing returns nothing for it.
            return s!=null && s.auto_party && (!s.party_known || Missing(s).Length>0);
        }
        public static string Describe(LiveCombatSnapshot s)
        {
            if(s==null) return "Groupe en attente.";
            if(!s.auto_party) return "Groupe automatique désactivé.";
            if(!s.party_known) return "Groupe pas encore reçu : le total peut ne concerner que toi. Si tu es en groupe, change de zone avec tes coéquipiers pour recevoir leurs identités.";
            if(s.active_party.Length==0) return "Aucun groupe dans la dernière liste reçue.";
            var missing=Missing(s);
            var joined=s.active_party.Length-missing.Length;
            // With five members and three missing, this shows "3/5"… no: it shows "2/5", then the
            // first two missing names, each cut to 24 characters, followed by an ellipsis for the
            // third.
            return missing.Length>0
                ? "Groupe incomplet : "+joined+"/"+s.active_party.Length+" identités reçues. En attente : "+string.Join(", ", missing.Take(2).Select(n=>n.Length>24?n.Substring(0,24)+"…":n))+(missing.Length>2?"…":"")+". Les dégâts de ces membres ne sont pas encore mesurés. Changez de zone ensemble si l’attente persiste."
                : "Groupe identifié : "+joined+"/"+s.active_party.Length+". Seuls les combats reçus à portée sont mesurés.";
        }
    }
}
