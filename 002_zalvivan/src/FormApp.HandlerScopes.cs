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
    private sealed partial class gg
    {
      public void dcr(object o, EventArgs e)
      {
        try
        {
          int q;
          if (!int.TryParse(quantity.Text, NumberStyles.None, CultureInfo.InvariantCulture, out q)) throw new Exception("Quantité entière requise.");
          dcp.row.Player = player.Text.Trim();
          dcp.row.Server = server.Text.Trim();
          dcp.row.Kind = EconomicJournal.Kinds[kind.SelectedIndex];
          dcp.row.At = date.Value.ToUniversalTime().ToString("o");
          dcp.row.Item = item.Text.Trim().ToUpperInvariant();
          dcp.row.Quantity = q;
          dcp.row.UnitPrice = EconomicJournal.ParseAmount(unit.Text.Replace(',', '.'));
          dcp.row.Gross = EconomicJournal.ParseAmount(gross.Text.Replace(',', '.')) ?? 0m;
          dcp.row.Taxes = EconomicJournal.ParseAmount(taxes.Text.Replace(',', '.'));
          dcp.row.AcquisitionCost = EconomicJournal.ParseAmount(acquisition.Text.Replace(',', '.'));
          dcp.row.Note = note.Text;
          dcp.row.Confirmed = confirmed.Checked;
          EconomicJournal.Validate(dcp.row);
          if (dcp.old == null) dcp.dcn.EconomicStore().Import(new[] { dcp.row }, false); else dcp.dcn.EconomicStore().Edit(dcp.row, dcp.old.Revision);
          dco.dialog.DialogResult = DialogResult.OK;
          dco.dialog.Close();
        }
        catch (Exception ex) { MessageBox.Show(dco.dialog, ex.Message, "Opération non enregistrée", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
      }
    }

    private async void StartPvpReconciliation(ValleTia.FameSession target)
    {
      if (target != null && !famePvpBusy)
      { if (DateTime.UtcNow - famePvpAttempt < TimeSpan.FromMinutes(1)) { famePvpStatus.Text = "Patiente une minute entre deux vérifications du killboard."; return; } famePvpAttempt = DateTime.UtcNow;
      famePvpBusy = true; famePvpInfo[target.Id] = "Vérification du killboard public…"; RenderFame();
      try
      {
        var end = target == fameCurrent && FameRunning ? DateTimeOffset.UtcNow : DateTimeOffset.Parse(target.Updated ?? target.Started);
        var result = await System.Threading.Tasks.Task.Run(() => FamePvp.Fetch(target.Player, target.Server, DateTimeOffset.Parse(target.Started), end));
        if (IsDisposed || Disposing) return;
        var pvp = target.Pvp.Concat(result.Kills).GroupBy(k => k.EventId).Select(g => g.Last()).OrderBy(k => k.At).ToList();
        target.PvpLimited = target.PvpLimited || result.Limited || pvp.Count > 200;
        target.Pvp = pvp.Take(200).ToList(); target.PvpChecked = result.Checked; famePvpInfo.Remove(target.Id); fameDirty = true; SaveFame(); RenderFame();
      }
      catch (Exception ex) { if (!IsDisposed && !Disposing) { famePvpInfo[target.Id] = "PvP non actualisé : " + ex.Message + " Les données précédentes sont conservées."; RenderFame(); } }
      finally { famePvpBusy = false; }
      }
    }

    private sealed class gm
    {
      public Form window;

      public CheckBox pinned;

      public FormApp ddn;

      public void ddo(object o, EventArgs e)
      {
        window.TopMost = pinned.Checked;
      }

      public void ddp(object o, FormClosedEventArgs e)
      {
        if (ReferenceEquals(ddn.meterWindow, window)) { ddn.meterWindow = null; ddn.floatingMeters = null; }
      }
    }

    private sealed class gn
    {
      public int target;

      public FormApp ddq;

      public void ddr(object o, EventArgs e)
      {
        ddq.Run(dds);
      }

      public void dds()
      {
        ddq.Navigate(target);
      }
    }

    private sealed class go
    {
      public ContextMenuStrip menu;

      public FormApp ddt;

      public void ddu(object o, EventArgs e)
      {
        menu.Show(ddt.otherTools, new Point(0, ddt.otherTools.Height));
      }

      public void ddv(object o, FormClosedEventArgs e)
      {
        menu.Dispose();
        int[] ids = new[] { 3, 4, 6, 7 };
        foreach (int id in ids) ddt.navigation[id].Dispose();
      }
    }

    private sealed class gp
    {
      public go ddw;

      public int index;

      public void ddx(object o, EventArgs e)
      {
        ddw.ddt.Run(ddy);
      }

      public void ddy()
      {
        ddw.ddt.Navigate(index);
      }
    }

    private sealed class gq
    {
      public go ddz;

      public int target;

      public void dea(object o, EventArgs e)
      {
        ddz.ddt.Run(deb);
      }

      public void deb()
      {
        ddz.ddt.Navigate(target);
      }
    }

    private sealed class gs
    {
      public string chestId;

      public FormApp dec;
    }

    private sealed class gt
    {
      public gs ded;

      public Form dialog;

      public void dee(object o, EventArgs e)
      {
        Application.DoEvents();
        using (Bitmap image = new Bitmap(dialog.Width, dialog.Height)) { dialog.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size)); image.Save(ded.dec.gameDialogRenderPath); }
        dialog.DialogResult = DialogResult.Cancel;
      }
    }

    private sealed class gu
    {
      public gt def;

      public gs deg;

      public ManagerTextBox player;

      public ManagerComboBox server;

      public ManagerTextBox party;

      public CheckBox native;

      public RecordingOptions chosen;

      public bool wantNative;

      public void deh(object o, EventArgs e)
      {
        try
        {
          chosen = new RecordingOptions
          {
            Player = player.Text.Trim(),
            Server = server.SelectedItem as string,
            Party = deg.dec.combatAutoParty.Checked ? "" : party.Text.Trim()
          };
          deg.dec.ValidateRecordingChoice(chosen);
          if (native.Checked && (deg.dec.SelectedChest() == null || deg.dec.SelectedChest().Id != deg.chestId)) throw new Exception("Le coffre sélectionné a changé. Rouvre les options des relevés.");
          wantNative = native.Checked;
          def.dialog.DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
          chosen = null;
          MessageBox.Show(def.dialog, ex.Message, "Démarrage des relevés");
        }
      }
    }

    private sealed class gw
    {
      public uint sequence;

      public GuildAccountView view;

      public string target;

      public FormApp dei;

      public void dej()
      {
        if (!dei.IsDisposed && ReferenceEquals(dei.guildClipboardActive, view) && view.WatchTarget == target && GetClipboardSequenceNumber() == sequence)
          dei.WithRegisterRights(view.Scope, dek, true, false);
      }

      public void dek()
      {
        if (GetClipboardSequenceNumber() == sequence) view.ReadClipboard(false);
      }
    }

    private async void RegisterTabVisibilityChanged(object o, EventArgs e) { await RefreshRegisterPermissions(false); if (!IsDisposed && !Disposing) registerPermissionTimer.Start(); }
    private async void RegisterTabSelected(object o, EventArgs e) { await RefreshRegisterPermissions(false); }

    private static async System.Threading.Tasks.Task<GuildPermissionSnapshot> GuildRightsRequest(string cookie, string guildId)
    {
      ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
      string url = "https://guild-portal.example/api/manager/register-access" + (guildId == null ? "" : "/" + guildId);
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
      request.AllowAutoRedirect = false; request.Method = "GET"; request.Timeout = 12000; request.ReadWriteTimeout = 12000; request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
      request.CookieContainer = new CookieContainer();
      request.CookieContainer.Add(new Uri("https://guild-portal.example/"), new Cookie("craft_session", cookie, "/", "guild-portal.example") { Secure = true, HttpOnly = true });
      using (var timeout = new System.Threading.CancellationTokenSource(12000))
      using (timeout.Token.Register(request.Abort))
      {
        try
        {
          using (var response = (HttpWebResponse)await request.GetResponseAsync())
          {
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
      if (guildId != null && !GuildPermissionRules.Id(guildId)) throw new Exception("Guilde Discord non associée.");
      string cookie = await centralBrowser.RegisterSessionCookie();
      if (cookie == null) throw new Exception("Connecte-toi à ton compte Discord dans Sites et projets, puis reviens au registre.");
      GuildPermissionSnapshot snap = await System.Threading.Tasks.Task.Run(async () => await GuildRightsRequest(cookie, guildId));
      GuildPermissionRules.Validate(snap, guildId);
      if (IsDisposed) throw new Exception("Application fermée.");
      if (registerActor != snap.actor || guildId == null) { registerGuilds.Clear(); registerChecked.Clear(); }
      registerActor = snap.actor;
      if (guildId != null) { registerGuilds.Remove(guildId); registerChecked.Remove(guildId); }
      foreach (GuildPermissionRow guild in snap.guilds) { registerGuilds[guild.id] = guild; registerChecked[guild.id] = DateTime.UtcNow; }
      registerPermissionMessage = registerGuilds.Count == 0 ? "Accès réservé aux rôles Discord Chef de guilde et Officier." : "Droits Discord vérifiés. Associe chaque registre à la bonne guilde.";
      RefreshRegisterPermissionUi();
      return snap;
    }
  }
}
