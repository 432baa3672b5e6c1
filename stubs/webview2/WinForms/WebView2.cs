// Stand-in for Microsoft.Web.WebView2.WinForms, the WebView2 browser control (see stubs/webview2/Core/CoreWebView2.cs): only the
// members the app's CentralBrowser uses. It shows the page it loaded as text: its address, title and text.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly TextBox page = new TextBox { Multiline = true, Dock = DockStyle.Fill, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None };
        public WebView2() { Controls.Add(page); }
        public Color DefaultBackgroundColor { get { return page.BackColor; } set { page.BackColor = value; page.ForeColor = value.GetBrightness() < 0.5f ? Color.White : Color.Black; } }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(environment, text => { if (!IsDisposed) page.Text = text; });
            return Task.CompletedTask;
        }
    }
}
