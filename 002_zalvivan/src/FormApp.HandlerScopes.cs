/*
 * Event-handler objects for the main form, each holding the state one handler needs: saving an
 * edited or new economic journal row, showing the floating meter window, navigation buttons and
 * the other-tools menu, the recording-options dialog, and guarded clipboard imports for the guild
 * register. The form's own methods reconcile a fame session's PvP kills against the public
 * killboard and fetch register permissions from the guild portal. Both async methods re-check the
 * form's disposal after each await before they touch the form's state or controls.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Drawing.Drawing2D;
using System.Data;
using System.IO.Compression;
using System.Globalization;
using System.Linq;

namespace ZalviVan
{
  public partial class FormApp : Form
  {
    private sealed partial class EconomicRowSave
    {
      /// <summary>
      /// Each field is parsed and written into the row, the row is validated, and only then is it
      /// stored. Any exception keeps the dialog open and shows its message as a warning.
      /// </summary>
      public void OnSaveClick(object o, EventArgs e)
      {
        try
        {
          int q;
          // NumberStyles.None accepts only digits, so "12" passes while "-3", " 12" or "1.5" are
          // rejected.
          if (!int.TryParse(quantity.Text, NumberStyles.None, CultureInfo.InvariantCulture, out q)) throw new Exception("Quantité entière requise.");
          edit.row.Player = player.Text.Trim();
          edit.row.Server = server.Text.Trim();
          edit.row.Kind = EconomicJournal.Kinds[kind.SelectedIndex];
          edit.row.At = date.Value.ToUniversalTime().ToString("o");
          edit.row.Item = item.Text.Trim().ToUpperInvariant();
          edit.row.Quantity = q;
          // A comma becomes a dot before parsing, so "2,5" is read as "2.5". Only Gross falls back
          // to zero when ParseAmount returns null; the other amounts stay nullable.
          edit.row.UnitPrice = EconomicJournal.ParseAmount(unit.Text.Replace(',', '.'));
          edit.row.Gross = EconomicJournal.ParseAmount(gross.Text.Replace(',', '.')) ?? 0m;
          edit.row.Taxes = EconomicJournal.ParseAmount(taxes.Text.Replace(',', '.'));
          edit.row.AcquisitionCost = EconomicJournal.ParseAmount(acquisition.Text.Replace(',', '.'));
          edit.row.Note = note.Text;
          edit.row.Confirmed = confirmed.Checked;
          EconomicJournal.Validate(edit.row);
          // With no previous row the entry is imported as new; otherwise Edit receives the old
          // row's revision.
          if (edit.old == null) edit.owner.EconomicStore().Import(new[] { edit.row }, false); else edit.owner.EconomicStore().Edit(edit.row, edit.old.Revision);
          window.dialog.DialogResult = DialogResult.OK;
          window.dialog.Close();
        }
        catch (Exception ex) { MessageBox.Show(window.dialog, ex.Message, "Opération non enregistrée", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
      }
    }

    /// <summary>
    /// One check per minute at most: the attempt time is stamped before the fetch, so a failed
    /// fetch still starts the wait. The busy flag blocks overlapping runs and is cleared in
    /// finally.
    /// </summary>
    private async void StartPvpReconciliation(ValleTia.FameSession target)
    {
      if (target != null && !famePvpBusy)
      { if (DateTime.UtcNow - famePvpAttempt < TimeSpan.FromMinutes(1)) { famePvpStatus.Text = "Patiente une minute entre deux vérifications du killboard."; return; } famePvpAttempt = DateTime.UtcNow;
      famePvpBusy = true; famePvpInfo[target.Id] = "Vérification du killboard public…"; RenderFame();
      try
      {
        // The live current session is checked up to now; a finished one up to Updated, or up to
        // Started when Updated is null.
        var end = target == fameCurrent && FameRunning ? DateTimeOffset.UtcNow : DateTimeOffset.Parse(target.Updated ?? target.Started);
        var result = await System.Threading.Tasks.Task.Run(() => FamePvp.Fetch(target.Player, target.Server, DateTimeOffset.Parse(target.Started), end));
        // The form may have closed during the fetch, so nothing is saved or rendered then.
        if (IsDisposed || Disposing) return;
        // Stored kills come first, so for a duplicate EventId, Last keeps the freshly fetched
        // copy. The merged list is then sorted by time.
        var pvp = target.Pvp.Concat(result.Kills).GroupBy(k => k.EventId).Select(g => g.Last()).OrderBy(k => k.At).ToList();
        // The limited flag never resets once set. For example, 150 stored and 80 new distinct
        // kills give 230, which sets it; the 200 oldest are kept.
        target.PvpLimited = target.PvpLimited || result.Limited || pvp.Count > 200;
        target.Pvp = pvp.Take(200).ToList(); target.PvpChecked = result.Checked; famePvpInfo.Remove(target.Id); fameDirty = true; SaveFame(); RenderFame();
      }
      catch (Exception ex) { if (!IsDisposed && !Disposing) { famePvpInfo[target.Id] = "PvP non actualisé : " + ex.Message + " Les données précédentes sont conservées."; RenderFame(); } }
      finally { famePvpBusy = false; }
      }
    }

    private sealed class MeterWindowScope
    {
      public Form window;

      public CheckBox pinned;

      public FormApp owner;

      public void OnPinnedChanged(object o, EventArgs e)
      {
        window.TopMost = pinned.Checked;
      }

      public void OnWindowClosed(object o, FormClosedEventArgs e)
      {
        // The owner's references are cleared only if this window is still the current meter
        // window, so closing an older one leaves a newer window registered.
        if (ReferenceEquals(owner.meterWindow, window)) { owner.meterWindow = null; owner.floatingMeters = null; }
      }
    }

    private sealed class NavigateScope
    {
      public int target;

      public FormApp owner;

      public void OnClick(object o, EventArgs e)
      {
        // The click goes through owner.Run, with Go doing the navigation to the captured index.
        owner.Run(Go);
      }

      public void Go()
      {
        owner.Navigate(target);
      }
    }

    private sealed class OtherToolsMenuScope
    {
      public ContextMenuStrip menu;

      public FormApp owner;

      public void OnClick(object o, EventArgs e)
      {
        menu.Show(owner.otherTools, new Point(0, owner.otherTools.Height));
      }

      public void OnFormClosed(object o, FormClosedEventArgs e)
      {
        // On form close the menu and the navigation entries at indices 3, 4, 6 and 7 are disposed
        // explicitly.
        menu.Dispose();
        int[] ids = new[] { 3, 4, 6, 7 };
        foreach (int id in ids) owner.navigation[id].Dispose();
      }
    }

    private sealed class OtherToolsItemScope
    {
      public OtherToolsMenuScope menu;

      public int index;

      public void OnClick(object o, EventArgs e)
      {
        menu.owner.Run(Go);
      }

      public void Go()
      {
        menu.owner.Navigate(index);
      }
    }

    private sealed class OtherToolsTargetScope
    {
      public OtherToolsMenuScope menu;

      public int target;

      public void OnClick(object o, EventArgs e)
      {
        menu.owner.Run(Go);
      }

      public void Go()
      {
        menu.owner.Navigate(target);
      }
    }

    private sealed class RecordingDialogScope
    {
      public string chestId;

      public FormApp owner;
    }

    private sealed class RecordingDialogPreview
    {
      public RecordingDialogScope scope;

      public Form dialog;

      public void OnShown(object o, EventArgs e)
      {
        // Pending messages are processed first so the dialog is painted before DrawToBitmap
        // captures it. Setting Cancel then closes the modal dialog.
        Application.DoEvents();
        using (Bitmap image = new Bitmap(dialog.Width, dialog.Height)) { dialog.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size)); image.Save(scope.owner.gameDialogRenderPath); }
        dialog.DialogResult = DialogResult.Cancel;
      }
    }

    private sealed class RecordingDialogStart
    {
      public RecordingDialogPreview preview;

      public RecordingDialogScope scope;

      public ManagerTextBox player;

      public ManagerComboBox server;

      public ManagerTextBox party;

      public CheckBox native;

      public RecordingOptions chosen;

      public bool wantNative;

      public void OnStartClick(object o, EventArgs e)
      {
        try
        {
          // When automatic party is checked on the owner, the party box is ignored and an empty
          // party is stored.
          chosen = new RecordingOptions
          {
            Player = player.Text.Trim(),
            Server = server.SelectedItem as string,
            Party = scope.owner.combatAutoParty.Checked ? "" : party.Text.Trim()
          };
          scope.owner.ValidateRecordingChoice(chosen);
          // Native recording needs the chest selected now to be the same one whose id was captured
          // when the dialog opened.
          if (native.Checked && (scope.owner.SelectedChest() == null || scope.owner.SelectedChest().Id != scope.chestId)) throw new Exception("Le coffre sélectionné a changé. Rouvre les options des relevés.");
          wantNative = native.Checked;
          preview.dialog.DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
          // chosen is reset so the caller never sees options that failed validation.
          chosen = null;
          MessageBox.Show(preview.dialog, ex.Message, "Démarrage des relevés");
        }
      }
    }

    private sealed class GuildClipboardImport
    {
      public uint sequence;

      public GuildAccountView view;

      public string target;

      public FormApp owner;

      public void Run()
      {
        // The import runs only while the form is alive, this view is still the active clipboard
        // view, its watch target is unchanged and the clipboard sequence number still matches. Any
        // later copy changes that number and cancels the read.
        if (!owner.IsDisposed && ReferenceEquals(owner.guildClipboardActive, view) && view.WatchTarget == target && GetClipboardSequenceNumber() == sequence)
          owner.WithRegisterRights(view.Scope, ReadClipboard, true, false);
      }

      public void ReadClipboard()
      {
        // The sequence is checked again because the rights callback may run after a delay.
        if (GetClipboardSequenceNumber() == sequence) view.ReadClipboard(false);
      }
    }

    /// <summary>
    /// The timer starts only after the refresh, and only if the form still exists.
    /// </summary>
    private async void RegisterTabVisibilityChanged(object o, EventArgs e) { await RefreshRegisterPermissions(false); if (!IsDisposed && !Disposing) registerPermissionTimer.Start(); }
    private async void RegisterTabSelected(object o, EventArgs e) { await RefreshRegisterPermissions(false); }

    private static async System.Threading.Tasks.Task<GuildPermissionSnapshot> GuildRightsRequest(string cookie, string guildId)
    {
      ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
      string url = "https://guild-portal.example/api/manager/register-access" + (guildId == null ? "" : "/" + guildId);
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
      // Redirects are disabled, so a 3xx reply comes back as a response and fails the status check
      // instead of being followed.
      request.AllowAutoRedirect = false; request.Method = "GET"; request.Timeout = 12000; request.ReadWriteTimeout = 12000; request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
      request.CookieContainer = new CookieContainer();
      request.CookieContainer.Add(new Uri("https://guild-portal.example/"), new Cookie("craft_session", cookie, "/", "guild-portal.example") { Secure = true, HttpOnly = true });
      // The token source aborts the request after 12 s, because the Timeout property does not
      // govern the async GetResponseAsync and ReadAsync calls.
      using (var timeout = new System.Threading.CancellationTokenSource(12000))
      using (timeout.Token.Register(request.Abort))
      {
        try
        {
          using (var response = (HttpWebResponse)await request.GetResponseAsync())
          {
            // ContentLength is -1 when unknown, which passes here; the running total in the loop
            // enforces the 1,000,000-byte cap either way.
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 1000000) throw new Exception("Droits Discord indisponibles.");
            using (var responseStream = response.GetResponseStream()) using (var buffer = new MemoryStream())
            {
              var chunk = new byte[4096]; int n;
              while ((n = await responseStream.ReadAsync(chunk, 0, chunk.Length)) > 0)
              {
                if (buffer.Length + n > 1000000) throw new Exception("Réponse Discord trop volumineuse.");
                buffer.Write(chunk, 0, n);
              }
              return Model.Json().Deserialize<GuildPermissionSnapshot>(Encoding.UTF8.GetString(buffer.ToArray()));
            }
          }
        }
        catch (WebException) { throw new Exception("Impossible de confirmer tes droits Discord. Reconnecte-toi ou réessaie dans un instant."); }
      }
    }

    async System.Threading.Tasks.Task<GuildPermissionSnapshot> FetchRegisterPermissions(string guildId = null)
    {
      // A null guildId asks for every guild; a given id must pass the format check first.
      if (guildId != null && !GuildPermissionRules.Id(guildId)) throw new Exception("Guilde Discord non associée.");
      string cookie = await centralBrowser.RegisterSessionCookie();
      if (cookie == null) throw new Exception("Connecte-toi à ton compte Discord dans Sites et projets, puis reviens au registre.");
      // The request runs on the thread pool; validation happens back on the caller's context
      // before any cache is touched.
      GuildPermissionSnapshot snap = await System.Threading.Tasks.Task.Run(async () => await GuildRightsRequest(cookie, guildId));
      GuildPermissionRules.Validate(snap, guildId);
      if (IsDisposed) throw new Exception("Application fermée.");
      // A new actor or a full refresh empties both caches. A single-guild refresh drops only that
      // guild, so it disappears if the snapshot no longer lists it.
      if (registerActor != snap.actor || guildId == null) { registerGuilds.Clear(); registerChecked.Clear(); }
      registerActor = snap.actor;
      if (guildId != null) { registerGuilds.Remove(guildId); registerChecked.Remove(guildId); }
      // Every returned guild gets a fresh check time in UTC.
      foreach (GuildPermissionRow guild in snap.guilds) { registerGuilds[guild.id] = guild; registerChecked[guild.id] = DateTime.UtcNow; }
      registerPermissionMessage = registerGuilds.Count == 0 ? "Accès réservé aux rôles Discord Chef de guilde et Officier." : "Droits Discord vérifiés. Associe chaque registre à la bonne guilde.";
      RefreshRegisterPermissionUi();
      return snap;
    }
  }
}
