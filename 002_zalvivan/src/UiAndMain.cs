/*
 * Provides a generic modal edit dialog and the program entry point. Editor builds one labeled
 * input per label and returns their values in order. Main handles the runtime check mode, installs
 * WebView dependencies for normal runs, then calls RunMain. RunMain chooses between the self-test,
 * render-test and normal modes, and in normal mode enforces a single instance before opening the
 * Store and the main form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ZalviVan {
 public class Editor:Form { List<Control>fields=new List<Control>();
  /// <summary>
  /// Window height is 150 plus 80 per label, capped at 750, or fixed at 700 for multiline; three
  /// labels give 390. The first field becomes a choice list when choices are given. A label
  /// starting with "Serveur : europe" gets the region list, and multiline text starts at the third
  /// field.
  /// </summary>
  public Editor(string title,string[] labels,string[] values,string[] choices=null,bool multiline=false){Text=title;Size=new Size(650,multiline?700:Math.Min(750,150+labels.Length*80));MinimumSize=Size;StartPosition=FormStartPosition.CenterParent;Font=new Font("Segoe UI",10F);BackColor=Theme.Bg;ForeColor=Theme.Text;var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Padding=new Padding(15)};root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,45));Controls.Add(root);var form=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=labels.Length*2,AutoScroll=true};root.Controls.Add(form,0,0);for(int i=0;i<labels.Length;i++){form.RowStyles.Add(new RowStyle(SizeType.Absolute,28));form.RowStyles.Add(new RowStyle(SizeType.Percent,100f/labels.Length));form.Controls.Add(new Label{Text=labels[i],AutoSize=true},0,i*2);Control input;if(i==0&&choices!=null){var combo=new ManagerComboBox{DropDownStyle=ComboBoxStyle.DropDownList};combo.Items.AddRange(choices);combo.SelectedItem=values[i];input=combo;}else if(labels[i].StartsWith("Serveur : europe")){var combo=new ManagerComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Tag="region"};combo.DisplayMember="Value";combo.ValueMember="Key";combo.DataSource=new[]{new KeyValuePair<string,string>("europe","Europe"),new KeyValuePair<string,string>("americas","Amériques"),new KeyValuePair<string,string>("asia","Asie")};combo.SelectedValue=values[i]??"europe";input=combo;}else input=new ManagerTextBox{Text=values[i]??"",Multiline=multiline&&i>=2,ScrollBars=multiline&&i>=2?ScrollBars.Vertical:ScrollBars.None,MaxLength=multiline?50000:2000};input.Dock=DockStyle.Fill;input.BackColor=Theme.Raised;input.ForeColor=Theme.Text;fields.Add(input);form.Controls.Add(input,0,i*2+1);}var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};var ok=new ManagerButton{Text="Enregistrer",DialogResult=DialogResult.OK,Width=135,Primary=true};var cancel=new ManagerButton{Text="Annuler",DialogResult=DialogResult.Cancel,Width=110};buttons.Controls.Add(ok);buttons.Controls.Add(cancel);root.Controls.Add(buttons,0,1);AcceptButton=ok;CancelButton=cancel;ManagerStyle.Apply(this);}
  /// <summary>
  /// Values come back in field order. The region list returns its key, such as "americas", and
  /// every other control returns its trimmed Text.
  /// </summary>
  public string[] Values(){return fields.Select(x=>x is ComboBox&&(string)x.Tag=="region"?Convert.ToString(((ComboBox)x).SelectedValue):x.Text.Trim()).ToArray();}
 }
 public static class Program {
  /// <summary>
  /// NoInlining keeps RunMain a separate method, so its body is compiled only when called, after
  /// Main has run WebViewDependencies.Install.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  static int RunMain(string[] args){
   // --self-test is matched anywhere in args and runs before any UI setup. Its return value
   // becomes the exit code.
   if(args.Contains("--self-test"))return Tests.Run();
   Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
   if(args.Length==2&&args[0]=="--render-test"){
     // ThrowException mode sends UI thread errors to the catch below, which reports them and
     // returns 2.
     Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
     try{return Tests.Render(args[1]);}catch(Exception error){Console.Error.WriteLine(error);return 2;}
   }
   string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZalviVan");
   if(args.Length==2&&args[0]=="--data-dir") folder=Path.GetFullPath(args[1]);
   // The Local\ mutex admits one instance per user session. A second launch shows a message and
   // exits with 0.
   bool createdNew; using(var mutex=new Mutex(true,@"Local\ZalviVanManual",out createdNew)) { if(!createdNew){MessageBox.Show("ZalviVan est déjà ouvert.");return 0;}
   // The Store is built before the form, so a load failure reaches the catch and exits with 1
   // before anything is written. Shortcut repair runs only when there are no arguments.
   try{var form=new FormApp(new Store(Path.Combine(folder,"data-v2.json")));if(args.Length==0) BrandShortcuts.TryRepairInstalled();form.EnableGameDetection();form.EnableCentralBrowser();form.EnableRegisterPermissions();Application.Run(form);return 0;}
   catch(Exception error){MessageBox.Show("Impossible d'ouvrir les données. Elles n'ont pas été remplacées.\n"+error.Message+"\n\nDossier : "+folder+"\nSi nécessaire, restaure la copie data-v2.json.bak après avoir conservé les deux fichiers.","ZalviVan");return 1;}
   }
  }

  [STAThread]
  public static int Main(string[] args){
   // Installs the dependencies into the given directory, then loads both WebView2 assemblies by
   // name. The marker line is printed only if every load succeeds.
   if(args.Length==2&&args[0]=="--verify-runtime"){
     WebViewDependencies.Install(args[1]);
     foreach(string name in new[]{"Microsoft.Web.WebView2.Core","Microsoft.Web.WebView2.WinForms"})System.Reflection.Assembly.Load(name);
     Console.WriteLine("WEBVIEW_SINGLE_EXE_RESOLVE_OK");return 0;
   }
   bool selfTestOrRender=args.Contains("--self-test")||args.Contains("--render-test");
   // The test modes skip the dependency install.
   if(!selfTestOrRender)WebViewDependencies.Install(null);
   return RunMain(args);
  }
 }
}
