/*
 * Decides whether this setup may install by comparing the packaged config's "version" with the
 * DisplayVersion registered under the Uninstall key for the derived id. Pruefen is the core check,
 * and FensterlaufBeenden wraps it for startup. That path reads config.json from the package, calls
 * Pruefen, and then lets the normal run continue, defers the choice to the main window through the
 * Hinweis fields, prints a probe line, or shows a repair/uninstall dialog. Pruefen stores the
 * registered ModifyPath and UninstallString in static fields. Waehlen and FensterlaufBeenden later
 * read those fields, so Pruefen has to run before a choice can start anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Lanvedor.InstallerHost
{
    // Vergleicht die als "version" eingepackte Version mit der registrierten
    // (DisplayVersion) und entscheidet, ob installiert werden darf.
    internal static class Versionswache
    {
        /// <summary>
        /// Frei means installing may proceed: no packaged or registered version, numbers that
        /// cannot be compared, an older installed version, or the same number with a missing or
        /// older EXE. Gleich means the same version is installed, and Neuer means the installed
        /// version is newer.
        /// </summary>
        internal enum Ergebnis
        {
            Frei = 0,
            Gleich = 1,
            Neuer = 2,
        }

        /// <summary>
        /// These are set only when FensterlaufBeenden hands the decision to the main window.
        /// HinweisArt is then "neuer" or "gleich", and Waehlen checks it before starting anything.
        /// </summary>
        internal static string HinweisArt = "";
        internal static string HinweisInstalliert = "";
        internal static string HinweisEigene = "";

        /// <summary>
        /// These are overwritten by InstallierteVersion on each Pruefen call that reaches the
        /// registry lookup. An early return on an empty packaged version leaves their previous
        /// values in place.
        /// </summary>
        private static string _aendern = "";
        private static string _entfernen = "";

        /// <summary>
        /// The result is Neuer when Vergleichen is negative. For example, packaged 1.2 against
        /// installed 1.3 gives -1, so Neuer. Packaged 2.0 against installed 1.9 gives 1, so Frei.
        /// Versions that cannot be compared also give Frei, and installiert stays empty when
        /// nothing is registered.
        /// </summary>
        internal static Ergebnis Pruefen(JWert cfg, out string installiert)
        {
            installiert = "";
            var eigene = cfg["version"].AlsText("").Trim();
            if (eigene == "") return Ergebnis.Frei;
            // Besides returning the version, this fills _aendern and _entfernen with the commands
            // from the same registry key.
            installiert = InstallierteVersion(RegId(cfg), out _aendern, out _entfernen);
            if (installiert == "") return Ergebnis.Frei;
            var verglichen = Vergleichen(eigene, installiert);
            if (verglichen == null) return Ergebnis.Frei;
            if (verglichen == 0)
            {
                // Gleiche Nummer – gleiche Datei? Fehlt die EXE im
                // Installationsordner oder ist sie älter, darf neu installiert werden.
                if (!ExeStimmt(cfg, eigene)) return Ergebnis.Frei;
                return Ergebnis.Gleich;
            }
            return verglichen < 0 ? Ergebnis.Neuer : Ergebnis.Frei;
        }

        /// <summary>
        /// Returns true whenever the file check cannot decide: no install location, no candidate
        /// names, a file version of 0.0.0, or any exception. In those cases Gleich stands. It
        /// returns false only when no candidate EXE exists or the file's version is lower than the
        /// packaged one.
        /// </summary>
        internal static bool ExeStimmt(JWert cfg, string eigene)
        {
            try
            {
                var ort = InstallOrt(RegId(cfg));
                if (ort == "") return true;
                // The candidates are startNachInstall first, then exeQuelle. Names containing ".."
                // are dropped so the combined path stays inside the install folder.
                var namen = new[] { cfg["startNachInstall"].AlsText("").Trim(), cfg["exeQuelle"].AlsText("").Trim() }
                        .Where(n => n != "" && !n.Contains(".."))       // kein Verzeichnis-Ausbruch
                        .ToArray();
                if (namen.Length == 0) return true;
                // The first candidate that exists in the install folder is the one whose version
                // is checked.
                var exe = namen
                        .Select(n => Path.Combine(ort, n))
                        .FirstOrDefault(File.Exists);
                if (exe == null) return false;
                var info = FileVersionInfo.GetVersionInfo(exe);
                // A file without a version resource reports zeros here, and that is treated as
                // matching.
                if (info.FileMajorPart == 0 && info.FileMinorPart == 0 && info.FileBuildPart == 0) return true;
                var dateiVersion = info.FileMajorPart + "." + info.FileMinorPart + "." + info.FileBuildPart + "." + info.FilePrivatePart;
                var verglichen = Vergleichen(eigene, dateiVersion);
                // All four parts are compared, missing ones count as 0. Example: packaged "1.4.2",
                // file 1.4.1.0 gives 1, so false and reinstall is allowed.
                return !verglichen.HasValue || verglichen.Value <= 0;
            }
            catch { return true; }
        }

        /// <summary>
        /// True only when a registered version exists and Pruefen still answers Frei. That covers
        /// an older installed version, the same number with a failing EXE check, or numbers that
        /// cannot be compared. Parse errors give false.
        /// </summary>
        internal static bool AelterInstalliert(string cfgRoh)
        {
            try
            {
                string installiert;
                return Pruefen(JWert.Lesen(cfgRoh ?? "{}"), out installiert) == Ergebnis.Frei && installiert != "";
            }
            catch { return false; }
        }

        /// <summary>
        /// Both conditions must hold: the config switch downgradeAn is on, and the installed
        /// version is newer than the packaged one. Any exception gives false.
        /// </summary>
        internal static bool DowngradeErlaubt(string cfgRoh)
        {
            try
            {
                var cfg = JWert.Lesen(cfgRoh ?? "{}");
                string installiert;
                return cfg["downgradeAn"].AlsSchalter(false)
                    && Pruefen(cfg, out installiert) == Ergebnis.Neuer
                    && installiert != "";
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns true when the process should end before the normal window run, and false when
        /// startup continues. Any explicit mode argument skips the check, and so does an uninstall
        /// marker file beside the executable.
        /// </summary>
        internal static bool FensterlaufBeenden(string[] args)
        {
            var modi = new[] { "--reparieren", "--deinstallieren", "--fenster-messen",
                               "--arbeit", "--paket", "--nur-installieren" };
            if (args.Any(modi.Contains)) return false;
            try
            {
                if (System.IO.File.Exists(System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(Anwendung.EigenerPfad) ?? "", ".lanvedor-uninstall.json"))) return false;
                // Without a readable package config there is nothing to compare, so normal startup
                // continues.
                var cfg = KonfigAusPaket();
                if (cfg == null) return false;
                string installiert;
                Ergebnis art = Pruefen(cfg, out installiert);
                if (art == Ergebnis.Frei)
                {
                    // When LANVEDOR_SETUP_PROBE is "1", a result line is printed and the process
                    // ends. The line says MODUS update when a version is registered, and neu
                    // otherwise.
                    if (Environment.GetEnvironmentVariable("LANVEDOR_SETUP_PROBE") == "1")
                    {
                        Console.WriteLine("VERSIONSWACHE Frei | MODUS " + (installiert != "" ? "update" : "neu"));
                        return true;
                    }
                    return false;
                }
                // With downgradeAn on, a newer installed version is only logged, and the normal
                // run performs the downgrade.
                if (art == Ergebnis.Neuer && installiert != "" && cfg["downgradeAn"].AlsSchalter(false))
                {
                    Protokoll("Versionswache: Downgrade erlaubt (Setup " + cfg["version"].AlsText("") + ", installiert " + installiert + ")");
                    if (Environment.GetEnvironmentVariable("LANVEDOR_SETUP_PROBE") == "1")
                    {
                        Console.WriteLine("VERSIONSWACHE Neuer | MODUS downgrade");
                        return true;
                    }
                    return false;
                }
                var sprache = FensterSprache(cfg);
                var text = Meldung(art, sprache, cfg["version"].AlsText(""), installiert);
                var titel = cfg["produktVoll"].AlsText("");
                if (titel.Trim() == "") titel = cfg["produkt"].AlsText("LANVEDOR Installer");
                Protokoll("Versionswache: " + art + " (Setup " + cfg["version"].AlsText("") + ", installiert " + installiert + ")");
                bool probe = Environment.GetEnvironmentVariable("LANVEDOR_SETUP_PROBE") == "1";
                // The exit code is set before branching so that the probe and dialog endings carry
                // the Neuer or Gleich code. The deferred path below resets it to 0.
                Environment.ExitCode = Rueckgabe(art);
                // In probe mode a newer installation only prints a line; the repair/uninstall
                // choice exists only for the same version.
                if (art == Ergebnis.Neuer && probe)
                {
                    Console.WriteLine("VERSIONSWACHE " + art + " | " + sprache + " | " + text.Replace("\n", " "));
                    return true;
                }
                var vorgabe = (Environment.GetEnvironmentVariable("LANVEDOR_SETUP_PROBE_WAHL") ?? "").Trim();
                // With no probe and no preset choice, the main window decides. The hint fields are
                // filled, false is returned so the window opens, and Waehlen acts later.
                if (!probe && vorgabe == "")
                {
                    // Die Entscheidung fällt im Hauptfenster.
                    HinweisArt = art == Ergebnis.Neuer ? "neuer" : "gleich";
                    HinweisInstalliert = OhneV(installiert);
                    HinweisEigene = OhneV(cfg["version"].AlsText(""));
                    Environment.ExitCode = 0;
                    return false;
                }
                // This is reached only with a probe or a preset choice. Outside probe mode, Neuer
                // simply ends without starting anything.
                if (art == Ergebnis.Neuer) return true;
                var vorgabeKlein = (Environment.GetEnvironmentVariable("LANVEDOR_SETUP_PROBE_WAHL") ?? "").Trim().ToLowerInvariant();
                // In probe mode the choice defaults to "reparieren". Otherwise a preset from
                // LANVEDOR_SETUP_PROBE_WAHL wins over the dialog.
                var wahl = probe
                    ? (vorgabeKlein == "" ? "reparieren" : vorgabeKlein)
                    : (vorgabeKlein != "" ? vorgabeKlein : Fragen(titel, text, sprache));
                // "reparieren" maps to ModifyPath and "deinstallieren" to UninstallString. Any
                // other choice, such as "abbrechen", or an empty registry value yields no command.
                var befehl = wahl == "reparieren" ? _aendern : wahl == "deinstallieren" ? _entfernen : "";
                if (probe)
                {
                    Console.WriteLine("VERSIONSWACHE " + art + " | " + sprache + " | " + text.Replace("\n", " ") + " | WAHL " + wahl + " | START " + befehl);
                    return true;
                }
                if (befehl != "") Starten(befehl);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Removes a leading v or V, an optional dot and the whitespace after it. For example,
        /// "v.1.2" becomes "1.2" and " V 3" becomes "3".
        /// </summary>
        internal static string OhneV(string v)
        {
            return Regex.Replace((v ?? "").Trim(), "^[vV]\\.?\\s*", "");
        }

        /// <summary>
        /// Called with the choice made in the main window. The command is started only when
        /// HinweisArt is "gleich"; for "neuer" the choice is just logged.
        /// </summary>
        internal static void Waehlen(string wahl)
        {
            var w = (wahl ?? "").Trim().ToLowerInvariant();
            Protokoll("Versionswache (Fenster): " + HinweisArt + " -> " + w);
            var befehl = w == "reparieren" ? _aendern : w == "deinstallieren" ? _entfernen : "";
            if (befehl != "" && HinweisArt == "gleich") Starten(befehl);
        }

        /// <summary>
        /// Frei, including any value not listed, maps to StillesSetup.Erfolg.
        /// </summary>
        internal static int Rueckgabe(Ergebnis e)
        {
            switch (e)
            {
                case Ergebnis.Neuer: return StillesSetup.NeuereInstalliert;
                case Ergebnis.Gleich: return StillesSetup.BereitsInstalliert;
            }
            return StillesSetup.Erfolg;
        }

        internal static string RegId(JWert cfg)
        {
            return RegId(cfg["regId"].AlsText(""), cfg["produkt"].AlsText(""));
        }

        /// <summary>
        /// An explicit regId wins. Otherwise the product name is reduced to letters and digits.
        /// Example: "My App 2" gives "LANVEDOR-MyApp2"; an empty or symbol-only name gives
        /// "LANVEDOR-Programm".
        /// </summary>
        internal static string RegId(string roh, string produkt)
        {
            roh = (roh ?? "").Trim();
            if (roh != "") return roh;
            produkt = (produkt ?? "").Trim();
            if (produkt == "") produkt = "Programm";
            var b = new string(produkt.Where(char.IsLetterOrDigit).ToArray());
            return "LANVEDOR-" + (b == "" ? "Programm" : b);
        }

        /// <summary>
        /// Searches the current user's key first, then the 64-bit and 32-bit machine views. It
        /// returns the first InstallLocation that, after environment variables are expanded, is an
        /// existing directory, and "" otherwise. Errors in one view just move on to the next.
        /// </summary>
        internal static string InstallOrt(string regId)
        {
            foreach (var (hive, view) in new[]
            {
                (RegistryHive.CurrentUser, RegistryView.Default),
                (RegistryHive.LocalMachine, RegistryView.Registry64),
                (RegistryHive.LocalMachine, RegistryView.Registry32),
            })
            {
                try
                {
                    using (RegistryKey b = RegistryKey.OpenBaseKey(hive, view))
                    using (RegistryKey k = b.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + regId))
                    {
                        var ort = System.Environment.ExpandEnvironmentVariables((k?.GetValue("InstallLocation") as string ?? "").Trim());
                        if (ort != "" && Directory.Exists(ort)) return ort;
                    }
                }
                catch { /* anderer Spiegel / kein Recht */ }
            }
            return "";
        }

        /// <summary>
        /// Uses the same search order as InstallOrt. A key is skipped when it is missing, has an
        /// empty DisplayVersion, or names an InstallLocation that no longer exists, so stale
        /// entries do not count. The first accepted key supplies the version and both commands.
        /// </summary>
        private static string InstallierteVersion(string regId, out string aendern, out string entfernen)
        {
            aendern = "";
            entfernen = "";
            foreach (var (hive, view) in new[]
            {
                (RegistryHive.CurrentUser, RegistryView.Default),
                (RegistryHive.LocalMachine, RegistryView.Registry64),
                (RegistryHive.LocalMachine, RegistryView.Registry32),
            })
            {
                try
                {
                    using (RegistryKey b = RegistryKey.OpenBaseKey(hive, view))
                    using (RegistryKey k = b.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + regId))
                    {
                        if (k == null) continue;
                        var version = (k.GetValue("DisplayVersion") as string ?? "").Trim();
                        if (version == "") continue;
                        var ort = (k.GetValue("InstallLocation") as string ?? "").Trim();
                        if (ort != "" && !Directory.Exists(Environment.ExpandEnvironmentVariables(ort))) continue;
                        aendern = (k.GetValue("ModifyPath") as string ?? "").Trim();
                        entfernen = (k.GetValue("UninstallString") as string ?? "").Trim();
                        return version;
                    }
                }
                catch { /* anderer Spiegel / kein Recht */ }
            }
            return "";
        }

        internal static int? Vergleichen(string a, string b)
        {
            int[] Teile(string s)
            {
                // Every leading v or V is removed. The split on '.', '-', '+' and space means
                // "1.2.3-beta" yields [1,2,3].
                var stuecke = s.Trim().TrimStart('v', 'V').Split('.', '-', '+', ' ');
                var zahlen = new List<int>();
                foreach (var m in stuecke)
                {
                    if (m == "") continue;
                    int n;
                    // Parsing stops at the first piece that is not plain digits: signs, letters
                    // and values above int.MaxValue all stop it. So "1.2beta.5" yields only [1].
                    if (!int.TryParse(m, NumberStyles.None, CultureInfo.InvariantCulture, out n)) break;
                    zahlen.Add(n);
                }
                return zahlen.ToArray();
            }

            var x = Teile(a);
            var y = Teile(b);
            if (x.Length == 0 || y.Length == 0) return null;
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int l = i < x.Length ? x[i] : 0;
                int r = i < y.Length ? y[i] : 0;
                if (l != r) return l < r ? -1 : 1;
            }
            return 0;
        }

        /// <summary>
        /// Unpacks only entries ending in config.json into a temp folder named by ticks. It prefers
        /// a top-level config.json and otherwise takes the first one found below. The finally block
        /// deletes the folder on every path, and any failure returns null.
        /// </summary>
        private static JWert KonfigAusPaket()
        {
            string ziel = "";
            try
            {
                string pfad;
                long start, laenge;
                if (!Paket.Finden(out pfad, out start, out laenge)) return null;
                ziel = Path.Combine(Path.GetTempPath(), "lanvedor-ver-" + DateTime.Now.Ticks);
                Paket.Auspacken(pfad, start, laenge, ziel, null,
                    n => n.EndsWith("config.json", StringComparison.OrdinalIgnoreCase));
                var datei = Path.Combine(ziel, "config.json");
                if (!File.Exists(datei))
                {
                    var gefunden = Directory.GetFiles(ziel, "config.json", SearchOption.AllDirectories);
                    if (gefunden.Length == 0) return null;
                    datei = gefunden[0];
                }
                return JWert.Lesen(File.ReadAllText(datei));
            }
            catch { return null; }
            finally
            {
                try
                {
                    if (ziel != "" && Directory.Exists(ziel)) Directory.Delete(ziel, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Collects sprache1Code through sprache12Code, using "de" and "en" as defaults for the
        /// first two. A UI culture of de-AT or de-CH becomes "at" or "ch". If that code is not
        /// configured, the result falls back to "de" when present, then the first configured code,
        /// then "de". For example, UI de-CH with codes [de,en] gives "de".
        /// </summary>
        private static string FensterSprache(JWert cfg)
        {
            var codes = Enumerable.Range(1, 12)
                .Select(nr => cfg["sprache" + nr + "Code"]
                    .AlsText(nr == 1 ? "de" : nr == 2 ? "en" : "")
                    .Trim().ToLowerInvariant())
                .Where(c => c != "")
                .ToList();
            var kultur = CultureInfo.CurrentUICulture;
            var sprache = kultur.TwoLetterISOLanguageName.ToLowerInvariant();
            if (sprache == "de" && kultur.Name.EndsWith("-AT", StringComparison.OrdinalIgnoreCase)) sprache = "at";
            if (sprache == "de" && kultur.Name.EndsWith("-CH", StringComparison.OrdinalIgnoreCase)) sprache = "ch";
            if (codes.Contains(sprache)) return sprache;
            if ((sprache == "at" || sprache == "ch") && codes.Contains("de")) return "de";
            return codes.Count > 0 ? codes[0] : "de";
        }

        /// <summary>
        /// "at" and "ch" use the German text, and unknown codes get English. For Gleich the
        /// packaged version follows after a blank line. For Neuer, {0} is the installed version and
        /// {1} the packaged one.
        /// </summary>
        internal static string Meldung(Ergebnis e, string sprache, string eigene, string installiert)
        {
            var s = (sprache ?? "").ToLowerInvariant();
            if (s == "at" || s == "ch") s = "de";
            string text;
            if (e == Ergebnis.Gleich)
            {
                switch (s)
                {
                    case "de": text = "Diese Version ist bereits installiert."; break;
                    case "fr": text = "Cette version est déjà installée."; break;
                    case "es": text = "Esta versión ya está instalada."; break;
                    case "it": text = "Questa versione è già installata."; break;
                    case "da": text = "Denne version er allerede installeret."; break;
                    case "nl": text = "Deze versie is al geïnstalleerd."; break;
                    case "pl": text = "Ta wersja jest już zainstalowana."; break;
                    case "ru": text = "Эта версия уже установлена."; break;
                    case "sv": text = "Den här versionen är redan installerad."; break;
                    default: text = "This version is already installed."; break;
                }
                return text + "\n\n" + eigene;
            }
            switch (s)
            {
                case "de": text = "Eine neuere Version ({0}) ist bereits installiert. Diese ältere Version ({1}) wird nicht installiert."; break;
                case "fr": text = "Une version plus récente ({0}) est déjà installée. Cette version plus ancienne ({1}) ne sera pas installée."; break;
                case "es": text = "Ya está instalada una versión más reciente ({0}). Esta versión anterior ({1}) no se instalará."; break;
                case "it": text = "È già installata una versione più recente ({0}). Questa versione precedente ({1}) non verrà installata."; break;
                case "da": text = "En nyere version ({0}) er allerede installeret. Denne ældre version ({1}) bliver ikke installeret."; break;
                case "nl": text = "Er is al een nieuwere versie ({0}) geïnstalleerd. Deze oudere versie ({1}) wordt niet geïnstalleerd."; break;
                case "pl": text = "Nowsza wersja ({0}) jest już zainstalowana. Ta starsza wersja ({1}) nie zostanie zainstalowana."; break;
                case "ru": text = "Уже установлена более новая версия ({0}). Эта старая версия ({1}) не будет установлена."; break;
                case "sv": text = "En nyare version ({0}) är redan installerad. Den här äldre versionen ({1}) installeras inte."; break;
                default: text = "A newer version ({0}) is already installed. This older version ({1}) will not be installed."; break;
            }
            return string.Format(text, installiert, eigene);
        }

        /// <summary>
        /// The order is always repair, uninstall, cancel, and Fragen relies on those positions.
        /// </summary>
        internal static string[] Knopftexte(string sprache)
        {
            var s = (sprache ?? "").ToLowerInvariant();
            if (s == "at" || s == "ch") s = "de";
            switch (s)
            {
                case "de": return new[] { "Reparieren", "Deinstallieren", "Abbrechen" };
                case "fr": return new[] { "Réparer", "Désinstaller", "Annuler" };
                case "es": return new[] { "Reparar", "Desinstalar", "Cancelar" };
                case "it": return new[] { "Ripara", "Disinstalla", "Annulla" };
                case "da": return new[] { "Reparer", "Afinstaller", "Annuller" };
                case "nl": return new[] { "Herstellen", "Verwijderen", "Annuleren" };
                case "pl": return new[] { "Napraw", "Odinstaluj", "Anuluj" };
                case "ru": return new[] { "Восстановить", "Удалить", "Отмена" };
                case "sv": return new[] { "Reparera", "Avinstallera", "Avbryt" };
                default: return new[] { "Repair", "Uninstall", "Cancel" };
            }
        }

        /// <summary>
        /// Shows a modal dialog and returns "reparieren", "deinstallieren" or "abbrechen". Closing
        /// the window without a button keeps the preset "abbrechen". Enter triggers repair and Esc
        /// triggers cancel.
        /// </summary>
        private static string Fragen(string titel, string text, string sprache)
        {
            var knoepfe = Knopftexte(sprache);
            using (var f = new Form
            {
                Text = titel,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                StartPosition = FormStartPosition.CenterScreen,
                ShowInTaskbar = true,
                AutoScaleMode = AutoScaleMode.Dpi,
                Font = new Font("Segoe UI", 9.5f),
                ClientSize = new Size(460, 170),
            })
            {
                string wahl;

                // The local function captures wahl and the form, so a click stores its value and
                // closes the dialog.
                Button Knopf(string t, int x, string w)
                {
                    var knopf = new Button { Text = t, Left = x, Top = 118, Width = 130, Height = 32 };
                    knopf.Click += (o, a) =>
                    {
                        wahl = w;
                        f.Close();
                    };
                    f.Controls.Add(knopf);
                    return knopf;
                }

                try { f.Icon = Icon.ExtractAssociatedIcon(Anwendung.EigenerPfad); }
                catch { }
                var hinweis = new Label { Text = text, Left = 20, Top = 20, Width = 420, Height = 80 };
                f.Controls.Add(hinweis);
                wahl = "abbrechen";
                var reparieren = Knopf(knoepfe[0], 20, "reparieren");
                Knopf(knoepfe[1], 165, "deinstallieren");
                var abbrechen = Knopf(knoepfe[2], 310, "abbrechen");
                f.AcceptButton = reparieren;
                f.CancelButton = abbrechen;
                Application.EnableVisualStyles();
                f.ShowDialog();
                return wahl;
            }
        }

        /// <summary>
        /// Splits a registry command line into program and arguments. A quoted command takes the
        /// text between the first pair of quotes. Otherwise the program runs up to and including
        /// the first ".exe". For example, "MsiExec.exe /x" gives the program "MsiExec.exe" and the
        /// argument "/x". Failures are only logged.
        /// </summary>
        private static void Starten(string befehl)
        {
            try
            {
                befehl = befehl.Trim();
                string exe, argumente;
                if (befehl.StartsWith("\""))
                {
                    int ende = befehl.IndexOf('"', 1);
                    exe = befehl.Substring(1, ende - 1);
                    argumente = befehl.Substring(ende + 1).Trim();
                }
                else
                {
                    int pos = befehl.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    exe = pos > 0 ? befehl.Substring(0, pos + 4) : befehl;
                    argumente = pos > 0 ? befehl.Substring(pos + 4).Trim() : "";
                }
                Protokoll("Versionswache startet: " + exe + " " + argumente);
                Process.Start(new ProcessStartInfo(exe, argumente)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
                });
            }
            catch (Exception ex)
            {
                Protokoll("Versionswache: Start fehlgeschlagen: " + ex.Message);
            }
        }

        /// <summary>
        /// Appends a timestamped line tagged with the process id to a shared log file in the temp
        /// folder. Write errors are ignored.
        /// </summary>
        private static void Protokoll(string zeile)
        {
            try
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "LANVEDOR-Setup.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + Anwendung.EigeneNummer + "] " + zeile + "\r\n",
                    Encoding.UTF8);
            }
            catch { }
        }
    }
}
