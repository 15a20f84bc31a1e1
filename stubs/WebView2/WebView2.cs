// Stand-in for the WebView2 browser control (a renderer that needs Windows' Edge runtime).
// It shows the current address or HTML as plain text and answers the one script ConexionBD runs.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess => true;
    }

    public class CoreWebView2
    {
        private readonly TextBox pantalla;

        internal CoreWebView2(TextBox pantalla) => this.pantalla = pantalla;

        /// <summary>HTML shown now: the last string navigated to.</summary>
        internal string Html { get; private set; } = "";

        public void NavigateToString(string html)
        {
            Html = html;
            pantalla.Text = html;
        }

        public void Navigate(string uri)
        {
            Html = "";
            pantalla.Text = uri;
        }

        /// <summary>Answers outerHTML as a JSON string, the way the browser does; no other script runs here.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            if (javaScript != "document.documentElement.outerHTML")
                throw new NotSupportedException("La vista sustituta solo responde a document.documentElement.outerHTML.");
            return Task.FromResult(JsonConvert.ToString(Html));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox pantalla = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };
        private Uri source;

        public WebView2() => Controls.Add(pantalla);

        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        public Uri Source
        {
            get => source;
            set
            {
                source = value;
                (CoreWebView2 ?? new CoreWebView2(pantalla)).Navigate(value.ToString());
            }
        }

        public Task EnsureCoreWebView2Async()
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(pantalla);
                CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs());
            }
            return Task.CompletedTask;
        }
    }
}
