using System;
using System.IO;
using System.Drawing;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Net.Sockets;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Timer = System.Windows.Forms.Timer;

static class Programm {
    [STAThread]
    static void Main(string[] args) {
        bool neu;
        bool vomSpiel = args.Length > 0;
        // The mutex stays owned until Application.Run returns, so any process started meanwhile
        // sees neu as false, forwards its first argument if it has one, and exits.
        using (new Mutex(true, "Fendarex_Live_Dashboard_Fenster", out neu)) {
            if (!neu) {
                if (vomSpiel) Fenster.Uebergeben(args[0]);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Without an argument the window starts in the mode where losing the server leads to
            // the offline view instead of closing the window.
            string adresse = vomSpiel ? args[0] : "http://127.0.0.1:5196/";
            Application.Run(new Fenster(adresse, vomSpiel));
        }
    }
}

class Fenster : Form {
    const string SignalName = "Fendarex_Live_Dashboard_Fenster_Verbinden";
    const string OfflineAdresse = "https://dashboard.fendarex/index.html";
    string url;
    bool vomSpiel;
    bool offline;
    readonly WebView2 web;
    readonly string ordner;
    readonly Timer neuVersuch;
    readonly Label hinweis;
    readonly Timer waechter;
    bool warDa;
    int fehlt;
    int da;

    static string UebergabeDatei {
        get { return Path.Combine(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "fendarex_live_dashboard"), "verbinden.txt"); }
    }
    /// <summary>
    /// The file is written before the event is set, so the waiting thread reads the new address. If
    /// the event does not exist yet, the address is only left in the file, and all errors are
    /// ignored.
    /// </summary>
    public static void Uebergeben(string adresse) {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(UebergabeDatei));
            File.WriteAllText(UebergabeDatei, adresse);
            EventWaitHandle eh;
            if (EventWaitHandle.TryOpenExisting(SignalName, out eh)) using (eh) { eh.Set(); }
        } catch {}
    }
    /// <summary>
    /// The event is auto-reset, so each Set wakes one wait. The loop ends when WaitOne fails after
    /// the form closes and disposes the event, or when BeginInvoke fails because the window handle
    /// is gone. A failed file read passes null, which keeps the current address.
    /// </summary>
    void AufZeichenWarten() {
        EventWaitHandle signal = new EventWaitHandle(false, EventResetMode.AutoReset, SignalName);
        new Thread(delegate() {
            while (true) {
                try { signal.WaitOne(); } catch { break; }
                string adresse = null;
                try { adresse = File.ReadAllText(UebergabeDatei).Trim(); } catch {}
                try { BeginInvoke((Action)delegate() { Verbinden(adresse); }); }
                catch { break; }
            }
        }) { IsBackground = true }.Start();
        FormClosed += delegate { signal.Dispose(); };
    }
    void Verbinden(string adresse) {
        Uri u;
        if (adresse != null && Uri.TryCreate(adresse, UriKind.Absolute, out u)
            && u.Scheme == "http" && u.Host == "127.0.0.1") url = adresse;
        vomSpiel = true;
        warDa = false; fehlt = 0; da = 0;
        Offline(false);
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    public Fenster(string url, bool vomSpiel) {
        this.url = url; this.vomSpiel = vomSpiel;
        this.Text = "Fendarex Live Dashboard";
        this.BackColor = Color.FromArgb(12, 13, 13);
        this.StartPosition = FormStartPosition.Manual;
        this.MinimumSize = new Size(480, 320);
        try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
        ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fendarex_live_dashboard");
        LageLaden();

        web = new WebView2();

        hinweis = new Label();
        hinweis.Dock = DockStyle.Fill;
        hinweis.TextAlign = ContentAlignment.MiddleCenter;
        hinweis.ForeColor = Color.FromArgb(184, 192, 188);
        hinweis.Font = new Font("Segoe UI", 12f);
        hinweis.Text = "Warte auf World of Tanks ...";

        web.Dock = DockStyle.Fill;
        web.DefaultBackgroundColor = this.BackColor;
        this.Controls.Add(web);
        // The label is added last and brought to the front, so it covers the browser until a
        // navigation succeeds.
        this.Controls.Add(hinweis);
        hinweis.BringToFront();

        // This is a one-shot retry. It stops itself on each tick and is started again by each
        // failed live navigation, so retries repeat every two seconds until one succeeds or the
        // offline view is chosen.
        neuVersuch = new Timer();
        neuVersuch.Interval = 2000;
        neuVersuch.Tick += delegate {
            neuVersuch.Stop();
            if (web.CoreWebView2 != null && !offline) web.CoreWebView2.Navigate(this.url);
        };
        // The browser data folder lies under ordner. The arguments keep the renderer and its
        // timers at full rate when the window is hidden, in the background or covered, and turn
        // off GPU use.
        this.Load += async delegate {
            try {
                var umgebung = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(ordner, "WebView2"),
                    new CoreWebView2EnvironmentOptions(
                        "--disable-background-timer-throttling " +
                        "--disable-renderer-backgrounding " +
                        "--disable-backgrounding-occluded-windows " +
                        "--disable-features=CalculateNativeWinOcclusion " +
                        "--disable-gpu --disable-gpu-compositing"));
                await web.EnsureCoreWebView2Async(umgebung);
                Vorrang(umgebung);
                // Priorities are reapplied whenever the set of browser processes changes, for
                // example when a renderer is restarted.
                umgebung.ProcessInfosChanged += delegate { Vorrang(umgebung); };
                CoreWebView2 c = web.CoreWebView2;
                c.Settings.AreDefaultContextMenusEnabled = false;
                c.Settings.AreDevToolsEnabled = false;
                c.Settings.AreBrowserAcceleratorKeysEnabled = false;
                c.Settings.IsStatusBarEnabled = false;
                c.Settings.IsZoomControlEnabled = false;
                c.Settings.IsSwipeNavigationEnabled = false;
                c.Settings.IsPinchZoomEnabled = false;
                c.NewWindowRequested += delegate(object s2, CoreWebView2NewWindowRequestedEventArgs e2) { e2.Handled = true; };
                // Only pages on the loopback address (any port) or on the virtual offline host may
                // load; every other navigation is cancelled, using an ordinal prefix comparison.
                c.NavigationStarting += delegate(object s2, CoreWebView2NavigationStartingEventArgs e2) {
                    if (!e2.Uri.StartsWith("http://127.0.0.1:", StringComparison.Ordinal) &&
                        !e2.Uri.StartsWith("https://dashboard.fendarex/", StringComparison.Ordinal))
                        e2.Cancel = true;
                };
                try { Directory.CreateDirectory(OfflineOrdner); } catch {}
                // The offline copy is served under a virtual host name; the Deny access kind keeps
                // pages of other origins from loading these files.
                c.SetVirtualHostNameToFolderMapping("dashboard.fendarex", OfflineOrdner,
                    CoreWebView2HostResourceAccessKind.Deny);
                // A failure in offline mode shows the hint without a retry, while a failure in
                // live mode shows the hint and schedules the retry.
                c.NavigationCompleted += delegate(object s2, CoreWebView2NavigationCompletedEventArgs e2) {
                    if (e2.IsSuccess) { hinweis.Visible = false; return; }
                    if (offline) {
                        hinweis.Text = "Noch keine Werte gespeichert.\nEinmal World of Tanks mit dem Mod starten.";
                        hinweis.Visible = true;
                        hinweis.BringToFront();
                        return;
                    }
                    hinweis.Visible = true;
                    hinweis.BringToFront();
                    neuVersuch.Start();
                };
                c.ContainsFullScreenElementChanged += delegate { Vollbild(c.ContainsFullScreenElement); };

                // Spaeter gestartet: abwarten, ob das Spiel kommt.
                // So erscheint nie der Fehler "Diese Seite ist nicht
                // erreichbar", wenn gerade kein Spiel laeuft.
                if (!vomSpiel && !SpielDa()) Offline(true);
                else c.Navigate(url);
            } catch (Exception ex) {
                // Any failure during setup ends up here, not only a missing runtime, and the
                // exception text is appended.
                hinweis.Text = "Die Windows-Komponente WebView2 fehlt.\n" +
                               "Bitte \"Microsoft Edge WebView2 Runtime\" installieren.\n\n" + ex.Message;
            }
        };
        // Waechter: startet vom Spiel -> verschwindet das Spiel, schliesst
        // sich auch das Fenster. Startet es selbst erst spaeter, bleibt das
        // Fenster offen als gespeicherte Anzeige.
        waechter = new Timer();
        waechter.Interval = 2000;
        // Example: while offline, two successful probes in a row (about four seconds) switch back
        // to live. While live, warDa is set on the first success, and four misses in a row (about
        // eight seconds) close the window or go offline. Misses are not counted before warDa is
        // set. Each probe can block the UI thread for up to 300 ms.
        waechter.Tick += delegate {
            if (SpielDa()) {
                fehlt = 0;
                if (offline) { if (++da >= 2) Offline(false); }
                else warDa = true;
            } else {
                da = 0;
                if (warDa) {
                    if (++fehlt >= 4) {
                        warDa = false;
                        if (this.vomSpiel) {
                            waechter.Stop();
                            Close();
                        } else {
                            Offline(true);
                        }
                    }
                }
            }
        };
        waechter.Start();
        AufZeichenWarten();

        FormClosing += delegate { LageSpeichern(); };
        ResizeEnd += delegate { LageSpeichern(); };
        // Checking Visible skips size changes that happen before the form is shown; maximize and
        // restore are saved through this handler.
        SizeChanged += delegate { if (this.Visible) LageSpeichern(); };
    }

    // Anzeige aus den gespeicherten Werten (Programmdaten\offline).
    string OfflineOrdner { get { return Path.Combine(ordner, "offline"); } }
    /// <summary>
    /// The flag and the retry stop take effect even before the browser exists, and the Load handler
    /// reads the flag later. If index.html is missing, only the hint is shown and the current page
    /// stays underneath it.
    /// </summary>
    void Offline(bool an) {
        offline = an;
        neuVersuch.Stop();
        if (web.CoreWebView2 == null) return;
        if (an && !File.Exists(Path.Combine(OfflineOrdner, "index.html"))) {
            hinweis.Text = "Noch keine Werte gespeichert.\nEinmal World of Tanks mit dem Mod starten.";
            hinweis.Visible = true;
            hinweis.BringToFront();
            return;
        }
        web.CoreWebView2.Navigate(an ? OfflineAdresse : url);
    }
    /// <summary>
    /// Connects to the host and port of url with a 300 ms limit; a timeout, a refused connection or
    /// an invalid url all count as absent.
    /// </summary>
    bool SpielDa() {
        try {
            Uri u = new Uri(url);
            using (TcpClient c = new TcpClient()) {
                IAsyncResult ar = c.BeginConnect(u.Host, u.Port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(300)) return false;
                c.EndConnect(ar);
                return true;
            }
        } catch { return false; }
    }
    // Eigene Prozesse und die WebView2-Teilprozesse stets mit Vorrang
    // versehen, damit Windows sie nach einer Ruhepause nicht vor dem
    // Spiel einbremst. Laeuft erneut, sobald sich die Prozesse aendern.
    static void Vorrang(CoreWebView2Environment umgebung) {
        try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal; }
        catch {}
        try {
            foreach (CoreWebView2ProcessInfo info in umgebung.GetProcessInfos()) {
                try {
                    Process p = Process.GetProcessById(info.ProcessId);
                    if (p.PriorityClass != ProcessPriorityClass.AboveNormal)
                        p.PriorityClass = ProcessPriorityClass.AboveNormal;
                } catch {}
            }
        } catch {}
    }

    // Vollbild: Rahmen und Leisten weg, die Seite fuellt den ganzen
    // Monitor. Verlaesst die Seite das Vollbild, kehrt das Fenster zurueck.
    bool vollbild;
    FormBorderStyle alterRahmen;
    FormWindowState alterZustand;
    Rectangle alteLage;
    void Vollbild(bool an) {
        // The guard keeps a repeated request for the same state from overwriting the saved border,
        // state and bounds.
        if (an == vollbild) return;
        vollbild = an;
        if (an) {
            alterRahmen = this.FormBorderStyle;
            alterZustand = this.WindowState;
            alteLage = this.Bounds;
            this.FormBorderStyle = FormBorderStyle.None;
            // The state is set to normal before Bounds because a maximized window does not take
            // new bounds.
            this.WindowState = FormWindowState.Normal;
            this.Bounds = Screen.FromControl(this).Bounds;
        } else {
            this.FormBorderStyle = alterRahmen;
            this.Bounds = alteLage;
            // The state is restored last, so a window that was maximized is maximized again over
            // the bounds restored just before it.
            this.WindowState = alterZustand;
        }
    }

    // Zuletzt genutzte Groesse, Lage und Zustand (ueberlebt Beenden und
    // Neustart im Spiel).
    string LageDatei { get { return Path.Combine(ordner, "fenster.txt"); } }
    /// <summary>
    /// The file holds "x,y,w,h,max" or "x,y,w,h,normal". The rectangle is used only if it overlaps
    /// some screen's working area; for example, bounds saved on a monitor that is no longer
    /// attached keep the default. A missing or malformed file also keeps the default, and "max" is
    /// applied even when the rectangle was rejected.
    /// </summary>
    void LageLaden() {
        this.Bounds = new Rectangle(100, 100, 1600, 900);
        try {
            string[] t = File.ReadAllText(LageDatei).Split(',');
            Rectangle r = new Rectangle(
                int.Parse(t[0]), int.Parse(t[1]), int.Parse(t[2]), int.Parse(t[3]));
            foreach (Screen bs in Screen.AllScreens) {
                if (bs.WorkingArea.IntersectsWith(r)) { this.Bounds = r; break; }
            }
            if (t.Length > 4 && t[4] == "max") this.WindowState = FormWindowState.Maximized;
        } catch {}
    }
    void LageSpeichern() {
        try {
            Directory.CreateDirectory(ordner);
            // In fullscreen the bounds from before fullscreen are written; when the window is
            // maximized or minimized, RestoreBounds is written, and a minimized window is saved as
            // normal.
            Rectangle r = vollbild ? alteLage
                : (this.WindowState == FormWindowState.Normal ? this.Bounds : this.RestoreBounds);
            File.WriteAllText(LageDatei,
                r.X + "," + r.Y + "," + r.Width + "," + r.Height + "," +
                (this.WindowState == FormWindowState.Maximized ? "max" : "normal"));
        } catch {}
    }
}
