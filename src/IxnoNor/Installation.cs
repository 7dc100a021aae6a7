/*
 * Installs the package: the payload/ entries into the target folder, the host without its package
 * plus config.json and the pages beside them as the uninstaller, the shortcuts the options ask
 * for, the Uninstall registry key, and the record .lanvedor-uninstall.json that the uninstall reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IxnoNor
{
    internal sealed class Installation
    {
        internal const string UninstallSchluessel = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        internal const string Deinstallierer = "Uninstall.exe";

        private readonly Konfig _cfg;
        private readonly string _ordner;
        private readonly Paket _paket;
        private readonly Action<int, string> _melden;

        public Installation(Konfig cfg, string ordner, Paket paket, Action<int, string> melden)
        {
            _cfg = cfg;
            _ordner = ordner;
            _paket = paket;
            _melden = melden ?? ((p, d) => { });
        }

        public void Ausfuehren(string ziel, Konfig optionen)
        {
            ziel = Wege.Aufloesen(ziel);
            if (string.IsNullOrWhiteSpace(ziel)) throw new ArgumentException("Kein Zielordner angegeben.");
            var namen = _paket.Namen();
            var nutzlast = namen.Where(IstNutzlast).ToList();
            if (nutzlast.Count == 0) throw new InvalidOperationException("Das Paket enthält keinen Programminhalt.");
            Directory.CreateDirectory(ziel);

            for (int i = 0; i < nutzlast.Count; i++)
            {
                string rel = nutzlast[i].Substring("payload/".Length);
                _melden(i * 90 / nutzlast.Count, rel);
                Schreiben(Path.Combine(ziel, rel), _paket.Lesen(nutzlast[i]));
            }

            // Deinstallationsprogramm: derselbe Host ohne Paket, daneben config.json und die Seiten.
            _melden(90, Deinstallierer);
            string host = Path.Combine(ziel, Deinstallierer);
            if (_paket.Anhang != null) Anhang.StubKopieren(_paket.Anhang.Exe, host, _paket.Anhang.Offset);
            else File.Copy(Application.ExecutablePath, host, true);
            foreach (var name in namen.Where(n => !IstNutzlast(n)))
                Schreiben(Path.Combine(ziel, name.Replace('/', Path.DirectorySeparatorChar)), _paket.Lesen(name));

            _melden(95, "Verknüpfungen");
            var links = Verknuepfungen(ziel, optionen);

            string regId = Wege.RegId(_cfg);
            using (var k = Registry.CurrentUser.CreateSubKey(UninstallSchluessel + regId))
            {
                k.SetValue("DisplayName", _cfg.Text("produkt", "Programm"));
                k.SetValue("DisplayVersion", _cfg.Text("version", ""));
                k.SetValue("InstallLocation", ziel);
                k.SetValue("UninstallString", "\"" + host + "\"");
            }

            var merk = new Dictionary<string, object>
            {
                { "installDir", ziel },
                { "produkt", _cfg.Text("produkt", "Programm") },
                { "regId", regId },
                { "verknuepfungen", links.ToArray() },
                { "feedbackUrl", _cfg.Text("feedbackUrl", "") },
            };
            File.WriteAllText(Path.Combine(ziel, ".lanvedor-uninstall.json"), new Konfig(merk).AlsJson(), new System.Text.UTF8Encoding(false));
            _melden(100, "");
        }

        private static bool IstNutzlast(string name)
        {
            return name.StartsWith("payload/", StringComparison.OrdinalIgnoreCase);
        }

        private static void Schreiben(string pfad, byte[] inhalt)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(pfad));
            File.WriteAllBytes(pfad, inhalt);
        }

        /// <summary>
        /// Desktop- und Startmenü-Verknüpfungen nach den Haken der Seite, in den Ordnern aus Wege
        /// (also nach den Profilschaltern). Fehlt die Shell (kein COM), wird das gemeldet und die
        /// Installation läuft weiter.
        /// </summary>
        private List<string> Verknuepfungen(string ziel, Konfig optionen)
        {
            var links = new List<string>();
            string exe = _cfg.Text("startNachInstall", "");
            if (exe == "") return links;
            string ziele = Path.Combine(ziel, exe);
            string name = Wege.Erst(_cfg.Text("verknuepfung", ""), _cfg.Text("produkt", ""), "Programm");
            var an = optionen.Objekte("checkboxen").Where(c => c.Bool("an", false)).Select(c => c.Text("funktion", "")).ToList();
            var plan = new List<string[]>();
            if (an.Contains("desktopVerknuepfung"))
                plan.Add(new[] { Path.Combine(Wege.Desktop(), name + ".lnk"), ziele, "" });
            if (an.Contains("startmenuOrdner"))
            {
                string ordner = Wege.StartmenuOrdner(_cfg);
                plan.Add(new[] { Path.Combine(ordner, name + ".lnk"), ziele, "" });
                plan.Add(new[] { Path.Combine(ordner, name + " deinstallieren.lnk"), Path.Combine(ziel, Deinstallierer), "" });
            }
            foreach (var p in plan)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(p[0]));
                    IxnoNor.Verknuepfungen.Anlegen(p[0], ziel, p[1], p[1], name, p[2]);
                    if (File.Exists(p[0])) links.Add(p[0]);
                    else _melden(95, "Verknüpfung nicht angelegt (keine Windows-Shell): " + p[0]);
                }
                catch (Exception ex) { _melden(95, ex.Message); }
            }
            return links;
        }
    }
}
