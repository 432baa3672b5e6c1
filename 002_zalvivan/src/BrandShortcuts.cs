/*
 * Points the existing desktop and Start menu shortcuts of a per-user installation at an icon file
 * taken from the embedded icon, but only when the running executable is under the installation's
 * versions folder. Repair returns zero without changes unless the paths check out and none of the
 * files or folders involved is a reparse point. The icon file name comes from its SHA-256 hash, so
 * an existing file with different bytes is never overwritten. Shortcuts are edited through the
 * WScript.Shell COM object only when they target the installed ZalviVan.exe. TryRepairInstalled
 * supplies the real paths and swallows every error.
 */
namespace ZalviVan {
  using System; using System.IO; using System.Linq; using System.Reflection; using System.Runtime.InteropServices; using System.Windows.Forms;
  public static class BrandShortcuts {
    // Updates only this installation's owned shortcuts and its versioned icon.
    public static int Repair(string root, string executable, byte[] icon, string[] links) {
      // Removing the trailing separator lets root plus one separator serve as a consistent prefix
      // in the checks below.
      root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
      string versions=Path.Combine(root,"versions")+Path.DirectorySeparatorChar, target=Path.Combine(root,"ZalviVan.exe");
      // The icon must be between 1 and 1,000,000 bytes.
      if(!Path.GetFullPath(executable).StartsWith(versions,StringComparison.OrdinalIgnoreCase) || !Directory.Exists(root) || !File.Exists(target) || !Plain(root) || icon==null || icon.Length==0 || icon.Length>1000000) return 0;
      // Walks up from the executable's folder and stops before root, so for root\versions\x both x
      // and versions are checked.
      for(var cur=new DirectoryInfo(Path.GetDirectoryName(executable)); cur!=null && cur.FullName.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase); cur=cur.Parent) if(!Plain(cur.FullName)) return 0;
      string hash; using(var sha=System.Security.Cryptography.SHA256.Create()) hash=BitConverter.ToString(sha.ComputeHash(icon)).Replace("-","").ToLowerInvariant();
      // The file name uses the first 16 of the 64 hex digits.
      string icoPath=Path.Combine(root,"solnera-manager-"+hash.Substring(0,16)+".ico"); if(!Plain(icoPath)) return 0;
      // CreateNew fails instead of overwriting if the file appears between the existence check and
      // the write.
      if(!File.Exists(icoPath)) using(var output=new FileStream(icoPath,FileMode.CreateNew,FileAccess.Write,FileShare.Read)) output.Write(icon,0,icon.Length);
      else if(!File.ReadAllBytes(icoPath).SequenceEqual(icon)) return 0;
      // If the ProgID is not registered, nothing changes and zero is returned.
      var type=Type.GetTypeFromProgID("WScript.Shell"); if(type==null) return 0;
      object shell=Activator.CreateInstance(type); int repaired=0;
      try {
        foreach(var link in links) {
          if(!File.Exists(link) || !Plain(link)) continue; object obj=null;
          try {
            obj=type.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{link}); var raw=obj.GetType();
            string path=raw.InvokeMember("TargetPath",BindingFlags.GetProperty,null,obj,null) as string; if(string.IsNullOrEmpty(path) || !EqualPath(path,target)) continue;
            // ",0" selects the first icon in the file; a shortcut that already has this location
            // is skipped, so a repeat run saves nothing.
            string icon_text=icoPath+",0"; string current=raw.InvokeMember("IconLocation",BindingFlags.GetProperty,null,obj,null) as string; if(current==icon_text) continue;
            raw.InvokeMember("IconLocation",BindingFlags.SetProperty,null,obj,new object[]{icon_text}); raw.InvokeMember("Save",BindingFlags.InvokeMethod,null,obj,null); repaired++;
          } finally { if(obj!=null) Marshal.FinalReleaseComObject(obj); }
        }
      } finally { Marshal.FinalReleaseComObject(shell); }
      // The number of shortcuts actually saved.
      return repaired;
    }
    public static void TryRepairInstalled() { try {
      string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","ZalviVan");
      using(var stream=typeof(BrandShortcuts).Assembly.GetManifestResourceStream("SolneraIcon")) {
        if(stream==null) return; using(var buffer=new MemoryStream()) { stream.CopyTo(buffer); Repair(root,Application.ExecutablePath,buffer.ToArray(),new[]{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"ZalviVan.lnk"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"ZalviVan.lnk")}); } }
    } catch { } }
    static bool EqualPath(string a,string b) { return Path.GetFullPath(a).Equals(Path.GetFullPath(b),StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// A path that does not exist counts as plain, so an icon path that is not yet created passes.
    /// </summary>
    static bool Plain(string path) { return !(File.Exists(path)||Directory.Exists(path)) || (File.GetAttributes(path)&FileAttributes.ReparsePoint)==0; }
  }
}
