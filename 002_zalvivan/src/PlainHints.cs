using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZalviVan {
  // Plain-language helpers of the pages: grey hint text in empty fields, and the question that opens a new guild register.
  public static class PlainHints {
    [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern IntPtr SendMessage(IntPtr window,int message,IntPtr wParam,string lParam);
    public static void Cue(TextBox box,string hint) {
      EventHandler set=delegate{ try { SendMessage(box.Handle,0x1501,(IntPtr)1,hint); } catch(DllNotFoundException) { } catch(EntryPointNotFoundException) { } };
      if(box.IsHandleCreated) set(box,EventArgs.Empty); box.HandleCreated+=set;
    }
    // Asks the guild name and server of a new treasury or energy register; null when cancelled.
    public static GuildAccount NewGuildAccount(FormApp owner,string kind,string discordName) {
      using(var e=new Editor("Nouveau registre — "+GuildAccounts.Title(kind),new[]{"Guilde","Serveur : europe, americas ou asia"},new[]{discordName??"","europe"})) {
        if(e.ShowDialog(owner)!=DialogResult.OK) return null;
        var v=e.Values();
        var account=new GuildAccount{Guild=(v[0]??"").Trim(),Server=(v[1]??"").Trim().ToLowerInvariant(),Kind=kind};
        GuildAccounts.Validate(account);
        return account;
      }
    }
  }
}
