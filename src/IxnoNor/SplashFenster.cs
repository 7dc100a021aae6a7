/*
 * Shows a borderless, topmost splash window that loads vorsplash.html from the virtual host
 * lanvedor.installer inside WebView2. The constructor fixes the design size from the config,
 * OnHandleCreated scales it to the monitor's DPI and rounds the corners, and the Load handler then
 * starts WebView2. A script registered before navigation exposes the config and the uninstall flag
 * to the page and defines window.api.splashInfo, which builds text, colours, logo URL and size
 * from them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace IxnoNor
{
    /// <summary>
    /// Das VOR-Splash-Fenster: dezente Lade-Blase bei Start UND Deinstallation.
    /// Lebt von der eingebauten vorsplash.html, befüllt durch
    /// window.api.splashInfo() (window.__lanvedor*).
    /// </summary>
    internal sealed class SplashFenster : Form
    {
        // {platzhalter} + Konvention 'de' = 1. Sprache, 'en' = 2. Sprache
        // (hier nach der Systemsprache) – der Host sendet die Quellwerte,
        // das Mappen lebt im Splash-Skript.
        private const string SplashSkript = @"
(function () {
  var cfg = window.__lanvedorCfg || {}, uninst = !!window.__lanvedorUninstall;
  function platzhalter(t) {
    var heute = new Date();
    var datum = cfg.datum || cfg.bauDatum || heute.toLocaleDateString('de-DE');
    var jm = String(cfg.datum || cfg.bauDatum || '').match(/(\d{4})/);
    var jahr = (jm && jm[1]) || cfg.bauJahr || String(heute.getFullYear());
    return String(t || '')
      .replace(/\{produktvoll\}/gi, cfg.produktVoll || cfg.produkt || 'Programm')
      .replace(/\{produkt\}/gi,     cfg.produkt || 'Programm')
      .replace(/\{version\}/gi,     cfg.version || '')
      .replace(/\{datum\}/gi,       datum)
      .replace(/\{jahr\}/gi,        jahr)
      .replace(/\{herausgeber\}/gi, cfg.publisher || '')
      .replace(/\{email\}/gi,       cfg.email || '')
      .replace(/\{website\}/gi,     cfg.website || '')
      .replace(/\{feedbackurl\}/gi, cfg.feedbackUrl || '');
  }
  // Slot-Konvention wie im Builder: 'de' = Primaersprache, 'en' = 2. Sprache.
  // Der Splash erscheint vor der Sprachwahl, darum nach Systemsprache.
  function slot() {
    try {
      var loc = String(navigator.language || '').slice(0, 2).toLowerCase();
      var anz = parseInt(cfg.sprachAnzahl, 10) || 2;
      return (loc === 'en' && anz >= 2) ? 'en' : 'de';
    } catch (e) { return 'de'; }
  }
  function bildUrl(p) {
    if (!p) { return ''; }
    p = String(p);
    if (/^(https?|data|blob|file):/i.test(p)) { return p; }
    if (/^[A-Za-z]:[\\/]/.test(p) || /^\\\\/.test(p)) { return 'file:///' + p.replace(/\\/g, '/'); }
    return 'https://lanvedor.installer/' + p.replace(/\\/g, '/').replace(/^\/+/, '');
  }
  function info() {
    var eig = cfg.vorSplashEigeneFarben === true;
    var basis = uninst ? 'vorSplashTextUn' : 'vorSplashText';
    var s = slot();
    var kSlot = s === 'en' ? basis + '_en' : (s === 'l3' ? basis + '_3' : basis);
    var roh = String(cfg[kSlot] || '').trim() || String(cfg[basis] || '').trim()
      || (uninst ? '{produkt} wird deinstalliert – bitte einen Moment …'
                 : '{produkt} wird geladen – bitte einen Moment …');
    return {
      modus:     uninst ? 'uninstall' : 'install',
      product:   cfg.produkt || 'Programm',
      name:      cfg.vorSplashName !== false,
      sub:       platzhalter(roh),
      lade:      cfg.vorSplashLade || 'punkte',
      akzent:    (eig && cfg.vorSplashAkzent)     || cfg.akzentfarbe      || '#2b7ff7',
      bgFarbe:   (eig && cfg.vorSplashBg)         || cfg.hintergrundFarbe || '#191a1e',
      textFarbe: (eig && cfg.vorSplashTextFarbe)  || cfg.splashTextFarbe  || '#e9ebee',
      logoUrl:   (cfg.vorSplashLogo === false) ? '' : bildUrl(cfg.logo),
      breite:    parseInt(cfg.vorSplashBreite || cfg.splashBreite, 10) || 480,
      hoehe:     parseInt(cfg.vorSplashHoehe  || cfg.splashHoehe,  10) || 220
    };
  }
  window.api = { splashInfo: function () { return Promise.resolve(info()); } };
})();
";

        private readonly WebView2 _web;
        private readonly string _basis, _config;
        private readonly bool _uninstall;
        private readonly Paket _paket;
        /// <summary>
        /// The design size is in 96-DPI units and is kept until the handle exists, because only
        /// then can the monitor DPI be read.
        /// </summary>
        private int _sollBreite, _sollHoehe;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // For example, 480 × 220 becomes 600 × 275 client pixels on a 120 DPI monitor, and the
            // window is then centered at that size.
            ClientSize = Bildschirm.Skaliert(Handle, _sollBreite, _sollHoehe);
            CenterToScreen();
            try
            {
                // AddArc takes r as the ellipse's width and height, so each corner is a quarter of
                // a 28 px circle that is not scaled with DPI; r is capped at the shorter side for
                // very small windows.
                int r = 28, b = ClientSize.Width, h = ClientSize.Height;
                if (r > Math.Min(b, h)) { r = Math.Min(b, h); }
                using (System.Drawing.Drawing2D.GraphicsPath weg = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    weg.AddArc(0, 0, r, r, 180, 90);
                    weg.AddArc(b - r, 0, r, r, 270, 90);
                    weg.AddArc(b - r, h - r, r, r, 0, 90);
                    weg.AddArc(0, h - r, r, r, 90, 90);
                    weg.CloseFigure();
                    Region = new System.Drawing.Region(weg);
                }
            }
            catch { }
        }

        public SplashFenster(string basis, string config, bool uninstall, Konfig cfg, Paket paket)
        {
            _web = new WebView2();
            _basis = basis;
            _config = config;
            _uninstall = uninstall;
            _paket = paket;
            // A vorSplash size that is missing, zero or negative falls back to splashBreite or
            // splashHoehe, and then to 480 × 220.
            int b = cfg.Zahl("vorSplashBreite", 0);
            if (b <= 0) { b = cfg.Zahl("splashBreite", 480); }
            int h = cfg.Zahl("vorSplashHoehe", 0);
            if (h <= 0) { h = cfg.Zahl("splashHoehe", 220); }
            _sollBreite = b;
            _sollHoehe = h;
            // With AutoScaleMode None, Windows Forms does not rescale on top of the manual DPI
            // scaling in OnHandleCreated.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(b, h);
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.Black;
            _web.Dock = DockStyle.Fill;
            _web.DefaultBackgroundColor = Color.Transparent;
            Controls.Add(_web);
            // Load fires after OnHandleCreated, so WebView2 starts only once the final size and
            // shape are set.
            Load += async (s, e) => await Starten();
        }

        private async Task Starten()
        {
            // The WebView2 user data sits in a fixed folder under the temp path, shared by every
            // run.
            string arbeitsordner = Path.Combine(Path.GetTempPath(), "LANVEDOR-Installer-WebView");
            CoreWebView2Environment umgebung = await CoreWebView2Environment.CreateAsync(null, arbeitsordner, null);
            await _web.EnsureCoreWebView2Async(umgebung);
            CoreWebView2 web = _web.CoreWebView2;
            web.Settings.AreDefaultContextMenusEnabled = false;
            web.Settings.AreDevToolsEnabled = false;
            web.Settings.IsZoomControlEnabled = false;
            // Content is served under the same host name that Navigate and the script's bildUrl
            // use, and it is set up before navigation so that the first request is covered.
            Inhalte.Bedienen(web, "lanvedor.installer", _paket, _basis);
            // The config is inserted as raw script text, so it must be a valid JSON object, and
            // empty text becomes {}. The config and the uninstall flag are assigned ahead of
            // SplashSkript because the script reads both once when it runs, and awaiting the
            // registration before Navigate makes it apply to the first page.
            await web.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.__lanvedorCfg = " + (string.IsNullOrEmpty(_config) ? "{}" : _config) +
                ";\nwindow.__lanvedorUninstall = " + (_uninstall ? "true" : "false") + ";\n" + SplashSkript);
            web.Navigate("https://lanvedor.installer/seiten/vorsplash.html");
        }
    }
}
