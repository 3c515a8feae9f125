using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Threading;
using System.Reflection;
using System.Diagnostics;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Jeder Test baut Fenster wie Programm.Main, ein HttpListener auf 127.0.0.1 steht fuer das Spiel.
public class FensterTests : IDisposable {
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty data folder.
    /// </summary>
    readonly string daten = Path.Combine(Path.GetTempPath(), "fenstertest_" + Guid.NewGuid().ToString("N"));
    readonly List<IDisposable> offen = new List<IDisposable>();

    public FensterTests() {
        // The tests expect Fenster to keep its files under daten, in the folder that Ordner names.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", daten);
    }
    public void Dispose() {
        foreach (IDisposable d in offen) {
            // A shown form is closed rather than disposed so that its closing logic, such as
            // saving its position, runs; Close also disposes a non-modal form.
            Form f = d as Form;
            if (f != null && !f.IsDisposed) f.Close(); else d.Dispose();
        }
        // Deletion can fail while files are still held open; leftover temp folders are accepted.
        try { Directory.Delete(daten, true); } catch {}
    }

    string Ordner { get { return Path.Combine(daten, "fendarex_live_dashboard"); } }
    void Speichern(string datei, string text) {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Ordner, datei)));
        File.WriteAllText(Path.Combine(Ordner, datei), text);
    }

    static string Adresse() {
        // Port 0 makes the system choose a free port, which is read back and released so that
        // HttpListener or Fenster can use it.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        // The trailing slash is required, because HttpListener prefixes must end with one.
        return "http://127.0.0.1:" + port + "/";
    }
    // Antwortet auf jede Anfrage mit dem Text, bis Dispose.
    IDisposable Spiel(string adresse, string text) {
        HttpListener l = new HttpListener();
        l.Prefixes.Add(adresse);
        l.Start();
        new Thread(delegate() {
            try {
                while (true) {
                    // GetContext blocks until a request arrives; once the listener is disposed it
                    // throws, the catch ends the loop, and the background flag keeps the thread
                    // from holding the test process open.
                    HttpListenerContext k = l.GetContext();
                    byte[] b = Encoding.UTF8.GetBytes(text);
                    k.Response.OutputStream.Write(b, 0, b.Length);
                    k.Response.Close();
                }
            } catch {}
        }) { IsBackground = true }.Start();
        offen.Add(l);
        return l;
    }
    Fenster Oeffnen(string adresse, bool vomSpiel) {
        Fenster f = new Fenster(adresse, vomSpiel);
        offen.Add(f);
        f.Show();
        return f;
    }
    /// <summary>
    /// DoEvents lets the window's timers and UI-thread continuations run while waiting; with a
    /// condition that is always false this serves as a pumped pause of the given seconds.
    /// </summary>
    static bool Warten(Func<bool> bis, int sekunden = 20) {
        Stopwatch uhr = Stopwatch.StartNew();
        while (!bis()) {
            if (uhr.Elapsed.TotalSeconds > sekunden) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }
    static Label Hinweis(Fenster f) { return f.Controls.OfType<Label>().Single(); }
    static WebView2 Web(Fenster f) { return f.Controls.OfType<WebView2>().Single(); }
    /// <summary>
    /// Both conditions are required, because a visible hint over correct text still counts as not
    /// showing the page.
    /// </summary>
    static bool Zeigt(Fenster f, string text) { return Web(f).Text == text && !Hinweis(f).Visible; }

    [Fact]
    public void VomSpielGestartetZeigtSpielseiteMitVorrang() {
        // The priority is process-wide and may still be raised from an earlier test, so it is
        // reset before the check.
        Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal;
        string url = Adresse();
        Spiel(url, "Live");
        Fenster f = Oeffnen(url, true);
        Assert.True(Warten(() => Zeigt(f, "Live")));
        Assert.Equal(ProcessPriorityClass.AboveNormal, Process.GetCurrentProcess().PriorityClass);
    }

    [Fact]
    public void VomNutzerOhneSpielZeigtGespeicherteWerte() {
        string url = Adresse();
        Fenster f = Oeffnen(url, false);
        // With nothing saved under offline, the user-started window can only show the hint.
        Assert.True(Warten(() => Hinweis(f).Text.StartsWith("Noch keine Werte gespeichert.")));
        Assert.True(Hinweis(f).Visible);
        f.Close();
        Speichern("offline/index.html", "Gespeichert");
        f = Oeffnen(url, false);
        Assert.True(Warten(() => Zeigt(f, "Gespeichert")));
    }

    [Fact]
    public void VomSpielVorDemServerVersuchtErneut() {
        string url = Adresse();
        Fenster f = Oeffnen(url, true);
        Assert.True(Warten(() => Web(f).CoreWebView2 != null));
        // Der erste Versuch scheitert sofort, der naechste kommt erst nach 2 s.
        Warten(() => false, 1);
        Assert.Equal("Warte auf World of Tanks ...", Hinweis(f).Text);
        Assert.True(Hinweis(f).Visible);
        Spiel(url, "Live");
        Assert.True(Warten(() => Zeigt(f, "Live")));
    }

    [Fact]
    public void WaechterSchliesstOderWechseltZuGespeichertenWerten() {
        Speichern("offline/index.html", "Gespeichert");
        string url1 = Adresse(), url2 = Adresse();
        IDisposable spiel1 = Spiel(url1, "Live"), spiel2 = Spiel(url2, "Live");
        Fenster vomSpiel = Oeffnen(url1, true), vomNutzer = Oeffnen(url2, false);
        Assert.True(Warten(() => Zeigt(vomSpiel, "Live") && Zeigt(vomNutzer, "Live")));
        // Der Waechter muss das Spiel einmal gesehen haben (ein Takt: 2 s).
        Warten(() => false, 3);
        spiel1.Dispose(); spiel2.Dispose();
        // Once both servers are gone, the game-started window closes itself while the user-started
        // one falls back to the saved page.
        Assert.True(Warten(() => vomSpiel.IsDisposed && Zeigt(vomNutzer, "Gespeichert")));
        Spiel(url2, "Wieder live");
        Assert.True(Warten(() => Zeigt(vomNutzer, "Wieder live")));
    }

    [Fact]
    public void UebergabeNimmtNurDasSpiel() {
        Speichern("offline/index.html", "Gespeichert");
        string url1 = Adresse(), url2 = Adresse();
        Spiel(url1, "Erstes");
        IDisposable spiel2 = Spiel(url2, "Zweites");
        Fenster f = Oeffnen(url1, true);
        Assert.True(Warten(() => Zeigt(f, "Erstes")));
        // Unter Mono warten die Fenster frueherer Tests noch auf das Signal und fangen je eines
        // ab, darum wird wie von weiteren Starts wiederholt uebergeben.
        Assert.True(Warten(() => { Fenster.Uebergeben(url2); return Zeigt(f, "Zweites"); }));
        // Ohne Spiel laedt das Fenster seine eigene Adresse vergeblich neu.
        spiel2.Dispose();
        // With the second server stopped, the reload fails, and because the stub sets the text
        // only on success, the old text "Zweites" remains behind the hint.
        Assert.True(Warten(() => {
            Fenster.Uebergeben("https://dashboard.fendarex/index.html");
            return Hinweis(f).Visible;
        }));
        Assert.Equal("Zweites", Web(f).Text);
    }

    [Fact]
    public void FremderHostWirdNichtGeladen() {
        // Same server under the name localhost; the window is expected to refuse it, so the text
        // must stay empty for the full 3 seconds.
        string url = Adresse().Replace("127.0.0.1", "localhost");
        Spiel(url, "Fremd");
        Fenster f = Oeffnen(url, true);
        Assert.True(Warten(() => Web(f).CoreWebView2 != null));
        Assert.False(Warten(() => Web(f).Text != "", 3));
    }

    [Fact]
    public void VollbildOhneRahmenUndZurueck() {
        string url = Adresse();
        Spiel(url, "Live");
        Fenster f = Oeffnen(url, true);
        Assert.True(Warten(() => Zeigt(f, "Live")));
        Rectangle lage = f.Bounds;
        // OnDoubleClick is protected, so reflection calls it; in the stub a double-click toggles
        // full screen.
        MethodInfo doppelklick = typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance);
        doppelklick.Invoke(Web(f), new object[] { EventArgs.Empty });
        Assert.Equal(FormBorderStyle.None, f.FormBorderStyle);
        Assert.Equal(Screen.FromControl(f).Bounds, f.Bounds);
        doppelklick.Invoke(Web(f), new object[] { EventArgs.Empty });
        Assert.Equal(FormBorderStyle.Sizable, f.FormBorderStyle);
        Assert.Equal(lage, f.Bounds);
    }

    [Fact]
    public void OhneWebView2ZeigtDerHinweisDenFehler() {
        Directory.CreateDirectory(daten);
        // A file in place of the data folder makes any subfolder creation fail; the same
        // IOException message is captured here to compare with the hint's last line.
        File.WriteAllText(Ordner, "");
        string fehler = Assert.ThrowsAny<IOException>(
            () => Directory.CreateDirectory(Path.Combine(Ordner, "WebView2"))).Message;
        Fenster f = Oeffnen(Adresse(), false);
        Assert.True(Warten(() => Hinweis(f).Text.StartsWith("Die Windows-Komponente WebView2 fehlt.\n")));
        Assert.EndsWith("\n\n" + fehler, Hinweis(f).Text);
    }

    [Fact]
    public void LageWirdGeladenUndGespeichert() {
        // The stored form is x,y,width,height,state; closing writes back the moved location with
        // the same size.
        Speichern("fenster.txt", "200,150,900,600,normal");
        Fenster f = Oeffnen(Adresse(), false);
        Assert.Equal(new Rectangle(200, 150, 900, 600), f.Bounds);
        f.Location = new Point(250, 180);
        f.Close();
        Assert.Equal("250,180,900,600,normal", File.ReadAllText(Path.Combine(Ordner, "fenster.txt")));
        Speichern("fenster.txt", "-5000,-5000,900,600,normal");
        f = Oeffnen(Adresse(), false);
        // A position far off every screen is rejected, and the window is expected to fall back to
        // 100,100 at 1600 by 900.
        Assert.Equal(new Rectangle(100, 100, 1600, 900), f.Bounds);
    }
}
