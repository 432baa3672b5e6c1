/*
 * Remembers which call cards are expanded for the current actor, builds short date and detail text
 * for a call, and defines the card panel that owns its preview image. It also writes a capture
 * status file, runs self-checks on the chest page messages, and checks URLs against fixed rules.
 * Expansion keys join view, guild and id with "|", which lets a view or a view and guild be
 * collapsed by prefix.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace ZalviVan {
 /// Actor-scoped memory of open/collapse choices.
 public sealed class CallExpansionMemory {
  /// <summary>
  /// opened answers lookups while order keeps the same keys oldest first for eviction, so every
  /// change must update both.
  /// </summary>
  private readonly HashSet<string> opened=new HashSet<string>();
  private readonly LinkedList<string> order=new LinkedList<string>(); private string actor;
  /// <summary>
  /// Switching to a different actor forgets every open card; setting the same actor again keeps
  /// them.
  /// </summary>
  public void Scope(string value){if(actor==value)return;actor=value;opened.Clear();order.Clear();}
  public static string Key(string view,string guild,string id){return view+"|"+guild+"|"+id;}
  public static string Key(string view,PlayerCall row){return Key(view,row.guild_id,row.id);}
  public bool IsOpen(string view,string guild,string id){return opened.Contains(Key(view,guild,id));}
  public bool IsOpen(string view,PlayerCall row){return IsOpen(view,row.guild_id,row.id);}
  public void Set(string view,PlayerCall row,bool expanded){Set(view,row.guild_id,row.id,expanded);}
  public void Set(string view,string guild,string id,bool expanded){var key=Key(view,guild,id);
   // Removing first and re-adding at the tail makes reopening a card count as its newest use;
   // collapsing only removes.
   opened.Remove(key);order.Remove(key);if(!expanded)return;opened.Add(key);order.AddLast(key);
   // With a cap of 300, opening a 301st card drops the card opened longest ago.
   while(order.Count>300){var oldest=order.First.Value;order.RemoveFirst();opened.Remove(oldest);}}
  public void Toggle(string view,PlayerCall row){Toggle(view,row.guild_id,row.id);}
  public void Toggle(string view,string guild,string id){Set(view,guild,id,!IsOpen(view,guild,id));}
  /// <summary>
  /// ToArray copies the matches first, since removing from the set while enumerating it would
  /// throw; Collapse(view,guild) becomes the prefix "view|guild|".
  /// </summary>
  public void Collapse(string view){foreach(var key in opened.Where(x=>x.StartsWith(view+"|",StringComparison.Ordinal)).ToArray()){opened.Remove(key);order.Remove(key);}}
  public void Collapse(string view,string guild){Collapse(view+"|"+guild);}
  public int Count{get{return opened.Count;}}
 }
 public static class CallCardSummary {
  /// <summary>
  /// A start that fails to parse is shown as its display text, and null becomes an empty string.
  /// </summary>
  public static string Date(PlayerCall row){DateTimeOffset t;return DateTimeOffset.TryParse(row.start,CultureInfo.InvariantCulture,DateTimeStyles.None,out t)?t.ToLocalTime().ToString("ddd dd/MM · HH:mm",CultureInfo.GetCultureInfo("fr-FR")):DiscordCallText.Display(row.start??"");}
  /// <summary>
  /// Only the first "Places" and the first "Durée" field are kept, matched by keywords in the
  /// lowercased name; a 70-character value becomes its first 62 characters plus "…", and at most
  /// two entries are joined.
  /// </summary>
  public static string Details(PlayerCall row){var values=new List<string>();if(row.message!=null)foreach(var e in row.message.embeds??new CallEmbed[0])foreach(var f in e.fields??new CallField[0]){string d=DiscordCallText.Display(f.name??"").ToLowerInvariant();var label=d.Contains("places")||d.Contains("slots")?"Places":d.Contains("durée")||d.Contains("duration")?"Durée":null;if(label==null||values.Any(x=>x.StartsWith(label+" :",StringComparison.Ordinal)))continue;var text=DiscordCallText.Display(f.display_value??f.value??"").Replace("\r"," ").Replace("\n"," ").Trim();if(text.Length>65)text=text.Substring(0,62)+"…";if(text.Length>0)values.Add(label+" : "+text);}return string.Join("   ·   ",values.Take(2));}
 }
 public sealed class NativeCallCard:Panel {
  public PlayerCall Row;public string Key;public bool Expanded;public bool PreviewLoading,PreviewFailed;public int PreviewSerial;public Image Preview;
  public PictureBox PreviewView;public string PreviewUrl;public NativeCallCard(){DoubleBuffered=true;ResizeRedraw=true;}
  /// <summary>
  /// An unchanged image URL keeps the current preview; a new one increments PreviewSerial, clears
  /// the loading and failed flags and frees the old image.
  /// </summary>
  public void Update(PlayerCall row){Row=row;Tag=row;if(PreviewUrl==row.image)return;PreviewSerial++;PreviewLoading=PreviewFailed=false;ReleasePreview();PreviewUrl=row.image;}
  /// <summary>
  /// The image is detached from the PictureBox before it is disposed, so the box never holds a
  /// disposed image.
  /// </summary>
  public void ReleasePreview(){if(PreviewView!=null&&!PreviewView.IsDisposed)PreviewView.Image=null;if(Preview!=null){Preview.Dispose();Preview=null;}}
  protected override void Dispose(bool disposing){if(disposing){PreviewSerial++;ReleasePreview();}base.Dispose(disposing);}
 }
 /// <summary>
 /// Any failure, from the folder path to the write, is swallowed, so a status write cannot break
 /// its caller.
 /// </summary>
 public static class CaptureStatus { public static void Write(string phase,string outcome){try{string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZalviVan");Model.AtomicWrite(Path.Combine(dir,"capture-status.json"),Model.Json().Serialize(new { companion="0.7.0.0",at=DateTime.UtcNow.ToString("o"),phase=phase,outcome=outcome}));}catch{}}}
 public static class CaptureTests {
  /// <summary>
  /// The first failed check throws, so the closing count is only printed when all seven pass.
  /// </summary>
  public static void Run(){using(var black=new Bitmap(100,80)){Check(VisualChestReader.IsDark(black),"Image noire détectée avant OCR");
   using(var graphics=Graphics.FromImage(black))graphics.Clear(Color.BurlyWood);Check(!VisualChestReader.IsDark(black),"Image visible non assimilée à une capture noire");}
   string missing=VisualChestReader.PageMessage(new VisualChestPage{type="not_register",detectedHeaders=new[]{"date","item","quantity"}});Check(missing.Contains("Joueur")&&!missing.Contains("Horodatage"),"En-tête manquant précisément signalé");
   Check(VisualChestReader.PageMessage(new VisualChestPage{type="chest_image_preview",rows=new VisualChestRow[0]}).Contains("aucune date"),"Registre sans dates ne reste pas silencieux");
   Check(VisualChestReader.PageMessage(new VisualChestPage{type="chest_image_preview",rows=new[]{new VisualChestRow()}}).Contains("1 lignes"),"Page détectée orientée vers vérification");
   Reject(()=>VisualChestReader.PageMessage(new VisualChestPage{type="chest_image_preview",rows=new VisualChestRow[31]}),"Page excessive refusée");
   Reject(()=>VisualChestReader.PageMessage(new VisualChestPage{type="autre",rows=new VisualChestRow[0]}),"Réponse inattendue refusée");Console.WriteLine("7 contrôles de diagnostic de capture réussis.");}
  static void Check(bool value,string name){if(!value)throw new Exception(name);Console.WriteLine("OK : "+name);}
  /// <summary>
  /// Any exception at all counts as a rejection.
  /// </summary>
  static void Reject(Action action,string name){bool rejected=false;try{action();}catch{rejected=true;}Check(rejected,name);}
 }
 public static class CentralPolicy {
  public const string Home="https://craft.portal.example/manager/";
  /// <summary>
  /// Requires an absolute https URL on the default port with no user info, and the host must match
  /// one of four names exactly, so subdomains are refused.
  /// </summary>
  public static bool Allowed(string value){Uri uri;if(!Uri.TryCreate(value,UriKind.Absolute,out uri)||uri.Scheme!="https"||!uri.IsDefaultPort||uri.UserInfo.Length>0)return false;return uri.Host=="craft.portal.example"||uri.Host=="build.portal.example"||uri.Host=="bot.portal.example"||uri.Host=="discord.com";}
  /// <summary>
  /// Applies the same scheme, port and user-info rules but accepts any host.
  /// </summary>
  public static bool External(string value){Uri uri;return Uri.TryCreate(value,UriKind.Absolute,out uri)&&uri.Scheme=="https"&&uri.IsDefaultPort&&uri.UserInfo.Length==0;}
 }
}
