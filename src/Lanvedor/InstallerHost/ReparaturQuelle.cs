/*
 * Finds a setup executable that can repair the installed program and lists which installed files
 * are broken, both from the checklist JSON in the program folder. Suchen tries three sources in
 * order: the setup path remembered in the checklist, a download of the same version from the
 * update server, and finally a file chosen by hand or named in an environment variable. Every
 * candidate must pass Passt. Schreiben writes the checklist at install time, Defekte compares it
 * against the disk, and LetzterFehler carries the reason for the last failed search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Lanvedor.InstallerHost
{
    /// <summary>
    /// Sucht für eine Reparatur ein passendes Setup anhand der Prüfliste, die beim Installieren in den
    /// Programmordner geschrieben wird, und prüft die installierten Dateien gegen diese Liste.
    /// </summary>
    internal static class ReparaturQuelle
    {
        internal const string ListenName = "lanvedor-pruefliste.json";
        /// <summary>
        /// Suchen clears this at its start and sets it only when it fails, so callers read it after
        /// a false result.
        /// </summary>
        internal static string LetzterFehler = "";
        // Nur wenn gesetzt, darf die Suche einen Auswahldialog zeigen.
        internal static bool DialogErlaubt;

        /// <summary>
        /// The program folder is the directory of the running executable. The checklist and every
        /// relative path in it resolve against this folder.
        /// </summary>
        private static string Ordner => Path.GetDirectoryName(Anwendung.EigenerPfad) ?? "";

        /// <summary>
        /// Any read or parse failure yields JWert.Nichts, so a broken checklist is treated like a
        /// missing one.
        /// </summary>
        private static JWert ListeLesen()
        {
            try
            {
                var pfad = Path.Combine(Ordner, ListenName);
                return File.Exists(pfad) ? JWert.Lesen(File.ReadAllText(pfad, Encoding.UTF8)) : JWert.Nichts;
            }
            catch { return JWert.Nichts; }
        }

        /// <summary>"vV." abräumen, damit 1.19.1 und v1.19.1 gleich zählen.</summary>
        internal static string Rein(string v) => Regex.Replace((v ?? "").Trim(), @"^[vV](ersion)?\.?\s*", "");

        /// <summary>Prüft, ob eine Datei dasselbe Programm in der nötigen Ausgabe trägt: die Setup-Ebene, das
        /// Programmarchiv und die Angabe zur Ausgabe müssen zusammen stimmen.</summary>
        internal static bool Passt(string pfad, string version, string regId, out long anfang, out long laenge, out string warum)
        {
            // The out values are reset first, so every failure path returns zeros together with a
            // reason.
            anfang = 0; laenge = 0; warum = "";
            try
            {
                if (string.IsNullOrEmpty(pfad) || !File.Exists(pfad)) { warum = "nicht gefunden"; return false; }
                // anfang and laenge locate the embedded package inside the file. They are needed
                // right away to read that package's own config.json.
                if (!Paket.Suchen(pfad, out anfang, out laenge) || !Paket.HatProgrammInhalt(pfad, anfang, laenge))
                { warum = "kein Setup mit Programmdateien"; return false; }
                var c = JWert.Lesen(Paket.EintragLesen(pfad, anfang, laenge, "config.json"));
                var v = Rein(c["version"].AlsText(""));
                // An empty expected or found version skips the comparison. Because both sides pass
                // through Rein, "v1.19.1" matches "1.19.1".
                if (version != "" && v != "" && !string.Equals(v, Rein(version), StringComparison.OrdinalIgnoreCase))
                { warum = $"Version {v} statt {Rein(version)}"; return false; }
                var id = c["regId"].AlsText("");
                // Without a regId, the id is derived from the product name: only letters and
                // digits are kept, behind the fixed prefix. For example, "My App 2" becomes the
                // prefix plus "MyApp2", and an empty result leaves the id empty.
                if (id == "") { var p = new string(c["produkt"].AlsText("").Where(char.IsLetterOrDigit).ToArray()); id = p == "" ? "" : "LANVEDOR-" + p; }
                // As with the version, an empty id on either side skips this check.
                if (regId != "" && id != "" && !string.Equals(id, regId, StringComparison.OrdinalIgnoreCase))
                { warum = "anderes Programm"; return false; }
                return true;
            }
            catch (Exception e) { warum = e.Message; return false; }
        }

        internal static bool Suchen(out string pfad, out long anfang, out long laenge)
        {
            pfad = ""; anfang = 0; laenge = 0; LetzterFehler = "";
            var l = ListeLesen();
            // Without a checklist there is nothing to compare against, so no source is tried at
            // all.
            if (!l.IstDa) { LetzterFehler = "Keine Prüfliste im Programmordner."; return false; }
            var v = l["version"].AlsText(""); var id = l["regId"].AlsText(""); var gemerkt = l["setup"].AlsText("");

            // Erstens das in der Prüfliste gemerkte Setup, wenn es noch passt; das braucht keinen Dialog.
            if (Passt(gemerkt, v, id, out anfang, out laenge, out var gemerktGrund)) { pfad = gemerkt; return true; }

            // Zweitens der Update-Server: bietet er noch genau diese Version an, wird sie geladen und geprüft.
            var kennung = l["kennung"].AlsText("");
            // Holds why the server route failed. It keeps this text when the checklist has no
            // identifier, and it ends up in the final error message.
            var verbindungsgrund = "keine Update-Kennung";
            if (kennung != "")
            {
                try
                {
                    var plan = ServerUpdate.Pruefen(kennung);
                    // The server's current version must equal the installed one after Rein,
                    // because a newer offer cannot restore the installed files.
                    if (plan.Ok && string.Equals(Rein(plan.Version), Rein(v), StringComparison.OrdinalIgnoreCase))
                    {
                        // Laden returns "" on failure and puts its reason in laden. A successful
                        // download must still pass Passt, whose reason then replaces
                        // verbindungsgrund.
                        var u = ServerUpdate.Laden(plan, null, out var laden);
                        if (u != "" && Passt(u, v, id, out anfang, out laenge, out verbindungsgrund)) { pfad = u; return true; }
                        if (u == "") verbindungsgrund = laden;
                    }
                    else verbindungsgrund = plan.Ok ? $"auf dem Server liegt Version {plan.Version}" : (plan.Fehler != "" ? plan.Fehler : plan.Grund);
                }
                catch (Exception e) { verbindungsgrund = e.Message; }
            }

            // Drittens die Auswahl von Hand, wenn ein Dialog erlaubt ist, oder ein über die Umgebung
            // vorgegebener Pfad.
            var wahl = Environment.GetEnvironmentVariable("LANVEDOR_PROBE_SETUP_WAHL") ?? "";
            // The environment variable skips the dialog and works even when DialogErlaubt is
            // false.
            if (DialogErlaubt || wahl != "")
            {
                var z = wahl != "" ? wahl : SetupWaehlen(l["produkt"].AlsText(""), v);
                if (z != "")
                {
                    if (Passt(z, v, id, out anfang, out laenge, out var warum)) { pfad = z; return true; }
                    // A chosen file that does not fit ends the search at once with its own reason,
                    // without the summary below.
                    LetzterFehler = "Das gewählte Setup passt nicht (" + warum + ")."; return false;
                }
            }
            // The summary reports why both automatic sources failed and how many files Defekte
            // finds broken, so the user can tell whether a repair is needed at all.
            var defekt = Defekte().Count;
            LetzterFehler = $"Für die Reparatur wird das Setup von Version {Rein(v)} gebraucht " +
                            $"(gemerktes Setup: {gemerktGrund}; Update-Server: {verbindungsgrund}). " +
                            (defekt > 0 ? $"{defekt} Datei(en) fehlen oder sind beschädigt." : "Alle Programmdateien sind unverändert.");
            return false;
        }

        /// <summary>Relative Pfade der Dateien, die fehlen oder deren Größe (und, wo eingetragen, Prüfsumme)
        /// nicht mehr stimmt.</summary>
        internal static List<string> Defekte()
        {
            var fehlend = new List<string>();
            foreach (var d in ListeLesen()["dateien"].Liste)
            {
                // Entries without a path are skipped.
                var rel = d["p"].AlsText(""); if (rel == "") continue;
                var pfad = Path.Combine(Ordner, rel);
                // Any error while reading a file counts that file as broken.
                try
                {
                    var g = d["g"].AlsText(""); var h = d["h"].AlsText("");
                    // The stored size is compared as decimal text, and the hash check runs only
                    // when the entry has an h value. Schreiben writes only p and g, so lists it
                    // creates are checked by size alone.
                    if (!File.Exists(pfad) || new FileInfo(pfad).Length.ToString() != g || (h != "" && Hash(pfad) != h)) fehlend.Add(rel);
                }
                catch { fehlend.Add(rel); }
            }
            return fehlend;
        }

        internal static string Hash(string datei)
        {
            using var sha = SHA256.Create();
            using var s = File.OpenRead(datei);
            // Lower-case hex, 64 characters long, in the same form as the h entries are compared
            // against.
            return string.Concat(sha.ComputeHash(s).Select(b => b.ToString("x2")));
        }

        /// <summary>Prüfliste schreiben; das in ihr stehende Setup bleibt, wenn keines neu benannt wird.</summary>
        internal static void Schreiben(string ziel, IEnumerable<string> rels, string version, string regId, string produkt, string kennung, string setup)
        {
            var alt = JWert.Nichts;
            try { var pfad = Path.Combine(ziel, ListenName); if (File.Exists(pfad)) alt = JWert.Lesen(File.ReadAllText(pfad, Encoding.UTF8)); } catch { }
            // An empty setup argument keeps the path from the previous checklist, so a later
            // rewrite does not lose the remembered setup.
            if (string.IsNullOrEmpty(setup)) setup = alt["setup"].AlsText("");

            var dateien = new List<string>();
            // Paths that differ only in case are written once, and files that do not exist under
            // ziel are left out.
            foreach (var rel in rels.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var p = Path.Combine(ziel, rel);
                // Paths are stored with forward slashes, which Path.Combine and the Windows file
                // functions in Defekte accept.
                if (File.Exists(p)) dateien.Add(Json.Objekt("p", Json.Text(rel.Replace('\\', '/')), "g", Json.Text(new FileInfo(p).Length.ToString())));
            }
            var inhalt = Json.Objekt(
                "version", Json.Text(version),
                "regId", Json.Text(regId),
                "produkt", Json.Text(produkt),
                "kennung", Json.Text(kennung),
                "setup", Json.Text(setup),
                "dateien", Json.Feld(dateien));
            // Written as UTF-8 without a byte order mark, replacing any existing list.
            File.WriteAllText(Path.Combine(ziel, ListenName), inhalt, new UTF8Encoding(false));
        }

        private static string SetupWaehlen(string produkt, string version)
        {
            var pfad = "";
            // The dialog runs on its own STA thread, as Windows Forms dialogs require, and the
            // caller blocks on Join until the dialog closes.
            var t = new Thread(() =>
            {
                try
                {
                    // An invisible, topmost 1×1 form is the owner, so the dialog appears in front
                    // even when the process shows no other window.
                    using var boden = new Form { TopMost = true, ShowInTaskbar = false, Opacity = 0, Width = 1, Height = 1, StartPosition = FormStartPosition.CenterScreen };
                    boden.Show();
                    using var d = new OpenFileDialog
                    {
                        Title = $"{(produkt != "" ? produkt + " " : "")}{Rein(version)} – Setup wählen",
                        Filter = "Setup (*.exe)|*.exe",
                        CheckFileExists = true,
                        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Downloads",
                    };
                    if (d.ShowDialog(boden) == DialogResult.OK) pfad = d.FileName;
                }
                catch { }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start(); t.Join();
            // Stays "" when the dialog is cancelled or throws.
            return pfad;
        }
    }
}
