/*
 * Hosts a borderless WinForms window filled by a WebView2 control that shows pages from a virtual
 * host, and bridges script calls from those pages to .NET handlers. The constructor reads the
 * config text from the package, sizes the form and keeps it invisible. The Load event runs
 * Starten, which shows an optional splash, sets up WebView2, injects the bridge script into every
 * document and navigates to index.html or uninstall.html, depending on whether the uninstall info
 * file exists beside the executable. Every page call arrives as a JSON string with id, fn and
 * args, and the reply goes back with the same id. AufNachricht passes installieren and
 * uninstall-tun to LangeAufgabe on a worker thread and answers all other calls through Behandeln
 * on the UI thread. Once navigation completes, the window is resized until the page sees the
 * target size, its corners are clipped, and it becomes visible when the splash minimum time has
 * passed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace IxnoNor
{
    /// <summary>
    /// Das Installer-Fenster: randlos, gerundet, zentriert und mit derselben
    /// Seite wie die Electron-Version.
    /// </summary>
    internal sealed class Hauptfenster : Form
    {
        /// <summary>
        /// Inhalte.Bedienen registers this host name, and the Navigate URL in Starten uses it. The
        /// WURZEL literal inside BrueckenSkript repeats it, so both must be changed together.
        /// </summary>
        private const string VirtuellerHost = "lanvedor.installer";

        /// <summary>
        /// Runs before every document. ruf gives each call the next id from an increasing counter,
        /// parks its resolve and reject functions in offen, and posts {id, fn, args} as a string.
        /// The message listener settles the promise with the matching id and removes it; replies
        /// with an unknown id are ignored. Messages whose ereignis is 'fortschritt' skip this
        /// pairing and go to every callback registered through aufFortschritt. The fn strings here
        /// must match the case labels in Behandeln and the checks in AufNachricht and LangeAufgabe.
        /// </summary>
        private const string BrueckenSkript = @"
(function () {
  var offen = {}, laufend = 0, fortschrittHandler = [];
  function ruf(fn) {
    var args = Array.prototype.slice.call(arguments, 1);
    return new Promise(function (ok, fehler) {
      var id = ++laufend;
      offen[id] = { ok: ok, fehler: fehler };
      window.chrome.webview.postMessage(JSON.stringify({ id: id, fn: fn, args: args }));
    });
  }
  window.chrome.webview.addEventListener('message', function (e) {
    var m = typeof e.data === 'string' ? JSON.parse(e.data) : e.data;
    if (m.ereignis === 'fortschritt') {
      for (var i = 0; i < fortschrittHandler.length; i++) { fortschrittHandler[i](m.daten); }
      return;
    }
    var w = offen[m.id];
    if (!w) { return; }
    delete offen[m.id];
    if (m.fehler) { w.fehler(new Error(m.fehler)); } else { w.ok(m.wert); }
  });
  // Die Electron-Engine hat die Bildpfade im Hauptprozess zu file:// -Adressen
  // umgeschrieben (hintergrund -> hintergrundUrl usw.). Hier passiert dasselbe,
  // nur gegen den virtuellen Host - und in JavaScript, weil das die
  // verschachtelten Element- und Banner-Listen viel einfacher durchlaeuft.
  var WURZEL = 'https://lanvedor.installer/';
  function bildUrl(p) {
    if (!p) { return undefined; }
    p = String(p);
    if (/^(https?|data|blob|file):/i.test(p)) { return p; }
    if (/^[A-Za-z]:[\\/]/.test(p) || /^\\\\/.test(p)) { return 'file:///' + p.replace(/\\/g, '/'); }
    return WURZEL + p.replace(/\\/g, '/').replace(/^\/+/, '');
  }
  function anreichern(cfg) {
    if (!cfg || typeof cfg !== 'object') { return cfg; }
    if (cfg.hintergrund) { cfg.hintergrundUrl = bildUrl(cfg.hintergrund); }
    if (cfg.logo) { cfg.logoUrl = bildUrl(cfg.logo); }
    ['sprache1Flagge', 'sprache2Flagge', 'sprache3Flagge'].forEach(function (k) {
      if (cfg[k]) { cfg[k + 'Url'] = bildUrl(cfg[k]); }
    });
    ['elemente', 'banner'].forEach(function (topf) {
      if (!cfg[topf]) { return; }
      Object.keys(cfg[topf]).forEach(function (k) {
        (cfg[topf][k] || []).forEach(function (x) { if (x && x.bild) { x.bildUrl = bildUrl(x.bild); } });
      });
    });
    return cfg;
  }

  window.api = {
    config:              function ()          { return ruf('config').then(anreichern); },
    splashInfo:          function ()          { return ruf('splash-info'); },
    ordnerWaehlen:       function (start)     { return ruf('ordner-waehlen', start); },
    ordnerListe:         function (pfad)      { return ruf('ordner-liste', pfad || ''); },
    ordnerAnlegen:       function (b, n)      { return ruf('ordner-anlegen', b, n); },
    installieren:        function (ziel, opt) { return ruf('installieren', ziel, opt); },
    readmeOeffnen:       function (ziel)      { return ruf('readme-oeffnen', ziel); },
    readmeText:          function (ziel)      { return ruf('readme-text', ziel); },
    starten:             function (ziel)      { return ruf('starten', ziel); },
    minimieren:          function ()          { return ruf('minimieren'); },
    beenden:             function ()          { return ruf('beenden'); },
    oeffnen:             function (ziel, art) { return ruf('oeffnen', ziel, art); },
    aufFortschritt:      function (cb)        { fortschrittHandler.push(cb); },
    uninstallInfo:       function ()          { return ruf('uninstall-info'); },
    programmLaeuft:      function ()          { return ruf('programm-laeuft'); },
    programmSchliessen:  function ()          { return ruf('programm-schliessen'); },
    uninstallTun:        function (feedback)  { return ruf('uninstall-tun', feedback); },
    uninstallSchliessen: function ()          { return ruf('uninstall-schliessen'); }
  };
})();
";

        internal static readonly Color SchluesselFarbe = Color.FromArgb(255, 0, 255);

        /// <summary>
        /// Starten sets the splash and its start time. HauptfensterZeigen measures the elapsed time
        /// from _splashStart and closes the splash, then clears it to null in its timer tick.
        /// </summary>
        private SplashFenster _splash;
        private DateTime _splashStart;

        /// <summary>
        /// Logical target client size taken from the config. OnHandleCreated scales it,
        /// AnSeiteAusrichten compares the page's innerWidth/innerHeight against it, and
        /// EckenFormSetzen divides the real width by it to get its scale factor.
        /// </summary>
        private int _sollBreite;
        private int _sollHoehe;

        private readonly WebView2 _web;
        private readonly string _basis;
        private readonly string _seiten;
        private readonly string _config;
        /// <summary>
        /// True when the uninstall info file lies beside the executable; it then selects
        /// uninstall.html, the uninstall splash time key and the uninstall actions.
        /// </summary>
        private readonly bool _uninstallModus;
        private readonly Paket _paket;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Bildschirm.Skaliert takes the window handle, so this step can only run once the
            // handle exists. It replaces the unscaled size set in the constructor, and the form is
            // recentred for the new size.
            ClientSize = Bildschirm.Skaliert(Handle, _sollBreite, _sollHoehe);
            CenterToScreen();
        }

        public Hauptfenster()
        {
            _basis    = Path.GetDirectoryName(Application.ExecutablePath);
            _seiten   = Path.Combine(_basis, "seiten");
            // The package must be opened before _config is read from it, and _config must be read
            // before the size and title lookups below. A missing config.json leaves _config as "",
            // so every later lookup gets a non-null string.
            _paket = Paket.Oeffnen(Application.ExecutablePath, _basis);
            _config = _paket.Text("config.json") ?? "";
            // Der Deinstaller ist derselbe Host, nur mit anderer Seite.
            _uninstallModus = File.Exists(Path.Combine(_basis, ".lanvedor-uninstall.json"));

            // 736 x 464 applies when the config has no fensterBreite or fensterHoehe.
            _sollBreite = Json.Zahl(_config, "fensterBreite",  736);
            _sollHoehe  = Json.Zahl(_config, "fensterHoehe",   464);

            // AutoScaleMode.None keeps WinForms from rescaling the form by itself; only
            // OnHandleCreated and AnSeiteAusrichten change the size.
            AutoScaleMode   = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition   = FormStartPosition.CenterScreen;
            ClientSize      = new System.Drawing.Size(_sollBreite, _sollHoehe);
            MaximizeBox     = false;
            MinimizeBox     = false;
            ShowInTaskbar   = true;
            // The title falls back to "Setup" when the config has no produkt.
            Text = Json.Text(_config, "produkt") ?? "Setup";
            BackColor = Color.Black;

            // Das eingebettete Symbol vor dem ersten Zeigen setzen:
            // kein Blitz mit dem Host-Standard-Icon.
            try
            {
                // The icon comes from the executable's own file. Any exception is swallowed, so
                // the form keeps its default icon.
                var icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (icon != null) Icon = icon;
            }
            catch { /* kein Icon, kein Fehler */ }

            // DefaultBackgroundColor is Transparent, so areas the page has not painted show the
            // form's black BackColor.
            _web = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = Color.Transparent,
            };
            Controls.Add(_web);

            // Sichtbar wird das Fenster erst, wenn die Seite geladen ist.
            // Davor bliebe auf langsamen Rechnern kurz die rohe WebView2-Seite zu sehen.
            Opacity = 0;

            // Starten runs on Load, after the handle exists, so the scaled size from
            // OnHandleCreated is already in place when the page is first measured.
            Load += async (s, e) => await Starten();
        }

        /// <summary>Diagnose-Schalter: nach dem Laden wird diagnose.json geschrieben und das Fenster geschlossen.</summary>
        public bool DiagnoseModus { get; set; }

        /// <summary>
        /// Runde Ecken ueber die Fensterregion. Ein Radius von 0 oder weniger
        /// laesst das Fenster rechteckig.
        /// </summary>
        private void EckenFormSetzen()
        {
            try
            {
                // The default radius is 14. A value of zero or less also disposes and removes any
                // earlier region.
                int radius = Json.Zahl(_config, "fensterRadius", 14);
                if (radius <= 0) { if (Region != null) { Region.Dispose(); Region = null; } return; }

                // Logischer Radius mal Skalierung (echte ClientSize gegen den Sollwert).
                double f = _sollBreite > 0 ? (double)ClientSize.Width / _sollBreite : 1.0;
                // Example: radius 14, target width 736, real width 920 gives f = 1.25 and a
                // diameter of round(14 * 1.25 * 2) = 35.
                int durchmesser = (int)Math.Round(radius * f * 2);
                int b = ClientSize.Width, h = ClientSize.Height;
                // The diameter is clamped to the range 2 to the shorter side, so the four arcs
                // always fit inside the client area. For example, a computed 1 becomes 2.
                if (durchmesser < 2 || durchmesser > Math.Min(b, h))
                    durchmesser = Math.Max(2, Math.Min(durchmesser, Math.Min(b, h)));

                using (var pfad = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    // Four quarter arcs, starting at the top left and going clockwise. AddArc and
                    // CloseFigure join them with the straight edges.
                    pfad.AddArc(0,                0,                  durchmesser, durchmesser, 180, 90);
                    pfad.AddArc(b - durchmesser,  0,                  durchmesser, durchmesser, 270, 90);
                    pfad.AddArc(b - durchmesser,  h - durchmesser,    durchmesser, durchmesser,   0, 90);
                    pfad.AddArc(0,                h - durchmesser,    durchmesser, durchmesser,  90, 90);
                    pfad.CloseFigure();
                    // The new region is assigned before the old one is disposed, so the form never
                    // holds a disposed region.
                    var alt = Region; Region = new System.Drawing.Region(pfad);
                    if (alt != null) alt.Dispose();
                }
            }
            catch { /* Form bleibt rechteckig: schlechter Anblick, aber nicht falsch */ }
        }

        /// <summary>
        /// Misst die Seitengroesse nach und zieht die ClientSize nach, bis die Seite
        /// die Sollgroesse sieht (hoechstens dreimal).
        /// </summary>
        private async Task AnSeiteAusrichten(Microsoft.Web.WebView2.Core.CoreWebView2 kern)
        {
            // At most three passes, so a page that never matches cannot loop forever.
            for (var versuch = 0; versuch < 3; versuch++)
            {
                try
                {
                    // ExecuteScriptAsync returns its result as JSON text, so the numbers are
                    // parsed with the invariant culture.
                    var breiteText = await kern.ExecuteScriptAsync("window.innerWidth");
                    var hoeheText = await kern.ExecuteScriptAsync("window.innerHeight");
                    double breite, hoehe;
                    if (double.TryParse(breiteText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out breite)
                        && double.TryParse(hoeheText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out hoehe)
                        && breite > 0 && hoehe > 0
                        && (Math.Abs(breite - _sollBreite) >= 1 || Math.Abs(hoehe - _sollHoehe) >= 1))
                    {
                        // The size is corrected in proportion. Example: the client is 736 wide but
                        // the page reports 589, so the new width is round(736 * 736 / 589) = 920.
                        var soll = new System.Drawing.Size(
                            (int)Math.Round(ClientSize.Width  * _sollBreite / breite),
                            (int)Math.Round(ClientSize.Height * _sollHoehe  / hoehe));
                        if (soll != ClientSize)
                        {
                            ClientSize = soll;
                            CenterToScreen();
                            // The short pause gives the page time to lay out at the new size
                            // before it is measured again.
                            await Task.Delay(120);
                            continue;
                        }
                    }
                    // The loop ends when both sides match within 1 px, when parsing fails, or when
                    // the computed size equals the current one. A script failure also ends it,
                    // through the catch.
                    break;
                }
                catch { break; }
            }
        }

        private static string Datei(string pfad)
        {
            try
            {
                // Any read failure returns "", which the uninstall-info case turns into null.
                return File.ReadAllText(pfad, Encoding.UTF8);
            }
            catch { return ""; }
        }

        /// <summary>Seite und Wirt getrennt vermessen und nach diagnose.json schreiben.</summary>
        private async Task Diagnose(Microsoft.Web.WebView2.Core.CoreWebView2 kern)
        {
            // The 1.5 s wait lets fonts and page scripts settle before anything is measured.
            await Task.Delay(1500);
            string seite;
            try
            {
                seite = await kern.ExecuteScriptAsync(@"
(function () {
  function box(id) {
    var el = document.getElementById(id);
    if (!el) { return null; }
    var r = el.getBoundingClientRect();
    var s = getComputedStyle(el);
    return { id: id, x: Math.round(r.x), y: Math.round(r.y),
             b: Math.round(r.width), h: Math.round(r.height),
             font: s.fontFamily, groesse: s.fontSize, sichtbar: s.display };
  }
  var geladen = [];
  try { document.fonts.forEach(function (f) { geladen.push(f.family + ' [' + f.status + ']'); }); } catch (e) {}
  var cfgSchriften = [];
  try { if (window.cfg && cfg.schriften) { cfg.schriften.forEach(function (f) { cfgSchriften.push(f.name); }); } } catch (e) {}
  return JSON.stringify({
    bruecke: Object.keys(window.api || {}).sort(),
    ordnerDialog: {
      modal:   !!document.getElementById('ordnerModal'),
      frage:   !!document.getElementById('frageModal'),
      pickDir: typeof window.pickDir === 'function'
    },
    fenster:  { b: window.innerWidth, h: window.innerHeight, dpr: window.devicePixelRatio },
    schriftenGeladen: geladen,
    schriftenInConfig: cfgSchriften,
    elemente: ['langTitel', 'langRow', 'langBtn1', 'langBtn2'].map(box).filter(Boolean),
    freieElemente: document.querySelectorAll('.win .elemente .el').length
  }, null, 2);
})();");
                try
                {
                    var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                    // The script already returns a JSON.stringify string, and ExecuteScriptAsync
                    // encodes it as JSON once more. Deserializing once recovers the plain text; if
                    // the result is not a string, the original text stays.
                    var obj = ser.DeserializeObject(seite) as string;
                    if (obj != null) seite = obj;
                }
                catch { }
            }
            catch (Exception ex) { seite = "\"FEHLER: " + ex.Message + "\""; }

            string wirt;
            try
            {
                // The host values are put together by hand as JSON-like text and written together
                // with the page text.
                wirt =
                    "{\n  \"GetDpiForWindow\": " + Bildschirm.Dpi(Handle) + ",\n" +
                    "  \"DeviceDpi\": " + GeraeteDpi() + ",\n" +
                    "  \"ClientSize\": \"" + ClientSize.Width + "x" + ClientSize.Height + "\",\n" +
                    "  \"Soll\": \"" + _sollBreite + "x" + _sollHoehe + "\",\n" +
                    "  \"DpiBewusstsein\": \"" + Bildschirm.BewusstseinName() + "\"\n}";
                File.WriteAllText(Path.Combine(_basis, "diagnose.json"),
                    "== Wirt ==\n" + wirt + "\n\n== Seite ==\n" + seite, Encoding.UTF8);
            }
            catch { }
            // Close is queued through BeginInvoke, so it runs after the current
            // NavigationCompleted handler has returned.
            BeginInvoke((Action)(() => Close()));
        }

        /// <summary>DeviceDpi; Monos Windows Forms kennt es nicht, dort gilt die DPI des Fensters.</summary>
        private int GeraeteDpi()
        {
            // DeviceDpi is read in its own method, so a missing member shows up as a
            // MissingMethodException at this call and can be caught here.
            try { return DeviceDpiLesen(); }
            catch (MissingMethodException) { return Bildschirm.Dpi(Handle); }
        }

        /// <summary>
        /// NoInlining keeps the DeviceDpi reference out of GeraeteDpi. Otherwise the failure would
        /// occur when GeraeteDpi itself is compiled, outside the try.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private int DeviceDpiLesen() { return DeviceDpi; }

        /// <summary>Splash weg, Hauptfenster sichtbar.</summary>
        private void HauptfensterZeigen(Konfig cfg)
        {
            // Vorsplash mindestens so lange zeigen, wie die Konfiguration verlangt.
            int warte = 0;
            // When vorSplashReal is true there is no minimum time, and warte stays 0.
            if (!cfg.Bool("vorSplashReal", false))
            {
                // The uninstall mode has its own key for the minimum splash time.
                string k = _uninstallModus ? "vorSplashMinSekUn" : "vorSplashMinSek";
                double sek;
                // A missing or unreadable value gives 1.2 s.
                if (!(double.TryParse(cfg.Text(k, ""),
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out sek))) sek = 1.2;
                // The value is clamped to 0 to 60 s. For example, "2.5" gives 2500 ms, "-1" gives
                // 0 and "90" gives 60000.
                warte = (int)(Math.Max(0, Math.Min(60.0, sek)) * 1000);
            }
            int rest = 0;
            // The remaining wait only counts when a splash was actually shown. Example: warte 1200
            // with a splash shown 800 ms ago leaves 400 ms.
            if (_splash != null && _splashStart != default(DateTime))
                rest = warte - (int)(DateTime.UtcNow - _splashStart).TotalMilliseconds;
            if (rest < 0) rest = 0;

            // A WinForms Timer needs an interval of at least 1, so a rest of 0 becomes 1 ms. The
            // tick runs on the UI thread.
            var uhr = new System.Windows.Forms.Timer { Interval = Math.Max(1, rest) };
            uhr.Tick += (s, e) =>
            {
                // The timer is stopped and disposed on its first tick, so it fires only once.
                uhr.Stop(); uhr.Dispose();
                if (_splash != null) { try { _splash.Close(); _splash.Dispose(); } catch { } _splash = null; }
                // Opacity was 0 since the constructor; the window only becomes visible here.
                Opacity = 1;
                try { Activate(); } catch { }
            };
            uhr.Start();
        }

        private async Task Starten()
        {
            // Vorsplash sofort zeigen, noch vor der WebView2-Initialisierung.
            var cfgK = Konfig.AusText(_config);
            // The splash is on unless vorSplashAn is false.
            if (cfgK.Bool("vorSplashAn", true))
            {
                // The start time is taken before the splash is built, so building it counts toward
                // the minimum time.
                _splashStart = DateTime.UtcNow;
                try
                {
                    _splash = new SplashFenster(_basis, _config, _uninstallModus, cfgK, _paket);
                    _splash.Show();
                    // DoEvents lets the splash paint before the awaits below, which can take a
                    // while.
                    Application.DoEvents();
                }
                catch { _splash = null; }
            }

            // WebView2 keeps its user data in a fixed folder under the temp path, which every run
            // of the installer reuses.
            var umgebung = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                null,
                Path.Combine(Path.GetTempPath(), "LANVEDOR-Installer-WebView"),
                null);
            await _web.EnsureCoreWebView2Async(umgebung);
            var kern = _web.CoreWebView2;

            // Context menus, devtools, status bar, zoom and browser keys are switched off, so the
            // page acts like a fixed dialog.
            kern.Settings.AreDefaultContextMenusEnabled = false;
            kern.Settings.AreDevToolsEnabled            = false;
            kern.Settings.IsStatusBarEnabled            = false;
            kern.Settings.IsZoomControlEnabled          = false;
            kern.Settings.AreBrowserAcceleratorKeysEnabled = false;

            // Bedienen is set up before Navigate, so the first request to the virtual host can
            // already be answered.
            Inhalte.Bedienen(kern, VirtuellerHost, _paket, _basis);

            // Electron legt window.api in die Seite, bevor die Seite laeuft. Hier passiert
            // dasselbe: der Aufruf geht dauerhaft in jedes Dokument, das geladen wird.
            // window.__lanvedorUninstall steht vor der Bruecke.
            await kern.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.__lanvedorUninstall = " + (_uninstallModus ? "true" : "false") + ";\n" + BrueckenSkript);

            // The handler is attached before navigation, so no early call from the page is lost.
            kern.WebMessageReceived += AufNachricht;

            // NavigationCompleted fires on every navigation, so resizing, corner clipping and the
            // reveal run again each time. After the first reveal, _splash is null and the timer
            // waits 1 ms.
            kern.NavigationCompleted += async (s2, e2) =>
            {
                await AnSeiteAusrichten(kern);
                EckenFormSetzen();
                if (DiagnoseModus) { await Diagnose(kern); return; }   // schliesst selbst
                HauptfensterZeigen(cfgK);
            };

            // Chooses between the install page and the uninstall page.
            var seite = _uninstallModus ? "uninstall.html" : "index.html";
            kern.Navigate("https://" + VirtuellerHost + "/seiten/" + seite);
        }

        private void AufNachricht(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string text;
            // TryGetWebMessageAsString throws for messages that are not strings. The bridge always
            // sends strings, and any other message is dropped without a reply.
            try { text = e.TryGetWebMessageAsString(); }
            catch { return; }

            var nachricht = Konfig.AusText(text);
            // The id is read as a number, with 0 as the default, and kept as text, because
            // Antworten puts it into the reply unquoted.
            string id = nachricht.Zahl("id", 0).ToString();
            string fn = nachricht.Text("fn", "");
            object[] args = nachricht.Argumente();

            // These two calls block for a long time, so they run on a worker thread. Their result
            // or error is passed back through BeginInvoke, because CoreWebView2 may only be used
            // on the UI thread.
            if (fn == "installieren" || fn == "uninstall-tun")
            {
                // Lange Aufgaben laufen im Hintergrund, die Antwort geht zurueck in den UI-Thread.
                Task.Run(() =>
                {
                    try
                    {
                        string wert = LangeAufgabe(fn, args);
                        BeginInvoke((Action)(() => Antworten(id, wert, null)));
                    }
                    catch (Exception ex)
                    {
                        string fehler = ex.Message;
                        BeginInvoke((Action)(() => Antworten(id, null, fehler)));
                    }
                });
                return;
            }

            // Every other call is answered at once. Any exception becomes fehler, which rejects
            // the page's promise.
            try { Antworten(id, Behandeln(fn, args), null); }
            catch (Exception ex) { Antworten(id, null, ex.Message); }
        }

        private string LangeAufgabe(string fn, object[] args)
        {
            if (fn == "installieren")
            {
                string ziel = Arg(args, 0);
                Konfig optionen = ArgObjekt(args, 1);
                var installation = new Installation(Konfig.AusText(_config), _basis, _paket,
                    (proz, datei) => { BeginInvoke((Action)(() => Fortschritt(proz, datei))); });
                // Ausfuehren blocks until it is done. An exception from it reaches the catch in
                // AufNachricht and comes back as fehler.
                installation.Ausfuehren(ziel, optionen);
                return "true";
            }

            // Any fn other than installieren ends up here; AufNachricht only sends uninstall-tun
            // this way.
            var info = Konfig.AusDatei(Path.Combine(_basis, ".lanvedor-uninstall.json"));
            // The first argument is the feedback value from uninstallTun.
            Deinstallation.Tun(info, ArgBool(args, 0));
            return "true";
        }

        private void Antworten(string id, string wertAlsJson, string fehler)
        {
            // wertAlsJson is inserted as it is, so it must already be valid JSON. Behandeln
            // therefore returns "true", "null" or Maskieren output. Example: id 7 with wert "true"
            // gives {"id":7,"wert":true,"fehler":null}.
            string json = "{\"id\":" + id + ",\"wert\":" + (wertAlsJson ?? "null") +
                          ",\"fehler\":" + (fehler == null ? "null" : Json.Maskieren(fehler)) + "}";
            // A failed post is ignored, and the page's promise then gets no answer.
            try { _web.CoreWebView2.PostWebMessageAsJson(json); }
            catch { }
        }

        private void Fortschritt(int prozent, string datei)
        {
            // The shape matches the bridge listener: ereignis is 'fortschritt' and daten is passed
            // to every callback. There is no id, so no promise is settled.
            string json = "{\"ereignis\":\"fortschritt\",\"daten\":{\"proz\":" + prozent +
                          ",\"datei\":" + Json.Maskieren(datei) + "}}";
            try { _web.CoreWebView2.PostWebMessageAsJson(json); }
            catch { }
        }

        private string Behandeln(string fn, object[] args)
        {
            switch (fn)
            {
                case "config":
                case "splash-info":
                    // Both calls return the same raw config text, with "{}" when it is empty, so
                    // the page always gets an object. The bridge adds the image URLs only for
                    // config.
                    return string.IsNullOrEmpty(_config) ? "{}" : _config;
                case "minimieren":
                    WindowState = FormWindowState.Minimized;
                    return "true";
                case "beenden":
                    // Close is deferred, so the reply is posted before the window goes away.
                    BeginInvoke(new Action(Close));
                    return "true";
                case "uninstall-schliessen":
                {
                    var info = Konfig.AusDatei(Path.Combine(_basis, ".lanvedor-uninstall.json"));
                    // When the info file has no installDir, the folder of the executable is used
                    // instead.
                    string ordner = info.Text("installDir", "");
                    if (string.IsNullOrEmpty(ordner)) ordner = _basis;
                    Deinstallation.OrdnerloeschungEinplanen(ordner);
                    BeginInvoke(new Action(Close));
                    return "true";
                }
                case "ordner-waehlen":
                    // String results are wrapped by Maskieren to make a JSON string literal. A
                    // cancelled dialog gives "".
                    return Json.Maskieren(OrdnerWaehlen(Arg(args, 0)));
                case "ordner-liste":
                    // OrdnerListe already returns a JSON array, so it is not masked.
                    return OrdnerListe(Arg(args, 0));
                case "ordner-anlegen":
                    return Json.Maskieren(OrdnerAnlegen(Arg(args, 0), Arg(args, 1)));
                case "readme-text":
                    return Json.Maskieren(ReadmeText(Arg(args, 0)));
                case "starten":
                    ProgrammStarten(Arg(args, 0));
                    return "true";
                case "readme-oeffnen":
                    ReadmeOeffnen(Arg(args, 0));
                    return "true";
                case "oeffnen":
                    Oeffnen(Arg(args, 0));
                    return "true";
                case "uninstall-info":
                {
                    string text = Datei(Path.Combine(_basis, ".lanvedor-uninstall.json"));
                    // The file text goes to the page unchanged as JSON. A missing or blank file
                    // gives null.
                    return string.IsNullOrWhiteSpace(text) ? "null" : text;
                }
                case "programm-laeuft":
                    return ProgrammLaeuft() ? "true" : "false";
                case "programm-schliessen":
                    ProgrammSchliessen();
                    return "true";
                default:
                    // An unknown fn throws, and AufNachricht turns that into a rejected promise.
                    throw new InvalidOperationException("Unbekannter Aufruf: " + fn);
            }
        }

        private static string Arg(object[] args, int i)
        {
            // A missing index or a null argument gives "", so callers never receive null.
            if (args == null || i >= args.Length || args[i] == null) return "";
            return Convert.ToString(args[i]);
        }

        private static bool ArgBool(object[] args, int i)
        {
            if (args == null || i >= args.Length || args[i] == null) return false;
            // Accepts a real bool or the text "true" in any case; everything else is false.
            if (args[i] is bool) return (bool)args[i];
            return string.Equals(Convert.ToString(args[i]), "true", StringComparison.OrdinalIgnoreCase);
        }

        private static Konfig ArgObjekt(object[] args, int i)
        {
            if (args == null || i >= args.Length) return new Konfig();
            // Only a Dictionary<string, object> argument becomes a Konfig with values. Anything
            // else, including a missing argument, gives an empty Konfig.
            var werte = args[i] as Dictionary<string, object>;
            return werte != null ? new Konfig(werte) : new Konfig();
        }

        private static string Aufloesen(string p)
        {
            return Wege.Aufloesen(p);
        }

        /// <summary>Laufwerke (leerer Pfad) oder sichtbare Unterordner als JSON-Liste.</summary>
        private static string OrdnerListe(string pfad)
        {
            var sb = new StringBuilder("[");
            bool erstes = true;
            // erstes controls the commas. Two entries give [{"name":..,"pfad":..},{...}].
            Action<string, string> eintrag = (name, p) =>
            {
                if (!erstes) sb.Append(',');
                erstes = false;
                sb.Append("{\"name\":").Append(Json.Maskieren(name))
                  .Append(",\"pfad\":").Append(Json.Maskieren(p)).Append('}');
            };

            try
            {
                // A blank path lists the drives instead of folders.
                if (string.IsNullOrWhiteSpace(pfad))
                {
                    foreach (var laufwerk in DriveInfo.GetDrives())
                    {
                        try
                        {
                            // Drives that are not ready are skipped, because reading VolumeLabel
                            // on them throws. An error on one drive only skips that drive.
                            if (!laufwerk.IsReady) continue;
                            string bezeichnung = string.IsNullOrWhiteSpace(laufwerk.VolumeLabel)
                                ? laufwerk.DriveType.ToString()
                                : laufwerk.VolumeLabel;
                            // With no label, the drive type is shown instead. For example, C:\
                            // gives "C:  (Fixed)".
                            eintrag(laufwerk.Name.TrimEnd('\\') + "  (" + bezeichnung + ")", laufwerk.RootDirectory.FullName);
                        }
                        catch { }
                    }
                }
                else
                {
                    // Bis zum naechsten vorhandenen Ordner hochgehen.
                    string ordner = Wege.Aufloesen(pfad);
                    // Example: D:\A\B\C does not exist, so the loop tries D:\A\B, then D:\A, and
                    // so on. The listing shows the nearest folder that exists.
                    while (!string.IsNullOrEmpty(ordner) && !Directory.Exists(ordner))
                    {
                        string eltern = Path.GetDirectoryName(ordner);
                        // The root has no parent, so the loop stops there instead of running
                        // forever.
                        if (string.IsNullOrEmpty(eltern) || eltern == ordner) break;
                        ordner = eltern;
                    }

                    if (Directory.Exists(ordner))
                    {
                        var liste = new List<string>(Directory.GetDirectories(ordner));
                        // Sorted ignoring case, so the listing order is stable.
                        liste.Sort(StringComparer.OrdinalIgnoreCase);
                        foreach (var unter in liste)
                        {
                            try
                            {
                                var attribute = File.GetAttributes(unter);
                                // Hidden and system folders are left out. An attribute read that
                                // fails only skips that entry.
                                if ((attribute & FileAttributes.Hidden) != 0 || (attribute & FileAttributes.System) != 0) continue;
                                eintrag(Path.GetFileName(unter), unter);
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }

            // After any failure the partial or empty list is still closed with "]".
            return sb.Append(']').ToString();
        }

        private static string OrdnerAnlegen(string basis, string name)
        {
            try
            {
                // A blank base folder or name gives "".
                if (string.IsNullOrWhiteSpace(basis) || string.IsNullOrWhiteSpace(name)) return "";
                // Characters that are not allowed in file names are removed, so the name stays a
                // single path segment. Example: "Neu/Ordner?" becomes "NeuOrdner".
                foreach (char c in Path.GetInvalidFileNameChars())
                    name = name.Replace(c.ToString(), "");
                name = name.Trim();
                // A name that is empty after cleaning gives "".
                if (name.Length == 0) return "";

                string neu = Path.Combine(Wege.Aufloesen(basis), name);
                // CreateDirectory does not fail when the folder already exists. The full path is
                // returned so the page can select it.
                Directory.CreateDirectory(neu);
                return neu;
            }
            catch { return ""; }
        }

        private string OrdnerWaehlen(string start)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Installationsordner wählen";
                string pfad = Aufloesen(start);
                if (!string.IsNullOrEmpty(pfad)) dialog.SelectedPath = pfad;
                // The dialog is modal to this window and runs on the UI thread during the message
                // handler. Cancel gives "".
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : "";
            }
        }

        private void ProgrammStarten(string ziel)
        {
            string exe = Json.Text(_config, "startNachInstall");
            // Nothing happens when there is no startNachInstall or the file is not in the target
            // folder.
            if (string.IsNullOrEmpty(exe)) return;
            string pfad = Path.Combine(Aufloesen(ziel), exe);
            if (!File.Exists(pfad)) return;
            try
            {
                Process.Start(new ProcessStartInfo(pfad)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(pfad)
                });
            }
            catch { }
            // The installer closes after trying to start the program, even when Process.Start
            // threw.
            BeginInvoke(new Action(Close));
        }

        private void ReadmeOeffnen(string ziel)
        {
            string name = Json.Text(_config, "readmeDatei");
            // The default name is README.txt.
            if (string.IsNullOrEmpty(name)) name = "README.txt";

            string pfad = Path.Combine(Aufloesen(ziel ?? ""), name);
            // The installed copy is preferred; the package is only used before installation.
            if (File.Exists(pfad)) { Oeffnen(pfad); return; }

            // Noch nicht installiert: aus dem Paket in den Temp-Ordner legen und dort oeffnen.
            byte[] inhalt = ReadmeAusPaket(name);
            if (inhalt == null) return;
            try
            {
                string temp = Path.Combine(Path.GetTempPath(), name);
                // The file is written under its own name directly in the temp folder, which
                // replaces any earlier copy there.
                File.WriteAllBytes(temp, inhalt);
                Oeffnen(temp);
            }
            catch { }
        }

        private byte[] ReadmeAusPaket(string name)
        {
            // The package is searched in the order extras/, payload/, then root, and the first hit
            // wins.
            foreach (var eintrag in new[] { "extras/" + name, "payload/" + name, name })
            {
                var bytes = _paket.Lesen(eintrag);
                if (bytes != null) return bytes;
            }
            return null;
        }

        private string ReadmeText(string ziel)
        {
            string name = Json.Text(_config, "readmeDatei");
            if (string.IsNullOrEmpty(name)) name = "README.txt";

            byte[] bytes = null;
            string pfad = Path.Combine(Aufloesen(ziel ?? ""), name);
            if (File.Exists(pfad))
            {
                try { bytes = File.ReadAllBytes(pfad); }
                catch { }
            }
            // If the installed file is missing or cannot be read, the packaged copy is used.
            if (bytes == null) bytes = ReadmeAusPaket(name);
            if (bytes == null) return "";

            if (!name.EndsWith(".rtf", StringComparison.OrdinalIgnoreCase))
                return new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF');
            // RTF is read as ISO-8859-1, so every byte maps to one character unchanged before
            // RichTextBox parses it.
            return RtfZuText(Encoding.GetEncoding("iso-8859-1").GetString(bytes));
        }

        private static string RtfZuText(string rtf)
        {
            using (var box = new RichTextBox())
            {
                try
                {
                    box.Rtf = rtf;
                    return box.Text;
                }
                catch { return rtf; }
            }
        }

        private static void Oeffnen(string pfad)
        {
            string voll = Aufloesen(pfad);
            if (string.IsNullOrEmpty(voll)) return;
            // With UseShellExecute the file opens in the program Windows associates with it.
            try { Process.Start(new ProcessStartInfo(voll) { UseShellExecute = true }); }
            catch { }
        }

        private string ProgrammName()
        {
            // exeQuelle is preferred. Example: "bin\Spiel.exe" gives "Spiel", the form
            // GetProcessesByName expects.
            string exe = Json.Text(_config, "exeQuelle") ?? Json.Text(_config, "startNachInstall") ?? "";
            return Path.GetFileNameWithoutExtension(exe);
        }

        private bool ProgrammLaeuft()
        {
            string name = ProgrammName();
            if (string.IsNullOrEmpty(name)) return false;
            // Any failure while searching counts as not running.
            try { return Process.GetProcessesByName(name).Length > 0; }
            catch { return false; }
        }

        private void ProgrammSchliessen()
        {
            string name = ProgrammName();
            if (string.IsNullOrEmpty(name)) return;
            try
            {
                foreach (var prozess in Process.GetProcessesByName(name))
                {
                    // A process that cannot be killed is skipped, and the others are still tried.
                    try { prozess.Kill(); }
                    catch { }
                }
            }
            catch { }
        }
    }
}
