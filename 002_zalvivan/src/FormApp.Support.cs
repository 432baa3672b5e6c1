/*
 * Small helpers of the main window. They append crash reports and JSON records to files under
 * DataRoot, make text usable as a file name, set the status line, show messages and capture a
 * dialog to an image. They also start a guild clipboard import and build the register scope of a
 * guild account.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ZalviVan {
 public partial class FormApp : Form {
  string DiagnosticsText(object data){return data is SupportDiagnostic d?SupportDiagnostics.Summary(d):"Clique Actualiser pour vérifier Companion. Ce diagnostic ne démarre aucun relevé.";}
  /// <summary>
  /// Any failure to write is swallowed so reporting an error never raises another.
  /// </summary>
  void WriteCrashReport(string context,Exception error){try{File.AppendAllText(Path.Combine(DataRoot,"crash-report.txt"),DateTime.UtcNow.ToString("o")+" · "+ProductInfo.Name+" "+ProductInfo.Version+" · "+context+Environment.NewLine+error+Environment.NewLine+Environment.NewLine);}catch{}}
  /// <summary>
  /// Every character other than a letter, digit, '-' or '_' becomes '-', then edge dashes are
  /// trimmed. "Mon coffre/1" gives "Mon-coffre-1"; "///" gives "sans-nom".
  /// </summary>
  static string SafeName(string value){string safe=new string((value??"").Select(c=>char.IsLetterOrDigit(c)||c=='-'||c=='_'?c:'-').ToArray()).Trim('-');return safe.Length==0?"sans-nom":safe;}
  void Ui(string text){status.Text=text;}
  /// <summary>
  /// One JSON object per line with a UTC timestamp; a failed write goes to the crash report.
  /// </summary>
  void Record(object entry){try{File.AppendAllText(Path.Combine(DataRoot,"records.jsonl"),Model.Json().Serialize(new{at=DateTime.UtcNow.ToString("o"),entry})+Environment.NewLine);}catch(Exception error){WriteCrashReport("Record",error);}}
  internal void FriendlyMessage(string title,string text){MessageBox.Show(this,text,title,MessageBoxButtons.OK,MessageBoxIcon.Information);}
  /// <summary>
  /// DoEvents lets the dialog paint before it is captured; Cancel then closes it.
  /// </summary>
  void SaveDialogPreview(Form dialog,string path){Application.DoEvents();using(var image=new Bitmap(dialog.Width,dialog.Height)){dialog.DrawToBitmap(image,new Rectangle(Point.Empty,image.Size));image.Save(path);}dialog.DialogResult=DialogResult.Cancel;}
  /// <summary>
  /// Does nothing unless a guild clipboard view is active.
  /// </summary>
  void ImportGuildClipboard(uint sequence,string target){var view=guildClipboardActive;if(view!=null)new GuildClipboardImport{sequence=sequence,view=view,target=target,owner=this}.Run();}
  private sealed partial class GuildAccountView {
   internal GuildRegisterScope Scope(){var a=Require();return new GuildRegisterScope{Key="account:"+a.Id,Name=a.Guild,GuildId=a.DiscordGuildId,Bind=id=>{a.DiscordGuildId=id;owner.Save();Refresh();owner.RefreshRegisterPermissionUi();}};}
  }
 }
}
