/*
 * Runs several companion-server workflows from the main form. These are administrator block,
 * unblock and logout actions, deferred clipboard collection, review of a chest page before it is
 * merged, and the player's Discord call feed. The call feed reads a session cookie, fetches the
 * session and one page of calls, then drops the response if the generation, view or tab changed
 * during the awaits. The fields nativeCallsBusy and nativeCallsAfter stop refreshes from
 * overlapping and space them out. Each call is shown as a card whose open or closed state is kept
 * in callExpansion per view and row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
namespace ZalviVan {
public partial class FormApp : Form {
 /// <summary>
 /// When logout is true the action is "logout". Otherwise it flips the account's current state
 /// between "block" and "unblock". The account's revision goes with the request, and a non-empty
 /// reason of at most 300 characters is required after trimming.
 /// </summary>
 async Task SetNativeAdminRestricted(bool logout) {
  bool sent = false;
  try {
   RequireNativeAdmin();
   // The grid row index is used directly as an index into nativeAdminAccounts.rows, so it must be
   // below the array length.
   if (nativeAdminAccounts == null || adminAccountsGrid.CurrentRow == null || adminAccountsGrid.CurrentRow.Index >= nativeAdminAccounts.rows.Length) throw new Exception("Actualise puis sélectionne un compte.");
   AdminAccount account = nativeAdminAccounts.rows[adminAccountsGrid.CurrentRow.Index];
   string action = logout ? "logout" : (account.blocked ? "unblock" : "block");
   using (Editor box = new Editor((logout ? "Déconnecter" : (account.blocked ? "Rétablir" : "Suspendre")) + " le compte " + account.name, new[]{"Motif de la modification (obligatoire)"}, new[]{""}, null, false)) {
    if (box.ShowDialog(this) != DialogResult.OK) return;
    string reason = box.Values()[0].Trim();
    if (reason.Length < 1 || reason.Length > 300) throw new Exception("Indique un motif de 1 à 300 caractères.");
    if (MessageBox.Show(this, (logout ? "Déconnecter" : (account.blocked ? "Rétablir" : "Suspendre")) + " l’accès de « " + account.name + " » ?\n" + reason, "Confirmer l’action administrateur", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
    // This is set just before the write. Any later failure, including one in RefreshNativeAdmin,
    // then adds the warning that the action may already have been recorded.
    sent = true;
    await NativeWrite("/api/manager/native-admin/action", new { id = account.id, action = action, reason = reason, revision = account.revision });
    await RefreshNativeAdmin();
   }
  } catch (Exception ex) {
   nativeAdminState.Text = ex.Message + (sent ? " Actualise avant de réessayer ; l’action a pu être enregistrée." : "");
  }
 }
 /// <summary>
 /// Posts the work to the UI thread. It goes ahead only if the form is alive, native mode is on,
 /// the target has not changed and the clipboard sequence number still matches the one captured.
 /// </summary>
 void QueueClipboardCollection(uint sequence, string target) {
  BeginInvoke(new Action(delegate {
   if (IsDisposed || !nativeEnabled || nativeTarget != target || GetClipboardSequenceNumber() != sequence) return;
   // The sequence is checked again inside the rights scope, because the clipboard may change
   // between the first check and obtaining rights.
   WithRegisterRights(ChestRegisterScope, delegate { if (GetClipboardSequenceNumber() == sequence) TryReadNativeClipboard(false); }, true, false);
  }));
 }
 /// <summary>
 /// Shows a modal dialog for one page of chest entries. "Enregistrer" merges the page into the
 /// chest and saves. "Ignorer" discards the pending page, and "Fermer" closes the dialog but keeps
 /// nativePage.
 /// </summary>
 void ReviewChestPage(GuildChest c, List<ChestEntry> page) {
  using (Form dialog = new Form()) {
   StyleDialog(dialog, "Enregistrer la page du coffre", 560, 260);
   Label text = Theme.Label(page.Count + " mouvements lus sur cette page. Enregistre-la ou ignore-la.", 10, Theme.Muted);
   text.SetBounds(24, 30, 496, 120);
   Button save = Theme.Button("Enregistrer", () => WithRegisterRights(ChestRegisterScope, delegate {
    RequireRegisterOperation(c.DiscordGuildId);
    // The page belongs to chest c, so saving is refused if the user has selected another chest
    // since the page was read.
    if (SelectedChest() == null || SelectedChest().Id != c.Id) throw new Exception("Le coffre sélectionné a changé. Vérifie l’affectation de la page.");
    // The JSON round trip makes a deep copy, so MergePage changes the copy and the original chest
    // stays intact if anything fails.
    GuildChest updated = Model.Json().Deserialize<GuildChest>(Model.Json().Serialize(c));
    int added = ChestLedger.MergePage(updated, page, DateTime.UtcNow.ToString("o"));
    int index = D.GuildChests.IndexOf(c); if (index < 0) throw new Exception("Ce coffre n’est plus disponible.");
    // If Save throws, the list entry goes back to the original chest before the exception is
    // rethrown, so memory does not drift from what was saved.
    try { D.GuildChests[index] = updated; Save(); }
    catch { D.GuildChests[index] = c; throw; }
    nativePage = null; nativePageTarget = null;
    CaptureStatus.Write("native_saved", added + " mouvements natifs ajoutés.");
    visualReaderState = added + " nouveaux mouvements natifs ajoutés. Pages déjà comptées ignorées.";
    RefreshChests(updated.Id); status.Text = visualReaderState;
    dialog.Close();
   }, false, false));
   save.SetBounds(184, 170, 120, 34);
   Button ignore = Theme.Button("Ignorer", () => {
    nativePage = null; nativePageTarget = null;
    visualReaderState = "Page ignorée. Aucun mouvement ajouté.";
    RefreshChestDetails();
    dialog.Close();
   });
   ignore.SetBounds(312, 170, 90, 34);
   Button close = Theme.Button("Fermer", () => dialog.Close());
   close.SetBounds(410, 170, 78, 34);
   dialog.Controls.Add(text); dialog.Controls.Add(save); dialog.Controls.Add(ignore); dialog.Controls.Add(close);
   dialog.Shown += (o, e) => {
    // When a render path is set, the dialog pumps pending paint messages, captures itself to an
    // image file and closes at once without user input.
    if (nativeRenderPath != null) {
     Application.DoEvents();
     using (Bitmap image = new Bitmap(dialog.Width, dialog.Height)) {
      dialog.DrawToBitmap(image, new Rectangle(0, 0, image.Width, image.Height));
      image.Save(nativeRenderPath);
     }
     dialog.Close();
    }
   };
   dialog.ShowDialog(this);
  }
 }
 async void ConnectPlayerClick(object o, EventArgs e) {
  if (playerSession == null) await OpenPlayerConnection();
  else await RefreshPlayerConnection(false);
 }
 async void RefreshCallsClick(object o, EventArgs e) {
  await RefreshNativeCalls(false, true);
 }
 async void MoreCallsClick(object o, EventArgs e) {
  await RefreshNativeCalls(true, true);
 }
 async void CallsTimerTick(object o, EventArgs e) {
  // Timer refreshes happen only on workspace 7, with one of the first two outing tabs selected and
  // a session present.
  if (workspace.Index == 7 && outingTabs.SelectedIndex < 2 && playerSession != null) await RefreshNativeCalls(false, false);
 }
 async Task RefreshNativeCalls(bool append, bool manual) {
  // Returns at once if a refresh is already running, the form is disposed, player connection is
  // off or the cooldown has not yet passed.
  if (nativeCallsBusy || IsDisposed || !playerConnectionEnabled || DateTime.UtcNow < nativeCallsAfter) return;
  if (playerSession == null) { SetPlayerStatus("Connecte ton compte Discord pour retrouver tes calls."); return; }
  nativeCallsBusy = true;
  nativeCallsRefresh.Enabled = nativeCallsMore.Enabled = false;
  int generation = nativeGeneration;
  // Appending continues from the server's next offset, or from 0 when none is known. A normal
  // refresh always starts at 0.
  int offset = append ? (nativeNext ?? 0) : 0;
  string actor = playerSession.actor;
  string view = CurrentCallsView;
  try {
   try {
    string cookie = await centralBrowser.RegisterSessionCookie();
    if (cookie == null) throw new CompanionRequestError("Ta connexion Discord a expiré. Clique Connecter Discord.", 401, 60);
    PlayerSession session = await CompanionHttp.Get<PlayerSession>("/api/manager/session", cookie);
    PlayerConnectionRules.Session(session);
    // If the cookie now belongs to a different actor, the old feed is cleared and the request
    // falls back to that actor's first page.
    if (session.actor != actor) {
     ClearNativeCalls();
     playerSession = session;
     actor = session.actor;
     generation = nativeGeneration;
     append = false;
     offset = 0;
    }
    PlayerCalls calls = await CompanionHttp.Get<PlayerCalls>("/api/manager/my-calls?offset=" + offset + "&view=" + view, cookie);
    PlayerConnectionRules.Calls(calls, actor, view);
    // A stale response is dropped quietly: the generation moved, the view changed or the user left
    // the call tabs. The finally block still runs.
    if (IsDisposed || generation != nativeGeneration || view != CurrentCallsView || outingTabs.SelectedIndex >= 2) return;
    // The cookie is read again. A different value means the Discord account changed while the
    // request was in flight, so the results are discarded.
    if (cookie != await centralBrowser.RegisterSessionCookie()) {
     playerSession = null;
     ClearNativeCalls();
     SetPlayerStatus("Le compte Discord a changé. Vérifie ta connexion.");
     return;
    }
    playerSession = session;
    hubLastSync = DateTime.UtcNow;
    hubBotState = calls.@partial ? "Réponse partielle" : "Connecté";
    UpdateConnectionBadge();
    SetPlayerStatus("Connecté avec Discord : " + session.name);
    ApplyNativeCallFeed(calls, actor, view, append);
    string summary = nativeCallRows.Count != 0
     ? nativeCallRows.Count + (view == "active" ? " call(s) actif(s) · mis à jour à " : " call(s) dans l’historique · mis à jour à ") + DateTime.Now.ToString("HH:mm:ss")
     : (view == "active" ? "Aucun call actif sur cette page." : "Aucun call terminé ou annulé sur cette page.");
    nativeCallsState.Text = summary + (calls.@partial ? " · Certains serveurs n’ont pas encore répondu." : "") + "\nDéplie les calls qui t’intéressent. Les cartes ouvertes le restent pendant les actualisations.";
    // Sets the cooldown: a manual refresh at 12:00:00 allows the next one at 12:00:03, and a timer
    // refresh allows it at 12:00:25.
    nativeCallsAfter = DateTime.UtcNow.AddSeconds(manual ? 3 : 25);
   } catch (CompanionRequestError ex) {
    if (!IsDisposed) {
     ClearNativeCalls();
     // The server-supplied pause sets the cooldown. A 401 or 403 also drops the session, so the
     // next click reconnects.
     nativeCallsAfter = DateTime.UtcNow.AddSeconds(ex.Pause);
     nativeErrorUntil = nativeCallsAfter;
     if (ex.Status == 401 || ex.Status == 403) {
      playerSession = null;
      SetPlayerStatus(ex.Message);
     }
     nativeCallsState.Text = ex.Message + " Clique Actualiser après la pause.";
    }
   } catch (Exception) {
    if (!IsDisposed) {
     ClearNativeCalls();
     // Any other failure gets a fixed 60-second cooldown.
     nativeCallsAfter = DateTime.UtcNow.AddSeconds(60);
     nativeErrorUntil = nativeCallsAfter;
     nativeCallsState.Text = "Les calls n’ont pas pu être vérifiés. Réessaie dans une minute. Tes relevés locaux restent disponibles.";
    }
   }
  } finally {
   nativeCallsBusy = false;
   if (!IsDisposed) nativeCallsRefresh.Enabled = nativeCallsMore.Enabled = true;
   // A view change requested while busy triggers one follow-up first-page refresh. It is started
   // without being awaited.
   if (nativeViewPending && !IsDisposed) {
    nativeViewPending = false;
    if (workspace.Index == 7 && outingTabs.SelectedIndex < 2) {
     Task pending = RefreshNativeCalls(false, true);
    }
   }
  }
 }
 static Predicate<PlayerCall> SameCall(PlayerCall row) {
  // Rows match by URL, or by the pair of guild and call id, since && binds tighter than ||.
  return x => x.url == row.url || x.guild_id == row.guild_id && x.id == row.id;
 }
 /// <summary>
 /// Draws a border plus a 3-pixel left strip, both gold while the card is expanded and muted
 /// otherwise.
 /// </summary>
 static void PaintCallCard(NativeCallCard card) {
  card.Paint += (o, e) => {
   ControlPaint.DrawBorder(e.Graphics, card.ClientRectangle, card.Expanded ? Theme.Gold : Color.FromArgb(65, 60, 48), ButtonBorderStyle.Solid);
   using (SolidBrush edge = new SolidBrush(card.Expanded ? Theme.Gold : Color.FromArgb(100, 86, 55))) {
    e.Graphics.FillRectangle(edge, 0, 0, 3, card.Height);
   }
  };
 }
 /// <summary>
 /// Wires the toggle, header and jump controls, then stacks one label per non-empty line downward
 /// from y. It returns the y below the last label for the next card.
 /// </summary>
 int FillNativeCallCard(NativeCallCard card, PlayerCall row, ManagerButton toggle, Control header, Control jump, int y, int width, params string[] lines) {
  toggle.Name = "CallToggle";
  toggle.Click += (o, e) => {
   // Expansion is stored per view and row rather than on the control, which keeps open cards open
   // across refreshes. Collapsing also releases the card's preview.
   bool open = !callExpansion.IsOpen(CurrentCallsView, card.Row);
   callExpansion.Set(CurrentCallsView, card.Row, open);
   if (!open) card.ReleasePreview();
   LayoutNativeCallCards();
   // After layout, focus is returned to the card's toggle by looking it up under its assigned
   // name.
   Control focus = card.Controls.Find("CallToggle", false).FirstOrDefault();
   if (focus != null) focus.Focus();
  };
  header.Click += (o, e) => toggle.PerformClick();
  jump.Click += (o, e) => {
   // The URL is opened in the shell only when PlayerConnectionRules.Jump accepts it.
   if (PlayerConnectionRules.Jump(row.url)) Process.Start(new ProcessStartInfo(row.url) { UseShellExecute = true });
  };
  Action<string, float, Color, bool> add = (value, size, colour, bold) => {
   if (string.IsNullOrEmpty(value)) return;
   value = DiscordCallText.Display(value);
   Label label = Theme.Label(value, size, colour);
   label.Font = Theme.Font(size, bold ? FontStyle.Bold : FontStyle.Regular);
   label.AutoSize = false;
   // The height is measured with word wrap at the label width, plus 8 pixels of padding, and
   // capped at 12000. For example, text measuring 34 pixels gives a 42-pixel label, and y moves
   // down 42.
   int height = TextRenderer.MeasureText(value, label.Font, new Size(width, 100000), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + 8;
   label.SetBounds(14, y, width, Math.Min(height, 12000));
   label.UseMnemonic = false;
   card.Controls.Add(label);
   y += label.Height;
  };
  // The first line is the title, drawn at 10 points bold in gold. Later lines are 9 points regular
  // in Gainsboro.
  for (int i = 0; i < lines.Length; i++) add(lines[i], i == 0 ? 10f : 9f, i == 0 ? Theme.Gold : Color.Gainsboro, i == 0);
  return y;
 }
}
}
