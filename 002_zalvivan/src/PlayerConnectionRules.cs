/*
 * Defines the session and call-list reply shapes, plus static checks that throw a generic
 * Exception with a French message when a reply falls outside its limits. Calls first checks the
 * page envelope, then freshness through Clock, then each call, its optional message and each
 * embed. Jump and Image return a bool instead of throwing, so they can also serve as URL filters.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZalviVan {
    public class PlayerSession {
        public string actor, name, csrf;
        public bool @operator;
        public long checked_at;
    }

    public class CallField {
        public string name, value, display_value;
        public bool inline;
    }

    public class CallEmbed {
        public string title, description, footer;
        public int colour;
        public CallField[] fields = new CallField[0];
    }

    public class CallMessage {
        public string author, raw_content, content;
        public CallEmbed[] embeds = new CallEmbed[0];
    }

    public class PlayerCall {
        public string id, guild_id, guild, channel, title, start, status, reason, text, image, url;
        public CallMessage message;
    }

    public class PlayerCalls {
        public string actor, view;
        public long checked_at;
        public bool @partial;
        public int? next_offset;
        public PlayerCall[] calls = new PlayerCall[0];
    }

    public class CompanionRequestError : Exception {
        public int Status, Pause;
        /// <summary>
        /// Status defaults to 0 and Pause to 60 when they are not given.
        /// </summary>
        public CompanionRequestError(string message, int status = 0, int pause = 60) : base(message) { Status = status; Pause = pause; }
    }

    public static class PlayerConnectionRules {
        /// <summary>
        /// Accepts only an absolute https link to discord.com on the default port, with no user
        /// info, query or fragment. The path must hold three numeric ids without leading zeros,
        /// each up to 30 digits: /channels/1/2/3 passes, while /channels/01/2/3 fails.
        /// </summary>
        public static bool Jump(string value) {
            Uri u;
            return Uri.TryCreate(value, UriKind.Absolute, out u)
                && u.Scheme == "https" && u.Host == "discord.com" && u.IsDefaultPort && u.UserInfo == "" && u.Query == "" && u.Fragment == ""
                && Regex.IsMatch(u.AbsolutePath, @"\A/channels/[1-9][0-9]{0,29}/[1-9][0-9]{0,29}/[1-9][0-9]{0,29}\z");
        }
        /// <summary>
        /// Unlike Jump, the query is not checked, so a query string is allowed after an attachment
        /// path ending in png, jpg, jpeg or webp, matched in any letter case. A null value fails at
        /// the first test.
        /// </summary>
        public static bool Image(string value) {
            Uri u;
            return value != null && value.Length <= 2048 && Uri.TryCreate(value, UriKind.Absolute, out u)
                && u.Scheme == "https" && u.IsDefaultPort && u.UserInfo == ""
                && new[] { "cdn.discordapp.com", "media.discordapp.net" }.Contains(u.Host)
                && u.AbsolutePath.StartsWith("/attachments/")
                && Regex.IsMatch(u.AbsolutePath, @"\.(png|jpg|jpeg|webp)\z", RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// Null counts as valid; only the upper length bound is enforced.
        /// </summary>
        static bool Text(string value, int max) { return value == null || value.Length <= max; }
        static void Clock(long at) {
            // The accepted window runs from 60 seconds old to 15 seconds ahead of local UTC time:
            // with now at 1000, stamps from 940 through 1015 pass.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (at < now - 60 || at > now + 15) throw new Exception("La réponse du serveur a expiré. Actualise les calls.");
        }
        public static void Session(PlayerSession value) {
            // Actor validity is left to GuildPermissionRules.Id. The name must be non-blank and at
            // most 100 characters.
            if (value == null || !GuildPermissionRules.Id(value.actor) || string.IsNullOrWhiteSpace(value.name) || value.name.Length > 100)
                throw new Exception("Compte Discord non vérifiable.");
            Clock(value.checked_at);
        }
        /// <summary>
        /// Status is compared to exact, case-sensitive French strings, so any other status counts
        /// as neither active nor history.
        /// </summary>
        public static bool Active(PlayerCall row) { return row != null && row.status == "Ouvert"; }
        public static bool History(PlayerCall row) { return row != null && (row.status == "Terminée" || row.status == "Annulée"); }
        // Réponse de /api/manager/my-calls : même compte, récente, trente calls par page, liens Discord seulement, limites des messages Discord.
        public static void Calls(PlayerCalls reply, string actor, string view) {
            // The view is checked only when the caller passes one. A next_offset is allowed only
            // on a full page of 30, and it must be between the page size and 9999: 30 calls with
            // offset 30 pass, while 29 calls with any offset fail.
            if (reply == null || reply.actor != actor || reply.calls == null || reply.calls.Length > 30 || (view != null && reply.view != view)
                || (reply.next_offset.HasValue && (reply.calls.Length < 30 || reply.next_offset < reply.calls.Length || reply.next_offset > 9999)))
                throw new Exception("Réponse des calls non vérifiable.");
            // Freshness is checked only after the envelope passes.
            Clock(reply.checked_at);
            foreach (PlayerCall c in reply.calls) {
                // The url is required, because Jump fails on null, while the image is checked only
                // when present.
                if (c == null || !GuildPermissionRules.Id(c.guild_id) || string.IsNullOrEmpty(c.id) || c.id.Length > 64 || !Jump(c.url) || (c.image != null && !Image(c.image))
                    || !Text(c.title, 256) || !Text(c.guild, 200) || !Text(c.channel, 200) || !Text(c.start, 64) || !Text(c.status, 40) || !Text(c.reason, 1024) || !Text(c.text, 4000))
                    throw new Exception("Call non vérifiable.");
                CallMessage m = c.message;
                // A call without a message is accepted as it is.
                if (m == null) continue;
                if (m.embeds == null || m.embeds.Length > 10 || !Text(m.author, 200) || !Text(m.raw_content, 2000) || !Text(m.content, 2000)) throw new Exception("Message de call non vérifiable.");
                // Each embed must be non-null with at most 25 fields, and every field must be
                // non-null with its texts within bounds.
                foreach (CallEmbed e in m.embeds)
                    if (e == null || e.fields == null || e.fields.Length > 25 || !Text(e.title, 256) || !Text(e.description, 4096) || !Text(e.footer, 2048)
                        || e.fields.Any(f => f == null || !Text(f.name, 256) || !Text(f.value, 1024) || !Text(f.display_value, 1024)))
                        throw new Exception("Message de call non vérifiable.");
            }
        }
    }
}
