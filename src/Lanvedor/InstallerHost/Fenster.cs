using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Lanvedor.InstallerHost
{
    /// <summary>
    /// Das Hauptfenster. Es ist die Huelle um die HTML-Seiten des Setups,
    /// die im WebView2 angezeigt werden.
    /// </summary>
    internal sealed class Fenster : Form
    {
        private readonly string[] _args;
        private WebView2 _web = new WebView2();
        private Bruecke _bruecke;
        private string _arbeitsOrdner = "";
        private Umgebung _umgebung = new Umgebung();
        private int _anzeigeAbstuerze;
        // Notanzeige, wenn das WebView2 ausgefallen ist
        private Panel _notAnzeige;
        private Size _vorher = Size.Empty;
        internal static string EigenerDatenordner = "";

        // Stellt nach einem Renderer-Absturz den Arbeitsstand auf der Seite wieder her.
        internal const string WiederherstellSkript = "(function(){\n  var api = window.api; if (!api || !api.arbeitStand) { return; }\n  function zeigeId(id){ try { if (typeof zeige === 'function' && document.getElementById(id)) { zeige(id); return true; } } catch (e) {} return false; }\n  function anwenden(st){\n    if (!st || !st.s) { return; }\n    var fertig = st.s === 'ok' || st.s === 'fehler';\n    try { var di = document.getElementById('dirInput'); if (di && st.ziel) { di.value = st.ziel; } } catch (e) {}\n    if (document.getElementById('upDone')) { if (fertig) { try { erledigt = true; } catch (e) {} } zeigeId(fertig ? 'upDone' : 'upWork'); }\n    else if (document.getElementById('rpDone')) { zeigeId(fertig ? 'rpDone' : 'rpWork'); }\n    else if (document.getElementById('stDone')) { zeigeId(fertig ? 'stDone' : 'stWork'); }\n    else { try { if (typeof REIHENFOLGE !== 'undefined') { var i = REIHENFOLGE.indexOf(fertig ? 'done' : 'installing'); if (i >= 0) { idx = i; zeichne(); } } } catch (e) {} }\n    if (!fertig) { setTimeout(function(){ api.arbeitStand().then(anwenden); }, 700); }\n  }\n  api.arbeitStand().then(anwenden);\n})();";

        // WebView2-Umgebung im Speicher halten.
        private CoreWebView2Environment _webUmgebung;

        // Fruehbild: das Hintergrundbild, bis die Seite steht.
        private Control _fruehbild;

        internal const string WurzelAdresse = "https://lanvedor.installer/";
        private const string WurzelName = "lanvedor.installer";

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateRoundRectRgn(int l, int o, int r, int u, int breite, int hoehe);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr objekt);

        // Fenster ohne Rahmen ziehbar machen.
        [DllImport("user32.dll")]
        internal static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        internal static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);

        // ===================================================================
        //  WebView2
        // ===================================================================
        /// <summary>
        /// Der Fenstertitel: Produktname plus Art des Laufs, in der Sprache
        /// der Oberflaeche.
        /// </summary>
        private string FensterTitel(string seite, string abfrage)
        {
            var produkt = _umgebung.Text("produktVoll", "");
            if (string.IsNullOrWhiteSpace(produkt))
                produkt = _umgebung.Text("produkt", "LANVEDOR");
            int art = seite == "uninstall.html" ? 2
                    : seite == "repair.html" ? 3
                    : seite == "update.html" ? 1
                    : 0;
            string sprache = System.Globalization.CultureInfo.CurrentUICulture
                .TwoLetterISOLanguageName.ToLowerInvariant();
            var woerter = new Dictionary<string, string[]>
            {
                { "de", new[] { "Setup", "Update", "Deinstallation", "Reparatur" } },
                { "en", new[] { "Setup", "Update", "Uninstall", "Repair" } },
                { "fr", new[] { "Installation", "Mise à jour", "Désinstallation", "Réparation" } },
                { "es", new[] { "Instalación", "Actualización", "Desinstalación", "Reparación" } },
                { "it", new[] { "Installazione", "Aggiornamento", "Disinstallazione", "Riparazione" } },
                { "da", new[] { "Installation", "Opdatering", "Afinstallation", "Reparation" } },
                { "nl", new[] { "Installatie", "Update", "Verwijderen", "Herstellen" } },
                { "pl", new[] { "Instalacja", "Aktualizacja", "Odinstalowanie", "Naprawa" } },
                { "ru", new[] { "Установка", "Обновление", "Удаление", "Восстановление" } },
                { "sv", new[] { "Installation", "Uppdatering", "Avinstallation", "Reparation" } },
            };
            var r = woerter.TryGetValue(sprache, out var w) ? w : woerter["en"];
            return produkt.Trim() + " " + r[art];
        }

        private void AbsturzBeobachten()
        {
            try
            {
                _web.CoreWebView2.ProcessFailed += (s, e) =>
                {
                    try { BeginInvoke((Action)(() => AbsturzBehandeln(e.ProcessFailedKind))); }
                    catch { }
                };
            }
            catch { }
        }

        /// <summary>
        /// Renderer-Absturz behandeln: Seite neu laden, beim Ausfall des Hauptprozesses
        /// oder nach mehr als zwei Abstuerzen die Notanzeige zeigen.
        /// </summary>
        private void AbsturzBehandeln(CoreWebView2ProcessFailedKind art)
        {
            bool hauptprozess = art == CoreWebView2ProcessFailedKind.BrowserProcessExited;
            bool seitenprozess = art == CoreWebView2ProcessFailedKind.RenderProcessExited
                                 || art == CoreWebView2ProcessFailedKind.FrameRenderProcessExited;
            if (!hauptprozess && !seitenprozess) return;

            _anzeigeAbstuerze++;
            try { Program.MarkeSofort("anzeigeAbsturz" + _anzeigeAbstuerze); } catch { }
            if (!hauptprozess && _anzeigeAbstuerze <= 2)
            {
                // den Arbeitsstand nachtragen, sobald die Seite wieder da ist
                EventHandler<CoreWebView2NavigationCompletedEventArgs> Neu = null;
                Neu = (s, e) =>
                {
                    try { _web.CoreWebView2.NavigationCompleted -= Neu; } catch { }
                    try
                    {
                        _web.CoreWebView2.ExecuteScriptAsync(WiederherstellSkript);
                    }
                    catch { }
                };
                try
                {
                    _web.CoreWebView2.NavigationCompleted += Neu;
                    _web.CoreWebView2.Reload();
                }
                catch { NotAnzeigeZeigen(); }
            }
            else
            {
                NotAnzeigeZeigen();
            }
        }

        /// <summary>
        /// Das WebView2 ist ausgefallen und die Seite nicht wiederherstellbar:
        /// ein eigenes Panel zeigt den Stand der Arbeit.
        /// </summary>
        private void NotAnzeigeZeigen()
        {
            if (_notAnzeige != null) return;
            var grau = Color.FromArgb(0x14, 0x16, 0x1a);
            var akzent = Color.FromArgb(0x22, 0xd3, 0xee);
            _notAnzeige = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = grau,
            };
            var titel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 90,
                ForeColor = akzent,
                TextAlign = ContentAlignment.BottomCenter,
                Font = new Font("Segoe UI", 16f, FontStyle.Bold),
            };
            var text = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 80,
                ForeColor = Color.FromArgb(0xe5, 0xe7, 0xeb),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 10.5f),
            };
            var reihe = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 60,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(0, 10, 0, 0),
            };
            Button Knopf(string t, bool prim) => new Button
            {
                Text = t,
                Width = 170,
                Height = 38,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10f, prim ? FontStyle.Bold : FontStyle.Regular),
                BackColor = prim ? akzent : Color.FromArgb(0x1f, 0x23, 0x2a),
                ForeColor = prim ? Color.FromArgb(0x0b, 0x0f, 0x14) : Color.White,
                Margin = new Padding(8, 0, 8, 0),
                FlatAppearance = { BorderColor = akzent },
            };
            var starten = Knopf("", true);
            var zu = Knopf("", false);
            starten.Click += (_, _) =>
            {
                try
                {
                    if (_bruecke == null || !_bruecke.Starten(Bruecke.ArbeitZiel))
                        Close();
                }
                catch { Close(); }
            };
            zu.Click += (_, _) => { try { Close(); } catch { } };
            reihe.Controls.Add(starten);
            reihe.Controls.Add(zu);
            // zentrieren, sobald die Groesse steht
            void Zentrieren()
            {
                var breite = starten.Width + zu.Width + 32;
                reihe.Padding = new Padding(Math.Max(0, (ClientSize.Width - breite) / 2), 10, 0, 0);
            }
            var uninstall = _umgebung.Uninstall;
            Action anzeigen = null;
            anzeigen = () =>
            {
                var st = Bruecke.ArbeitStand;
                if (st == "laeuft")
                {
                    titel.Text = uninstall ? "Deinstallation läuft …" : "Installation läuft …";
                    text.Text  = "Die Anzeige wurde neu gestartet – die Arbeit läuft weiter.\n"
                               + "The display was restarted – the work continues.";
                }
                else if (st == "ok")
                {
                    titel.Text = uninstall ? "Deinstallation abgeschlossen"
                                           : "Installation abgeschlossen";
                    text.Text  = uninstall ? "Fertig. / Done."
                                           : "Installation complete.";
                }
                else if (st == "fehler")
                {
                    titel.Text = "Nicht vollständig abgeschlossen";
                    text.Text  = "Bitte das Setup noch einmal starten.\nPlease run the setup again.";
                }
                else
                {
                    titel.Text = "Anzeige ausgefallen";
                    text.Text  = "Bitte das Setup noch einmal starten.\nPlease run the setup again.";
                }
                starten.Visible = (st == "ok" && !uninstall);
                zu.Enabled = (st != "laeuft");     // solange gearbeitet wird, nicht schliessen
                Zentrieren();
            };
            anzeigen();

            // Regelmaessig nachsehen, bis die Arbeit nicht mehr laeuft.
            var takt = new Timer { Interval = 500 };
            takt.Tick += (_, _) =>
            {
                anzeigen();
                if (Bruecke.ArbeitStand != "laeuft") takt.Stop();
            };
            takt.Start();

            // das WebView2 weglegen und das Panel zeigen
            _notAnzeige.Controls.Add(reihe);
            _notAnzeige.Controls.Add(text);
            _notAnzeige.Controls.Add(titel);
            Controls.Add(_notAnzeige);
            _notAnzeige.BringToFront();
            try { _web.Visible = false; } catch { }
            try { Program.MarkeSofort("notAnzeige"); } catch { }
        }

        // ===================================================================
        //  Der Anzeige-Streifen (Fruehbild)
        // ===================================================================
        private void FruehbildZeigen()
        {
            Color Farbe(string v, Color vorgabe)
            {
                try { var t = _umgebung.Text(v, "").Trim();
                      return t == "" ? vorgabe : ColorTranslator.FromHtml(t); }
                catch { return vorgabe; }
            }
            try
            {
                if (Program._messen || Environment.GetEnvironmentVariable("LANVEDOR_KEIN_FRUEHBILD") == "1"
                    || _umgebung == null) return;
                var pfad = (_umgebung.Text("hintergrund", "") ?? "").Trim();
                if (pfad == "" || pfad.IndexOf("://", StringComparison.Ordinal) >= 0) return;
                var voll = Path.IsPathRooted(pfad) ? pfad
                    : Path.Combine(_arbeitsOrdner, pfad.Replace('/', '\\').TrimStart('\\'));
                if (!File.Exists(voll)) return;
                Image bild;
                // Bytes lesen, nicht die Datei offen halten.
                using (var strom = new MemoryStream(File.ReadAllBytes(voll)))
                using (var roh = Image.FromStream(strom))
                    bild = new Bitmap(roh);

                var grund = Farbe("hintergrundFarbe", BackColor);
                var rand = Farbe("fensterRandFarbe", Color.Transparent);
                var dicke = Math.Max(0, _umgebung.Zahl("fensterRandDicke", 0));
                float deckung = 1f - Math.Max(0, Math.Min(100, _umgebung.Zahl("hintergrundTransparenz", 0))) / 100f;
                int radius = Math.Max(0, _umgebung.Zahl("fensterRadius", 14));
                // Die Umrisse liegen in Bildpunkten und werden mit der Skalierung vergroessert.
                var fKante = (float)DpiFaktor();

                var feld = new Fruehflaeche { Dock = DockStyle.Fill };
                feld.Paint += (o, e) =>
                {
                    var g = e.Graphics;
                    var r = feld.ClientRectangle;
                    g.Clear(grund);
                    // zentriert zuschneiden (Cover), wie die HTML-Seite es tut
                    float s = Math.Max((float)r.Width / bild.Width, (float)r.Height / bild.Height);
                    float w = bild.Width * s, h = bild.Height * s;
                    var ziel = new RectangleF((r.Width - w) / 2f, (r.Height - h) / 2f, w, h);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    if (deckung >= 0.999f)
                    {
                        g.DrawImage(bild, ziel);
                    }
                    else
                    {
                        // Bild mit der eingestellten Transparenz ueber die Grundfarbe legen.
                        using (var att = new System.Drawing.Imaging.ImageAttributes())
                        {
                            att.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = deckung });
                            g.DrawImage(bild, Rectangle.Round(ziel), 0, 0, bild.Width, bild.Height,
                                        GraphicsUnit.Pixel, att);
                        }
                    }
                    // Die Fensterkante ums Bild, wie im Setup.
                    if (dicke > 0 && rand.A > 0)
                    {
                        float d = dicke * fKante;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        using (var pen = new Pen(rand, d))
                        {
                            var kante = new RectangleF(d / 2f, d / 2f,
                                                       r.Width - d - 1f, r.Height - d - 1f);
                            float durchmesser = Math.Max(1f, radius * fKante - d / 2f) * 2f;
                            using (var umriss = new System.Drawing.Drawing2D.GraphicsPath())
                            {
                                umriss.AddArc(kante.X, kante.Y, durchmesser, durchmesser, 180, 90);
                                umriss.AddArc(kante.Right - durchmesser, kante.Y, durchmesser, durchmesser, 270, 90);
                                umriss.AddArc(kante.Right - durchmesser, kante.Bottom - durchmesser, durchmesser, durchmesser, 0, 90);
                                umriss.AddArc(kante.X, kante.Bottom - durchmesser, durchmesser, durchmesser, 90, 90);
                                umriss.CloseFigure();
                                g.DrawPath(pen, umriss);
                            }
                        }
                    }
                };
                feld.Disposed += (o, e) => { try { bild.Dispose(); } catch { } };
                feld.MouseDown += (o, e) =>
                {
                    if (e.Button == MouseButtons.Left)
                    {
                        ReleaseCapture();
                        // WM_NCLBUTTONDOWN auf die Titelzeile: Fenster ziehen
                        SendMessage(Handle, 161, (IntPtr)2, IntPtr.Zero);
                    }
                };
                feld.Cursor = Cursors.AppStarting;
                Controls.Add(feld);
                feld.BringToFront();
                _fruehbild = feld;
                ShowInTaskbar = true;
                Opacity = 1;
                Show();
                BringToFront();
                // Kurz nach vorn, damit nichts anderes darueber liegt
                TopMost = true;
                Application.DoEvents();
                TopMost = false;
                Activate();
                feld.Refresh();
                Program.Marke("fruehbild");
            }
            catch
            {
                // Kein Anzeigestreifen waere nur ein verpasster Vorteil, kein Fehler.
                try
                {
                    if (_fruehbild != null)
                    {
                        Controls.Remove(_fruehbild);
                        _fruehbild.Dispose();
                        _fruehbild = null;
                    }
                }
                catch { }
            }
        }

        private void FruehbildWeg()
        {
            try
            {
                if (_fruehbild == null) return;
                // Abnahmeprobe: Bild bleibt bis zum Programmende stehen.
                if (Environment.GetEnvironmentVariable("LANVEDOR_PROBE_FRUEHBILD_BLEIBT") == "1") return;
                var alt = _fruehbild;
                _fruehbild = null;
                Controls.Remove(alt);
                alt.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Fensterecken runden (SetWindowRgn ueber die Region des Fensters).
        /// </summary>
        private void EckenRunden()
        {
            try
            {
                int r = _umgebung != null ? _umgebung.Zahl("fensterRadius", 14) : 14;
                if (r < 0) r = 0;
                if (r == 0) { Region = null; return; }
                int d = r * 2;
                if (d > Width) d = Width;
                if (d > Height) d = Height;
                var rgn = CreateRoundRectRgn(0, 0, Width + 1, Height + 1, d, d);
                // Region.FromHrgn copies the region, so the native handle is deleted afterwards.
                if (rgn != IntPtr.Zero) { Region = Region.FromHrgn(rgn); DeleteObject(rgn); }
            }
            catch { }
        }

        public Fenster(string[] args)
        {
            _args = args;
            // Ohne Rahmen: Der Hintergrund soll randlos wirken.
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Vorgabe, bis die Umgebung die Groesse liefert
            ClientSize = new Size(900, 560);
            BackColor = Color.FromArgb(0x14, 0x16, 0x1a);
            Text = "LANVEDOR Installer";
            Icon = SelbstSymbol();

            _web.Dock = DockStyle.Fill;
            _web.DefaultBackgroundColor = BackColor;
            Controls.Add(_web);
            // Unsichtbar, bis die Seite steht
            Opacity = 0;

            Load += async (_, _) => await Starten();
        }

        private static Icon SelbstSymbol()
        {
            try
            {
                var pfad = Anwendung.EigenerPfad;
                return Icon.ExtractAssociatedIcon(pfad) ?? SystemIcons.Application;
            }
            catch
            {
                return SystemIcons.Application;
            }
        }

        // ===================================================================
        //  Das Fenster aufspannen
        // ===================================================================
        private async Task Starten()
        {
            if (!Paket.Finden(out var daten, out var offset, out var laenge))
            {
                MessageBox.Show(Rueckfall.Meldung("mbKeinPaket"),
                                "LANVEDOR Installer", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                Close();
                return;
            }

            // Alte Arbeitsordner vor dem Auspacken wegraeumen.
            AlteArbeitsOrdnerWegraeumen();
            _arbeitsOrdner = Path.Combine(Path.GetTempPath(),
                                          "lanvedor-installer-" + Anwendung.EigeneNummer
                                          + "-" + DateTime.Now.Ticks);
            try
            {
                // Nur die Seiten auspacken - der Programminhalt (payload/) wird erst
                // im Hintergrund nachgezogen.
                Program.Marke("vorAuspacken");
                Paket.Auspacken(daten, offset, laenge, _arbeitsOrdner,
                    null, n => !IstProgrammInhalt(n));
                Program.Marke("seitenAusgepackt");
            }
            catch (Exception ex)
            {
                MessageBox.Show(Rueckfall.Meldung("mbAuspacken") + "\n\n" + ex.Message,
                                "LANVEDOR Installer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            _umgebung = Umgebung.Lesen(_arbeitsOrdner, _args);
            Aufraeumen.BeimStart(_umgebung.Text("version", ""), _umgebung.Text("setupName", ""),
                                 _umgebung.Text("produkt", ""), _umgebung.Text("updateKennung", ""),
                                 _umgebung.Text("updateOrdner", ""));

            // Fenstergroesse vor dem Anzeigen setzen und mitten auf den Bildschirm legen.
            if (_umgebung.Breite > 0 && _umgebung.Hoehe > 0)
            {
                double dpi = DpiFaktor();
                ClientSize = new Size((int)Math.Round(_umgebung.Breite * dpi),
                                      (int)Math.Round(_umgebung.Hoehe * dpi));
            CenterToScreen();
            }

            // Ecken runden, erst jetzt, da die Groesse steht.
            EckenRunden();

            FruehbildZeigen();
            var name = _umgebung.Reparatur ? "repair.html"
                     : (_umgebung.Uninstall ? "uninstall.html" : "index.html");
            // Aeltere Version installiert: die Update-Seite zeigen, falls vorhanden.
            if (name == "index.html" && Versionswache.AelterInstalliert(_umgebung.ConfigRoh)
                && File.Exists(Path.Combine(_arbeitsOrdner, "seiten", "update.html")))
            {
                name = "update.html";
                Program.Marke("modus=update");
            }
            var abfrage = "";
            // Downgrade-Freigabe: dieselbe Seite wie ein Update, mit Parameter.
            if (name == "index.html" && Versionswache.DowngradeErlaubt(_umgebung.ConfigRoh)
                && File.Exists(Path.Combine(_arbeitsOrdner, "seiten", "update.html")))
            {
                name = "update.html";
                abfrage = "?modus=downgrade";
                Program.Marke("modus=downgrade");
            }
            // Gleiche Version installiert: direkt zur Reparatur.
            if (name == "index.html" && Versionswache.HinweisArt == "gleich"
                && File.Exists(Path.Combine(_arbeitsOrdner, "seiten", "repair.html")))
            {
                name = "repair.html";
                abfrage = "?ausSetup=1";
                Versionswache.HinweisArt = "";
                Program.ReparaturModus = true;
                Program.Marke("modus=reparatur-aus-setup");
            }
            if (_umgebung.Reparatur
                && !File.Exists(Path.Combine(_arbeitsOrdner, "seiten", "repair.html")))
            {
                // Reparatur ohne Reparatur-Seite im Paket: ohne Fenster reparieren.
                Close();
                Environment.Exit(Program.ReparaturOhneFenster());
                return;
            }
            if (!File.Exists(Path.Combine(_arbeitsOrdner, "seiten", name)))
            {
                MessageBox.Show(Rueckfall.Meldung("mbSeiteFehlt", name),
                                "LANVEDOR Installer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            if (!await WebViewStarten())
            {
                Close();
                return;
            }
            Program.Marke("nutzlastStart");

            // Programminhalt im Hintergrund nachziehen, waehrend die Seite aufgebaut wird.
            // Bei der Deinstallation nicht noetig.
            bool ohneNutzlast = _umgebung.Uninstall && !_umgebung.Reparatur;
            Program.NutzlastProzent = 0;
            Program.NutzlastAufgabe = ohneNutzlast
                ? Task.FromResult<string>(null)
                : Task.Run(() =>
                {
                    try
                    {
                        if (!Paket.NutzlastFinden(out var d, out var o, out var l))
                            return "Die Programmdateien wurden nicht gefunden.";
                        var zeit = System.Diagnostics.Stopwatch.StartNew();
                        Paket.Auspacken(d, o, l, _arbeitsOrdner,
                            (p, datei) => { Program.NutzlastProzent = p; Program.NutzlastDatei = datei; },
                            IstProgrammInhalt);
                        Program.NutzlastDauerMs = zeit.ElapsedMilliseconds;
                        Program.NutzlastProzent = 100;
                        return null;
                    }
                    catch (Exception ex) { return ex.Message; }
                });

            var fertig = new TaskCompletionSource<bool>();
            // Zoom vorab auf die gewuenschte Breite strecken.
            try
            {
                if (_umgebung.Breite > 0)
                {
                    var voraus = await SeitenGroesse();
                    if (voraus.Width > 0 && Math.Abs(voraus.Width - _umgebung.Breite) > 2)
                    {
                        var zielBreite = _web.ZoomFactor * voraus.Width / _umgebung.Breite;
                        if (zielBreite >= 0.25 && zielBreite <= 4.0) _web.ZoomFactor = zielBreite;
                    }
                    Program.Marke("zoomVorab");
                }
            }
            catch { }
            // Titel passend zur Seite
            try { Text = FensterTitel(name, abfrage); } catch { }
            EventHandler<CoreWebView2NavigationCompletedEventArgs> geladen = null;
            geladen = (s, e) =>
            {
                _web.CoreWebView2.NavigationCompleted -= geladen;
                fertig.TrySetResult(true);
            };
            _web.CoreWebView2.NavigationCompleted += geladen;
            _web.CoreWebView2.Navigate(WurzelAdresse + "seiten/" + name + abfrage);
            await Task.WhenAny(fertig.Task, Task.Delay(15000));
            Program.Marke("seiteGeladen");

            await FensterNachziehen();
            await SichtbarKlemmen();

            // Nach jeder Navigation und Groessenaenderung die Seite erneut klemmen.
            try
            {
                _web.CoreWebView2.NavigationCompleted += async (_, _) => { try { await SichtbarKlemmen(); } catch { } };
                _web.SizeChanged += async (_, _) => { try { await SichtbarKlemmen(); } catch { } };
            }
            catch { }

            // ----------------------------------------------------------------
            //  Messmodus
            // ----------------------------------------------------------------
            // Die Seite wird nach dem Laden in der WebView2-Umgebung ausgemessen.
            if (Program._messen)
            {
                try
                {
                    // Auf die fertige Seite warten.
                    for (int versuch = 0; versuch < 60; versuch++)
                    {
                        await Task.Delay(500);
                        var bereit = await _web.CoreWebView2.ExecuteScriptAsync(
                            "(!!document.querySelector('.win') && !!document.querySelector('.step.on'))");
                        if (bereit != null && bereit.IndexOf("true", StringComparison.Ordinal) >= 0)
                            break;
                    }
                    await Task.Delay(800);

                    var seite = await _web.CoreWebView2.ExecuteScriptAsync(
                        "JSON.stringify((function(){"
                      + " var win=document.querySelector('.win');"
                      + " var rw=win?win.getBoundingClientRect():null;"
                      + " function rel(e){ if(!e||!rw) return null;"
                      + "   var q=e.getBoundingClientRect(); var cs=getComputedStyle(e);"
                      + "   return { x:Math.round(q.left-rw.left), y:Math.round(q.top-rw.top),"
                      + "            b:Math.round(q.width), h:Math.round(q.height),"
                      + "            sichtbar: cs.display!=='none' && cs.visibility!=='hidden' && q.width>0 }; }"
                      + " var knoepfe={}; var bs=document.querySelectorAll('button[data-std],button.btn');"
                      + " for(var i=0;i<bs.length;i++){"
                      + "   var k=bs[i].getAttribute('data-std')||bs[i].id||('btn'+i);"
                      + "   var m=rel(bs[i]); if(m){ m.text=(bs[i].textContent||'').trim().slice(0,18);"
                      + "     m.farbe=getComputedStyle(bs[i]).backgroundColor; knoepfe[k]=m; } }"
                      + " var elemente={}; var es=document.querySelectorAll('.elemente [data-elid], .elemente > *');"
                      + " for(var j=0;j<es.length;j++){"
                      + "   var id=es[j].getAttribute('data-elid')||('el'+j);"
                      + "   var r2=rel(es[j]); if(r2){ elemente[id]=r2; } }"
                      + " var reihe=rel(document.querySelector('.btnrow')"
                      + "        || document.querySelector('.step.on .btnrow'));"
                      + " return { titel:document.title, adresse:location.href.slice(-60),"
                      + "   koerper:(document.body?document.body.innerHTML.length:0),"
                      + "   stepZahl:document.querySelectorAll('.step').length,"
                      + "   winZahl:document.querySelectorAll('.win').length,"
                      + "   btnZahl:document.querySelectorAll('button').length,"
                      + "   css:window.innerWidth, hoehe:window.innerHeight,"
                      + "   dpr:window.devicePixelRatio,"
                      + "   winB: rw?Math.round(rw.width):null, winH: rw?Math.round(rw.height):null,"
                      + "   seite: (document.querySelector('.step.on')||{}).id || '?',"
                      + "   knopfreihe: reihe, knoepfe: knoepfe,"
                      + "   elementZahl: Object.keys(elemente).length, elemente: elemente };})())");
                    Program.Marke("gemessen");
                    var marken = "\"" + string.Join(" ", Program.Marken) + "\"";
                    var inhalt = "{" + Program.Q("marken") + ":" + marken
                               + "," + Program.Q("seite") + ":" + seite
                               + "," + Program.Q("deviceDpi") + ":" + GeraeteDpi()
                               + "," + Program.Q("clientB") + ":" + ClientSize.Width
                               + "," + Program.Q("clientH") + ":" + ClientSize.Height
                               + "," + Program.Q("sollB") + ":" + _umgebung.Breite + "}";
                    // Ablage im Temp-Ordner
                    System.IO.File.WriteAllText(
                        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lanvedor-fenster.json"), inhalt);
                }
                catch (Exception ex)
                {
                    try
                    {
                        System.IO.File.WriteAllText(
                            System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lanvedor-fenster.json"),
                            "{\"fehler\":\"" + ex.Message.Replace("\"", "'") + "\"}");
                    }
                    catch { }
                }
                Close();
                Environment.Exit(0);
                return;
            }

            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            // Fenster erst jetzt zeigen.
            ShowInTaskbar = true;
            Show();
            BringToFront();
            // Kurz in den Vordergrund holen.
            TopMost = true;
            Application.DoEvents();
            TopMost = false;
            Activate();
            Focus();
            Opacity = 1;
            // Der Anzeigestreifen macht seinen Platz frei - das Setup ist da.
            FruehbildWeg();
            Program.Marke("fensterSichtbar");

            // Startmarken in die angegebene Datei schreiben: Zeit vom Prozessstart bis hier.
            try
            {
                var marken = System.Environment.GetEnvironmentVariable("LANVEDOR_STARTMARKEN");
                if (!string.IsNullOrEmpty(marken))
                {
                    long jetzt = (long)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds;
                    File.WriteAllText(marken, "vorMain=" + (jetzt - Program.Uhr.ElapsedMilliseconds).ToString()
                        + " " + string.Join(" ", Program.Marken));
                }
            }
            catch { }

            // Nochmals nach vorn holen.
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            BringToFront();
            TopMost = true;
            Activate();
            Application.DoEvents();
            TopMost = false;
            Activate();
            Focus();
        }

        private static bool IstProgrammInhalt(string name)
        {
            return name.StartsWith("payload/", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("payload\\", StringComparison.OrdinalIgnoreCase);
        }

        // ===================================================================
        //  WebView2-Nachinstallation
        // ===================================================================
        // Ist die Laufzeit nicht da, wird sie aus dem Paket nachinstalliert.
        internal static bool WebView2AusPaketNachinstallieren()
        {
            var temp = Path.Combine(Path.GetTempPath(),
                                    "lanvedor-webview2-" + Process.GetCurrentProcess().Id);
            try
            {
                if (!Paket.Finden(out var daten, out var offset, out var laenge)) return false;
                Paket.Auspacken(daten, offset, laenge, temp,
                    null, n => n.EndsWith("MicrosoftEdgeWebview2Setup.exe",
                                          StringComparison.OrdinalIgnoreCase));
                var treffer = Directory.Exists(temp)
                    ? Directory.GetFiles(temp, "MicrosoftEdgeWebview2Setup.exe",
                                         SearchOption.AllDirectories).FirstOrDefault()
                    : null;
                if (treffer == null) return false;
                if (Environment.GetEnvironmentVariable("LANVEDOR_PROBE_WEBVIEW2_FEHLT") == "1")
                {
                    // Abnahme-Probe: nur zeigen, dass der Weg gefunden wird - NICHT installieren
                    try { File.WriteAllText(Path.Combine(Path.GetTempPath(),
                        "lanvedor-webview2-probe.txt"), treffer); } catch { }
                    return false;
                }
                var prozess = Process.Start(new ProcessStartInfo(treffer,
                    "/silent /install") { UseShellExecute = true,
                                          WindowStyle = ProcessWindowStyle.Hidden });
                using (prozess) prozess?.WaitForExit(600000);   // bis zu zehn Minuten
                return WebView2Installiert();
            }
            catch { return false; }
            finally
            {
                try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
            }
        }

        internal static bool WebView2Installiert()
        {
            // Nur fuer die Abnahme: das WebView2 ohne Laufzeit nachbilden
            if (Environment.GetEnvironmentVariable("LANVEDOR_PROBE_WEBVIEW2_FEHLT") == "1") return false;
            try
            {
                string version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                return !string.IsNullOrEmpty(version);
            }
            catch
            {
                return false;
            }
        }

        private async Task<bool> WebViewStarten()
        {
            try
            {
                // Benutzerdatenordner unter LocalAppData, nicht im Arbeitsordner.
                string datenOrdner;
                // Getrennte Datenordner fuer Laeufe mit und ohne Adminrechte
                string datenname = Program.SchonAdmin() ? "webview-daten-admin" : "webview-daten";
                try
                {
                    datenOrdner = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                                               "LANVEDOR-Installer", datenname);
                    Directory.CreateDirectory(datenOrdner);
                }
                catch
                {
                    datenOrdner = Path.Combine(_arbeitsOrdner, datenname);
                }
                Program.Marke("vorWebView2");
                if (!WebView2Installiert())
                    throw new InvalidOperationException("WebView2-Laufzeit nicht installiert");
                try
                {
                    _webUmgebung = await CoreWebView2Environment.CreateAsync(null, datenOrdner, null);
                    await _web.EnsureCoreWebView2Async(_webUmgebung);
                }
                catch
                {
                    if (!WebView2Installiert()) throw;   // Laufzeit weg: alter Weg
                    // Datenordner belegt (etwa durch eine zweite Kopie): eigener Datenordner
                    Program.Marke("datenordnerBelegt");
                    // Das Steuerelement kann seine Umgebung nur einmal anlegen: ein neues bauen.
                    try
                    {
                        var alt = _web;
                        var neu = new WebView2 { Dock = DockStyle.Fill,
                                                 DefaultBackgroundColor = BackColor };
                        int platz = Controls.GetChildIndex(alt);
                        Controls.Add(neu);
                        Controls.SetChildIndex(neu, platz);
                        Controls.Remove(alt);
                        try { alt.Dispose(); } catch { }
                        _web = neu;
                    }
                    catch { }
                    var ersatz = Path.Combine(Path.GetTempPath(),
                                              "lanvedor-setup-" + Process.GetCurrentProcess().Id);
                    Directory.CreateDirectory(ersatz);
                    EigenerDatenordner = ersatz;
                    _webUmgebung = await CoreWebView2Environment.CreateAsync(null, ersatz, null);
                    await _web.EnsureCoreWebView2Async(_webUmgebung);
                }
                Program.Marke("umgebungDa");
                AbsturzBeobachten();
                Program.Marke("webviewBereit");
            }
            catch (Exception ex)
            {
                // Fehlt die Laufzeit, wird sie aus dem Paket nachinstalliert und das Setup neu gestartet.
                if (!WebView2Installiert() && WebView2AusPaketNachinstallieren())
                {
                    try
                    {
                        var aufruf = System.Environment.GetCommandLineArgs();
                        var argumente = string.Join(" ", aufruf.Skip(1)
                            .Select(x => "\"" + x + "\""));
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                            Anwendung.EigenerPfad, argumente) { UseShellExecute = true });
                    }
                    catch { }
                    return false;
                }
                if (!WebView2Installiert())
                {
                    if (MessageBox.Show(
                        Rueckfall.Meldung("mbWebView2") + "\n\n(" + ex.Message + ")",
                        "LANVEDOR Installer", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        Process.Start(new ProcessStartInfo(
                            "https://developer.microsoft.com/microsoft-edge/webview2/")
                        { UseShellExecute = true });
                    }
                    return false;
                }
                if (MessageBox.Show(
                    Rueckfall.Meldung("mbWebView2Belegt") + "\n\n(" + ex.Message + ")",
                    "LANVEDOR Installer", MessageBoxButtons.RetryCancel,
                    MessageBoxIcon.Warning) == DialogResult.Retry)
                {
                    try
                    {
                        var aufruf = System.Environment.GetCommandLineArgs();
                        var argumente = string.Join(" ", aufruf.Skip(1)
                            .Select(x => "\"" + x + "\""));
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                            Anwendung.EigenerPfad, argumente) { UseShellExecute = true });
                    }
                    catch { }
                }
                return false;
            }

            var core = _web.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            try { core.Settings.IsNonClientRegionSupportEnabled = true; } catch { }

            // Cache leeren, aber nicht sofort darauf warten.
            System.Threading.Tasks.Task cacheLeeren;
            try
            {
                cacheLeeren = core.Profile.ClearBrowsingDataAsync(
                        CoreWebView2BrowsingDataKinds.DiskCache);
            }
            catch { cacheLeeren = System.Threading.Tasks.Task.CompletedTask; }

            core.SetVirtualHostNameToFolderMapping(WurzelName, _arbeitsOrdner,
                                                   CoreWebView2HostResourceAccessKind.Allow);

            _bruecke = new Bruecke(this, _web, _arbeitsOrdner, _umgebung);
            core.AddHostObjectToScript("lanvedor", _bruecke);
            Program.Marke("brueckeDa");

            // Die Umgebung wird lokal im WebView2 gelesen, nicht ueber die Bruecke.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.__lanvedorCfg = (function(){ try { var x = new XMLHttpRequest(); x.open('GET', '" + WurzelAdresse + "config.json', false); x.send(null); return JSON.parse(x.responseText); } catch (e) { return {}; } })();\n" +
                "window.__lanvedorUninstall = " + (_umgebung.Uninstall ? "true" : "false") + ";\n" +
                "window.__lanvedorReparatur = " + (_umgebung.Reparatur ? "true" : "false") + ";");
            Program.Marke("skriptCfg");

            // Was JavaScript aufrufen kann (window.api); jede Rueckgabe wird von JSON-Text
            // in ein Objekt umgewandelt.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(@"
(function () {
  var h = chrome.webview.hostObjects.lanvedor;
  var handler = [];
  var laden = [];

  /* Bilder aus dem Paket erreichbar machen.
   *
   * In der config.json stehen Pfade wie 'assets/logo.png'. Der Host stellt den
   * Arbeitsordner unter " + WurzelAdresse + @" bereit; hier werden die Pfade
   * darauf umgeschrieben. Ohne diesen Schritt bleiben Logo, Hintergrund,
   * Flaggen und alle Bilder in Elementen leer - und zwar lautlos, weil ein
   * fehlendes Bild keinen Fehler auslöst. */
  var WURZEL = '" + WurzelAdresse + @"';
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

  /* Die Brücke reicht Text herüber, keine Objekte: Ein COM-Objekt kann kein
     JavaScript-Objekt zurückgeben. Umgewandelt wird deshalb hier. */
  function ausText(s, ersatz) {
    try { return (typeof s === 'string') ? JSON.parse(s) : (s || ersatz); }
    catch (e) { return ersatz; }
  }
  function alsPromise(x) { return Promise.resolve(x); }

  /* ---- Was die Seiten aufrufen ------------------------------------- */
  window.api = {
    istVorschau: false,   // nur die Builder-Vorschau setzt true
    config:              function ()          { return alsPromise(h.Config()).then(function (s) { return anreichern(ausText(s, {})); }); },
    readmeText:          function (ziel, sp)  { return alsPromise(h.ReadmeText(ziel || '', sp || '')).then(function (s) { return ausText(s, { ok: false }); }); },
    readmeOeffnen:       function (ziel, sp)  { return alsPromise(h.ReadmeOeffnen(ziel || '', sp || '')); },
    ordnerWaehlen:       function (start)     { return alsPromise(h.OrdnerWaehlen(start || '')); },
    ordnerListe:         function (pfad)      { return alsPromise(h.OrdnerListe(pfad || '')).then(function (s) { return ausText(s, []); }); },
    ordnerAnlegen:       function (basis, n)  { return alsPromise(h.OrdnerAnlegen(basis || '', n || '')); },
    installieren:        function (ziel, opt) { return alsPromise(h.Installieren(ziel || '', JSON.stringify(opt || {}))); },
    /* Stand der Arbeit (fuer die Seite nach einem Renderer-Absturz): {s:'', 'laeuft', 'ok', 'fehler', ziel} */
    arbeitStand:         function ()          { return alsPromise(h.ArbeitStandLesen()).then(function (s) { return ausText(s, { s: '' }); }); },
    starten:             function (ziel)      { return alsPromise(h.Starten(ziel || '')); },
    oeffnen:             function (ziel, art) { return alsPromise(h.Oeffnen(ziel || '', art || '')); },
    minimieren:          function ()          { return alsPromise(h.Minimieren()); },
    beenden:             function ()          { return alsPromise(h.Beenden()); },
    /* 'Diese Version ist bereits installiert' im Design des Setups. */
    versionsHinweis:     function ()          { return alsPromise(h.VersionsHinweis()).then(function (s) { return ausText(s, {}); }); },
    versionsWahl:        function (w)         { return alsPromise(h.VersionsWahl(String(w || ''))); },
    /* fremde Dateiendungen - die Seite fragt im Pop-up des Setups. */
    standardApps:        function ()          { return alsPromise(h.StandardApps()).then(function (s) { return ausText(s, { endungen: [] }); }); },
    standardAppsOeffnen: function ()          { return alsPromise(h.StandardAppsOeffnen()); },
    uninstallInfo:       function ()          { return alsPromise(h.UninstallInfo()).then(function (s) { return ausText(s, {}); }); },
    programmOrdner:      function ()          { return alsPromise(h.ProgrammOrdner()); },
    programmLaeuft:      function ()          { return alsPromise(h.ProgrammLaeuft()); },
    programmSchliessen:  function ()          { return alsPromise(h.ProgrammSchliessen()); },
    /* hart beenden nur auf ausdruecklichen Wunsch; Setup-Fenster nach vorne holen */
    programmBeenden:     function ()          { return alsPromise(h.ProgrammBeenden()); },
    nachVorne:           function ()          { return alsPromise(h.NachVorne()); },
    /* unsichtbare Hilfsprozesse selbst beenden; Namen der sichtbar laufenden Programme fuer den Hinweis */
    hintergrundBeenden:  function ()          { return alsPromise(h.HintergrundBeenden()); },
    laufendeNamen:       function ()          { return alsPromise(h.LaufendeNamen()); },
    /* eigene Speichern-Frage des Programms offen? Dann kein Rueckfall-Pop-up */
    speichernDialogOffen: function ()         { return alsPromise(h.SpeichernDialogOffen()); },
    /* nach dem Update wieder starten (ohne Admin, ggf. mit --tray), Setup bleibt offen */
    neuStarten:          function (ziel, arg) { return alsPromise(h.NeuStarten(ziel || '', arg || '')); },
    fensterZiehen:       function () { return h.FensterZiehen(); },
    uninstallTun:        function (fb, dok, app, tmp, reg, vkn) { return alsPromise(h.UninstallTun(!!fb, !!dok, !!app, !!tmp, !!reg, vkn !== false)); },
    uninstallSchliessen: function ()          { return alsPromise(h.UninstallSchliessen()); },
    notiz:               function (t)         { return alsPromise(h.Notiz(String(t == null ? '' : t))); },
    /* Update vom Server - siehe ServerUpdate. */
    updatePruefen:       function ()          { return alsPromise(h.UpdatePruefen()).then(function (s) { return ausText(s, { ok: false }); }); },
    updateLaden:         function ()          { return alsPromise(h.UpdateLaden()).then(function (s) { return ausText(s, { ok: false }); }); },
    updateStarten:       function ()          { return alsPromise(h.UpdateStarten()).then(function (s) { return ausText(s, { ok: false }); }); },
    aufDownload:         function (cb)        { if (typeof cb === 'function') { laden.push(cb); } },

    /* Fortschritt: Die Seite meldet sich mit einer Rückruffunktion an. Ein
       Host-Objekt kann keine Funktion entgegennehmen, deshalb schickt der Host
       eine Nachricht, die hier verteilt wird. Mehrere Anmeldungen sind
       erlaubt - eine zweite darf die erste nicht verdrängen. */
    aufFortschritt: function (cb) { if (typeof cb === 'function') { handler.push(cb); } }
  };

  chrome.webview.addEventListener('message', function (e) {
    var d = typeof e.data === 'string' ? JSON.parse(e.data) : e.data;
    if (d && d.art === 'download') {
      for (var j = 0; j < laden.length; j++) {
        try { laden[j]({ bytes: d.bytes, gesamt: d.gesamt }); } catch (x) { }
      }
      return;
    }
    if (!d || d.art !== 'fortschritt') { return; }
    for (var i = 0; i < handler.length; i++) {
      try { handler[i]({ proz: d.proz, datei: d.datei, bytes: d.bytes, gesamt: d.gesamt }); } catch (x) { }   // MB fuer die Seite
    }
  });
})();
");
            Program.Marke("skriptVorspann");
            try { await cacheLeeren; } catch { }
            Program.Marke("cacheGeleert");

            // Links nicht in einem neuen Fenster aufklappen, sondern im Standardbrowser.
            core.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                try
                {
                    Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
                }
                catch { }
            };

            return true;
        }

        /// <summary>
        /// Die Seite auf den sichtbaren Bereich des Fensters klemmen.
        /// </summary>
        private async Task SichtbarKlemmen()
        {
            try
            {
                if (_web?.CoreWebView2 == null) return;
                int wx = ClientSize.Width, wy = ClientSize.Height;
                var js = "(function(w,h){ try { var d=window.devicePixelRatio||1, v=window.visualViewport, vw=v?v.width:innerWidth, vh=v?v.height:innerHeight; var bw=Math.floor(Math.min(vw, w/d)*100)/100, bh=Math.floor(Math.min(vh, h/d)*100)/100; var setz=function(el){ if(!el) return; if(vw-bw>0.01){ el.style.width=bw+'px'; } else { el.style.removeProperty('width'); } if(vh-bh>0.01){ el.style.height=bh+'px'; } else if(el===document.body||el===document.documentElement){ el.style.removeProperty('height'); } }; setz(document.documentElement); setz(document.body); window.__lanvedorSichtbar={w:bw,h:bh,vw:vw,vh:vh,d:d}; return JSON.stringify(window.__lanvedorSichtbar); } catch(e){ return 'fehler'; } })(" + wx + "," + wy + ")";
                var akt = await _web.CoreWebView2.ExecuteScriptAsync(js);
                Program.Marke("sichtbar:" + akt.Trim('"').Replace("\"", "'"));
            }
            catch { }
        }

        /// <summary>
        /// Zoom so nachziehen, dass die Seite die gewuenschte Breite hat.
        /// </summary>
        private async Task FensterNachziehen()
        {
            if (_umgebung.Breite <= 0 || _umgebung.Hoehe <= 0) return;

            var protokoll = Path.Combine(Path.GetTempPath(), "lanvedor-nachziehen.log");
            bool mitschreiben = Program._messen || !string.IsNullOrEmpty(
                Environment.GetEnvironmentVariable("LANVEDOR_STARTMARKEN"));
            Action<string> Notiz = zeile =>
            {
                if (!mitschreiben) return;
                try
                {
                    File.AppendAllText(protokoll,
                        DateTime.Now.ToString("HH:mm:ss.fff") + "  " + zeile + Environment.NewLine);
                }
                catch { }
            };
            Notiz("Start: Fenster " + ClientSize.Width + "x" + ClientSize.Height
                  + "   Soll " + _umgebung.Breite + "x" + _umgebung.Hoehe
                  + "   DpiFaktor " + DpiFaktor().ToString("0.000"));

            // 1. Warten, bis die Seite eine Groesse meldet (bis zu zwanzig Sekunden).
            int warte = 0;
            while (warte < 40)
            {
                var m = await SeitenGroesse();
                if (m.Width > 0 && m.Height > 0) break;
                await Task.Delay(500);
                warte++;
            }

            // 2. Messrunden: messen und den Zoom im Dreisatz anpassen.
            warte = 0;
            while (warte < 6)
            {
                Size seite;
                if (warte == 0)
                {
                    seite = await SeitenGroesse();
                }
                else
                {
                    seite = await SeitenGroesse();
                    for (int i = 0; i < 12 && seite == _vorher; i++) { await Task.Delay(50); seite = await SeitenGroesse(); }
                    await Task.Delay(60);
                    seite = await SeitenGroesse();
                }

                Notiz("Runde " + warte + ": Seite " + seite.Width + "x" + seite.Height
                      + "   Fenster " + ClientSize.Width + "x" + ClientSize.Height
                      + "   Zoom " + _web.ZoomFactor.ToString("0.000"));

                if (seite.Width > 0 && seite.Height > 0)
                {
                    int lueckeBreite = _umgebung.Breite - seite.Width;
                    int lueckeHoehe = _umgebung.Hoehe - seite.Height;
                    if (Math.Abs(lueckeBreite) <= 2 && Math.Abs(lueckeHoehe) <= 2)
                    {
                        Notiz("   passt.");
                        break;
                    }

                    double alt = _web.ZoomFactor;
                    double neu = alt * seite.Width / _umgebung.Breite;
                    if (neu < 0.25) neu = 0.25;   // Zoom mind. 25 Prozent
                    if (neu > 4.0) neu = 4.0;     // und hoechstens 400 Prozent
                    if (Math.Abs(neu - alt) < 0.002)
                    {
                        Notiz("   Zoom aendert sich nicht mehr - Schluss.");
                        break;
                    }
                    Notiz("   -> Zoom " + alt.ToString("0.000") + " auf " + neu.ToString("0.000"));
                    _vorher = seite;
                    _web.ZoomFactor = neu;
                }
                warte++;
            }
        }

        /// <summary>Abmessung der Seite in CSS-Pixeln (innerWidth x innerHeight).</summary>
        private async Task<Size> SeitenGroesse()
        {
            try
            {
                string roh = await _web.CoreWebView2.ExecuteScriptAsync("window.innerWidth + 'x' + window.innerHeight");
                var teile = roh.Trim('"').Split('x');
                int w = 0, h = 0;
                if (teile.Length == 2) { int.TryParse(teile[0], out w); int.TryParse(teile[1], out h); }
                return new Size(w, h);
            }
            catch { return new Size(0, 0); }
        }

        private double DpiFaktor()
        {
            try
            {
                uint dpi = GetDpiForWindow(Handle);
                if (dpi >= 72 && dpi <= 480) return dpi / 96.0;
            }
            catch { }
            var geraet = GeraeteDpi();
            return geraet > 0 ? geraet / 96.0 : 1.0;
        }

        /// <summary>DeviceDpi; 0, wo Windows Forms es nicht kennt (Mono).</summary>
        private int GeraeteDpi()
        {
            try { return DeviceDpiLesen(); }
            catch (MissingMethodException) { return 0; }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private int DeviceDpiLesen() => DeviceDpi;

        // ===================================================================
        //  Nach dem Ende
        // ===================================================================
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Eigenen Datenordner verzoegert loeschen, wenn das WebView2 ihn freigegeben hat.
            if (EigenerDatenordner != "")
            {
                try
                {
                    var ord = EigenerDatenordner;
                    if (ord.IndexOfAny(new[] { '"', '%' }) < 0)
                    {
                        Process.Start(new ProcessStartInfo("cmd.exe",
                            "/c ping -n 6 127.0.0.1 >nul & rd /s /q \"" + ord + "\"")
                        { CreateNoWindow = true, UseShellExecute = false,
                          WindowStyle = ProcessWindowStyle.Hidden });
                    }
                }
                catch { }
            }
            base.OnFormClosed(e);
            try { _web?.Dispose(); } catch { }
            if (_arbeitsOrdner == "") { Aufraeumen.NachEnde(); return; }   // Fenster nie aufgebaut
            // Das WebView2 haelt den Ordner kurz noch fest - ein paar Versuche.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    if (Directory.Exists(_arbeitsOrdner)) Directory.Delete(_arbeitsOrdner, true);
                    break;
                }
                catch { System.Threading.Thread.Sleep(250); }
            }
            Aufraeumen.NachEnde(_arbeitsOrdner);
        }

        // ===================================================================
        //  Alte Arbeitsordner aufraeumen
        // ===================================================================
        private static void AlteArbeitsOrdnerWegraeumen()
        {
            try
            {
                var temp = Path.GetTempPath();
                var eigene = Anwendung.EigeneNummer;
                var jetzt = DateTime.Now;
                foreach (var ordner in Directory.GetDirectories(temp, "lanvedor-installer-*"))
                {
                    try
                    {
                        // Name: lanvedor-installer-<Prozessnummer>-<Ticks>
                        var bausteine = Path.GetFileName(ordner).Split('-');
                        if (bausteine.Length < 4) continue;
                        int nummer;
                        if (!int.TryParse(bausteine[2], out nummer)) continue;
                        if (nummer == eigene) continue;
                        if ((jetzt - Directory.GetCreationTime(ordner)).TotalMinutes < 1) continue;
                        try
                        {
                            // Laeuft der Prozess noch? Dann nicht anruehren.
                            using (Process.GetProcessById(nummer)) { continue; }
                        }
                        catch (ArgumentException) { /* nicht mehr da - Rest aufraeumen */ }
                        Directory.Delete(ordner, true);
                    }
                    catch { /* anderer Prozess haelt den Ordner; spaeter erneut */ }
                }
            }
            catch { }
        }

        private sealed class Fruehflaeche : Panel
        {
            public Fruehflaeche()
            {
                DoubleBuffered = true;
                SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                         | ControlStyles.OptimizedDoubleBuffer, true);
            }
        }
    }
}
