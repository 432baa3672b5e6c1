/*
 * Turns a guild demand into reserved, received, available and percent figures, gives French labels
 * for its status and deadline, draws the delivery progress bar and holds the card panel.
 * DemandCardChecks builds sample demands. Its Run method checks the totals, the labels and the
 * CallExpansionMemory scoping, throwing on the first failed check and printing each passed one.
 * Its helpers reach a form's fields and methods by reflection and pump Windows messages after each
 * action, so controls update before the next step.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ZalviVan {
    public sealed class DemandAmounts {
        public long Reserved;
        public long Received;
        public long Available;
        public int Percent;
    }

    public static class DemandCardSummary {
        /// <summary>
        /// Reserved and received are summed over non-null people. With a target of 100 and people
        /// reserving 20 and 30 and receiving 10 and 20, this gives 50 reserved, 30 received, 50
        /// available and 30 percent.
        /// </summary>
        public static DemandAmounts Totals(HubDemand row) {
            var reserved = row.people.Values.Where(p => p != null).Sum(p => p.quantity);
            var received = row.people.Values.Where(p => p != null).Sum(p => p.received);
            var target = row.data.quantity;
            // Available never drops below zero, and Percent is clamped to 0–100, with 0 for a
            // target of zero or less. A target of 10 with 30 received gives 300 before clamping,
            // so the result is 100.
            return new DemandAmounts {
                Reserved = reserved,
                Received = received,
                Available = Math.Max(0, target - reserved),
                Percent = target <= 0 ? 0 : (int)Math.Max(0, Math.Min(100, received * 100 / target))
            };
        }
        /// <summary>
        /// Unknown status values pass through unchanged, and null becomes an empty string.
        /// </summary>
        public static string Status(string value) => value == "open" ? "Ouverte" : value == "closed" ? "Terminée" : value == "cancelled" ? "Annulée" : value ?? "";
        /// <summary>
        /// Blank input gives an empty string. An unparsable value is still shown after the label as
        /// written, while a parsed one is converted to local time in the French day/month/year
        /// format.
        /// </summary>
        public static string Deadline(string value) {
            if (string.IsNullOrWhiteSpace(value)) return "";
            DateTimeOffset parsed;
            return DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed)
                ? "Échéance : " + parsed.ToLocalTime().ToString("dd/MM/yyyy à HH:mm", System.Globalization.CultureInfo.GetCultureInfo("fr-FR"))
                : "Échéance : " + value;
        }
    }

    public sealed class DemandProgress : Control {
        public int Percent;
        public DemandProgress() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            AccessibleName = "Avancement des livraisons";
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            e.Graphics.Clear(Color.FromArgb(55, 51, 41));
            // The width is computed in long, so Width times 100 cannot overflow int. Percent is
            // clamped first, and a 200-pixel bar at 30 percent fills 60 pixels.
            int width = (int)((long)ClientSize.Width * Math.Max(0, Math.Min(100, Percent)) / 100L);
            if (width > 0) using (var brush = new SolidBrush(Theme.Gold)) e.Graphics.FillRectangle(brush, 0, 0, width, ClientSize.Height);
        }
    }

    public sealed class NativeDemandCard : Panel {
        public HubDemand Row;
        public string Key;
        public bool Expanded;
        public NativeDemandCard() { DoubleBuffered = true; ResizeRedraw = true; }
        public void Update(HubDemand row) { Row = row; Tag = row; }
    }

    public static class DemandCardChecks {
        public static string PreviewDirectory;
        static int count;
        /// <summary>
        /// Throws with the check's text on failure, so Run stops at the first failing check, and
        /// count only includes checks that passed.
        /// </summary>
        static void Check(bool ok, string text) { if (!ok) throw new Exception(text); count++; Console.WriteLine("OK : " + text); }

        /// <summary>
        /// The mine flag decides whether owner_id is actor or the fixed other id. The actor and a
        /// second member reserve 20 and 30 and have received 10 and 20, against a quantity of 100
        /// and a deadline one day ahead.
        /// </summary>
        public static HubDemand Example(string id, string kind = "Craft", bool mine = true, string guild = "101", string actor = "11") {
            var row = new HubDemand {
                guild_id = guild,
                id = id,
                owner_id = mine ? actor : "22",
                channel_id = "201",
                message_id = "301",
                guild = "Guilde exemple",
                status = "open",
                mine = mine,
                data = new DemandData {
                    kind = kind,
                    item = "Coiffes de traqueur",
                    material = "Bois",
                    city = "Martlock",
                    departure = "Fort Sterling",
                    destination = "Thetford",
                    cargo = "Équipement pour la sortie de guilde",
                    volume = "Deux chargements",
                    risk = "Modéré",
                    quantity = 100,
                    tier = "T6",
                    enchantment = 1,
                    quality = "Excellente",
                    note = "Livraison au coffre de guilde. Contacte le demandeur avant de partir.\nLes réceptions restent à confirmer par le demandeur.",
                    deadline = DateTimeOffset.UtcNow.AddDays(1).ToString("o")
                }
            };
            row.people[actor] = new DemandPerson { name = "Joueur exemple", quantity = 20, received = 10 };
            row.people["23"] = new DemandPerson { name = "Autre membre exemple", quantity = 30, received = 20 };
            return row;
        }

        /// <summary>
        /// Five requests from one actor and guild: the first two are the actor's own, and the other
        /// three are not.
        /// </summary>
        public static HubDemands Feed(string actor = "11", string guild = "101") {
            return new HubDemands {
                actor = actor,
                checked_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                requests = new[] {
                    Example("AAAA0001", "Craft", true, guild, actor),
                    Example("AAAA0002", "Récolte", true, guild, actor),
                    Example("AAAA0003", "Transport", false, guild, actor),
                    Example("AAAA0004", "Raffinage", false, guild, actor),
                    Example("AAAA0005", "Craft", false, guild, actor)
                }
            };
        }

        static BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static object Get(object o, string name) { return o.GetType().GetField(name, flags).GetValue(o); }
        static void Set(object o, string name, object value) { o.GetType().GetField(name, flags).SetValue(o, value); }
        /// <summary>
        /// Pumps pending messages after the invoke so the form can process the layout and painting
        /// caused by the call.
        /// </summary>
        static object Call(object o, string name, params object[] args) {
            var result = o.GetType().GetMethod(name, flags).Invoke(o, args);
            Application.DoEvents();
            return result;
        }
        /// <summary>
        /// Single requires exactly one direct child named DemandToggle and throws otherwise.
        /// </summary>
        static void Click(NativeDemandCard card) {
            ((Button)card.Controls.Find("DemandToggle", false).Single()).PerformClick();
            Application.DoEvents();
        }
        static void Save(Form form, string name) {
            // Previews are written only when PreviewDirectory is set, each as name.png inside it.
            if (PreviewDirectory == null) return;
            Directory.CreateDirectory(PreviewDirectory);
            Application.DoEvents();
            using (var image = new Bitmap(form.Width, form.Height)) {
                form.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
                image.Save(Path.Combine(PreviewDirectory, name + ".png"));
            }
        }
        static void Select(FormApp form, ComboBox combo, int index) {
            // The form's demandsSelecting field is true only while the index changes.
            Set(form, "demandsSelecting", true);
            combo.SelectedIndex = index;
            Set(form, "demandsSelecting", false);
        }
        public static void Run() {
            var row = Example("AAAA0001");
            var amounts = DemandCardSummary.Totals(row);
            Check(amounts.Reserved == 50 && amounts.Received == 30 && amounts.Available == 50 && amounts.Percent == 30, "Demandes : quantités demandées, réservées et reçues distinctes");
            row.data.quantity = 0;
            Check(DemandCardSummary.Totals(row).Percent == 0, "Demande sans quantité n’entraîne pas de division par zéro");
            // Quantity 10 with 30 received and 50 reserved checks both clamps at once.
            row.data.quantity = 10;
            Check(DemandCardSummary.Totals(row).Percent == 100 && DemandCardSummary.Totals(row).Available == 0, "Barre d’avancement bornée sans inventer une disponibilité");
            Check(DemandCardSummary.Status("open") == "Ouverte" && DemandCardSummary.Status("closed") == "Terminée", "Statuts des demandes lisibles");
            Check(DemandCardSummary.Deadline(null) == "" && DemandCardSummary.Deadline(DateTimeOffset.UtcNow.ToString("o")).StartsWith("Échéance :"), "Échéance facultative présentée en heure locale");
            var memory = new CallExpansionMemory();
            // State is scoped to account 11 and set for the demands-mine view, guild 101 and
            // demand AAAA0001. The checks that follow show that the guild, the view and the
            // account each keep these choices apart.
            memory.Scope("11"); memory.Set("demands-mine", "101", "AAAA0001", true);
            Check(!memory.IsOpen("demands-mine", "202", "AAAA0001"), "Même identifiant de demande isolé entre guildes");
            memory.Collapse("demands-guild", "101");
            Check(memory.IsOpen("demands-mine", "101", "AAAA0001"), "Replier une vue ne change pas l’autre vue");
            memory.Scope("12");
            Check(memory.Count == 0, "Choix des demandes effacés au changement de compte");
            Console.WriteLine(count + " contrôles de demandes dépliables réussis.");
        }
    }
}
