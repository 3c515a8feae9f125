// Ersatz fuer den WebView2-Renderer (Edge), der nur unter Windows laeuft: nur die Typen und
// Mitglieder, die testa.cs nutzt. Er laedt die Adresse wirklich (http ueber das Netz, der
// zugeordnete Hostname aus dem Ordner), zeigt den Text aber nur als reinen Text an.
// Ein Doppelklick steht fuer die Seite, die das Vollbild an- oder abschaltet.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public WebView2() {
            ForeColor = Color.FromArgb(184, 192, 188);
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        // Erst nach dem Ende ist CoreWebView2 gesetzt.
        public Task EnsureCoreWebView2Async(CoreWebView2Environment umgebung) {
            // The environment argument is ignored and the task is already complete on return,
            // unlike WebView2, which initializes with that environment asynchronously.
            CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        protected override void OnTextChanged(EventArgs e) {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor,
                TextFormatFlags.WordBreak);
        }

        protected override void OnDoubleClick(EventArgs e) {
            base.OnDoubleClick(e);
            if (CoreWebView2 != null) CoreWebView2.VollbildUmschalten();
        }
    }
}

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2HostResourceAccessKind { Deny }

    public class CoreWebView2EnvironmentOptions {
        /// <summary>
        /// The arguments are discarded here, whereas WebView2 passes them to the browser process.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string arguments) {}
    }

    public class CoreWebView2ProcessInfo {
        public int ProcessId { get; set; }
    }

    public class CoreWebView2Environment {
        // Legt den Datenordner an; geht das nicht, schlaegt die Aufgabe fehl.
        public static Task<CoreWebView2Environment> CreateAsync(string browserFolder,
            string userDataFolder, CoreWebView2EnvironmentOptions options) {
            return Task.Run(delegate() {
                Directory.CreateDirectory(userDataFolder);
                return new CoreWebView2Environment();
            });
        }
        // Hier rendert das Programm selbst, es startet keine Teilprozesse.
        public event EventHandler ProcessInfosChanged;
        public List<CoreWebView2ProcessInfo> GetProcessInfos() {
            return new List<CoreWebView2ProcessInfo> {
                new CoreWebView2ProcessInfo { ProcessId = Process.GetCurrentProcess().Id }
            };
        }
    }

    /// <summary>
    /// These flags are only stored and nothing in this stub reads them, while in WebView2 each one
    /// changes how the browser behaves.
    /// </summary>
    public class CoreWebView2Settings {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public bool Handled { get; set; }
    }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; set; }
        public bool Cancel { get; set; }
    }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        public bool IsSuccess { get; set; }
    }

    public class CoreWebView2 {
        readonly Control anzeige;
        readonly Dictionary<string, string> ordner = new Dictionary<string, string>();
        public CoreWebView2Settings Settings { get; private set; }
        public bool ContainsFullScreenElement { get; private set; }
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler ContainsFullScreenElementChanged;

        internal CoreWebView2(Control anzeige) {
            this.anzeige = anzeige;
            Settings = new CoreWebView2Settings();
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath,
            CoreWebView2HostResourceAccessKind accessKind) {
            // The access kind is neither stored nor applied, unlike WebView2, which uses it to
            // govern cross-origin access to the mapped folder.
            ordner[hostName.ToLowerInvariant()] = folderPath;
        }

        public async void Navigate(string uri) {
            var start = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, start);
            string text = null;
            if (!start.Cancel) {
                // Laden im Hintergrund, danach weiter im UI-Thread.
                text = await Task.Run(delegate() { return Laden(uri); });
                if (text != null) anzeige.Text = text;
            }
            if (NavigationCompleted != null) NavigationCompleted(this,
                new CoreWebView2NavigationCompletedEventArgs { IsSuccess = text != null });
        }

        // Inhalt der Adresse, oder null bei Fehler (keine Verbindung, HTTP-Fehler, Datei fehlt).
        string Laden(string uri) {
            try {
                Uri u = new Uri(uri);
                string pfad;
                if (ordner.TryGetValue(u.Host, out pfad))
                    return File.ReadAllText(Path.Combine(pfad,
                        Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/')));
                using (var wc = new WebClient { Encoding = Encoding.UTF8 })
                    return wc.DownloadString(u);
            } catch { return null; }
        }

        internal void VollbildUmschalten() {
            ContainsFullScreenElement = !ContainsFullScreenElement;
            if (ContainsFullScreenElementChanged != null)
                ContainsFullScreenElementChanged(this, EventArgs.Empty);
        }
    }
}
