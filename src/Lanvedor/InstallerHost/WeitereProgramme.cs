/*
 * Creates Start-menu and desktop shortcuts for each extra program listed under "weitereProgramme"
 * in the config, then writes the paths of the shortcuts it created into a small JSON marker in the
 * target folder. Entfernen later reads that marker and deletes exactly those .lnk files. Anlegen
 * must run after the program files are in the target folder, because programs whose exe is missing
 * there are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lanvedor.InstallerHost
{
    /// <summary>
    /// Weitere Programme der Anwendung – in der gelieferten config.json stehen sie unter
    /// „weitereProgramme“ einzeln drin. Je Programm entscheiden die Installations-Optionen:
    /// Startmenü-Programmordner, Startmenü oberste Ebene, Desktop-Verknüpfung.
    ///
    /// Was angelegt wurde, steht in <c>.lanvedor-programme.json</c> im Zielordner: beim Abräumen
    /// werden genau diese Verknüpfungen wieder gelöscht.
    /// </summary>
    static class WeitereProgramme
    {
        internal const string Datei = ".lanvedor-programme.json";

        /// <summary>
        /// Removes characters that are invalid in file names, then trims whitespace and trailing
        /// dots so the result works as a shortcut or icon name; e.g. "Tool: Pro." becomes "Tool
        /// Pro".
        /// </summary>
        static string Sauber(string s)
        {
            var raus = Path.GetInvalidFileNameChars();
            return new string((s ?? "").Where(c => !raus.Contains(c)).ToArray()).Trim().TrimEnd('.');
        }

        /// <summary>
        /// Copies the icon from the "extras" subfolder of the working folder into the target as
        /// lanvedor-prog-&lt;id&gt;.ico, overwriting an older copy. If no icon is named, the file
        /// is absent or the copy fails, the exe path is returned and used as the icon source.
        /// </summary>
        static string Symbol(string arbeitsOrdner, string ziel, string id, string iconDatei, string exe)
        {
            try
            {
                if (iconDatei != "")
                {
                    string ico = Path.Combine(arbeitsOrdner, "extras", iconDatei.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(ico))
                    {
                        string kopie = Path.Combine(ziel, "lanvedor-prog-" + Sauber(id) + ".ico");
                        File.Copy(ico, kopie, true);
                        return kopie;
                    }
                }
            }
            catch { }
            return exe;
        }

        /// <summary>Legt je Programm seine per Installations-Optionen erlaubten Verknüpfungen an.
        /// Gibt die Logzeilen zurück; gemerkt wird die Liste der angelegten Dateien.</summary>
        internal static List<string> Anlegen(JWert cfg, string ziel, string arbeitsOrdner, Optionen o,
            string desktopOrdner, string startmenuOrdner, string startmenuWurzel)
        {
            var log = new List<string>();
            var angelegt = new List<string>();                 // angelegte Verknüpfungen; Marker IMMER danach
            foreach (var p in cfg["weitereProgramme"].Liste)
            {
                string id = p["id"].AlsText("");
                string name = Sauber(p["name"].AlsText(""));
                string exe = p["exe"].AlsText("").Trim().Replace('/', '\\').TrimStart('\\');
                // Entries without an id or exe are skipped, as is any exe path containing "..".
                // Leading backslashes were stripped above so "/bin/a.exe" combines as the relative
                // path bin\a.exe.
                if (id == "" || exe == "" || exe.Contains("..")) continue;
                string exePfad = Path.Combine(ziel, exe);
                if (name == "") name = Sauber(Path.GetFileNameWithoutExtension(exe));
                if (!File.Exists(exePfad)) { log.Add("        Weiteres Programm fehlt im Zielordner: " + exePfad); continue; }
                string symbol = Symbol(arbeitsOrdner, ziel, id, p["iconDatei"].AlsText(""), exePfad);

                var ziele = new List<string>();
                // Each of the three options is checked per program id, so a program can get any
                // subset of the shortcuts; only the Start-menu program folder is created here, not
                // the Start-menu root or desktop folder.
                if (o.AnFuer("startmenuOrdner", id))
                {
                    Directory.CreateDirectory(startmenuOrdner);
                    ziele.Add(Path.Combine(startmenuOrdner, name + ".lnk"));
                }
                if (o.AnFuer("startmenuDirekt", id))
                    ziele.Add(Path.Combine(startmenuWurzel, name + ".lnk"));
                if (o.AnFuer("desktopVerknuepfung", id))
                    ziele.Add(Path.Combine(desktopOrdner, name + ".lnk"));
                foreach (string lnk in ziele)
                {
                    // A shortcut is recorded as created from the return value alone, while the log
                    // line also checks that the file exists; Entfernen checks existence again
                    // before deleting.
                    bool ok = Verknuepfen.Anlegen(lnk, exePfad, ziel, symbol, name, 0, "");
                    log.Add("        " + (ok && File.Exists(lnk) ? "angelegt: " : "NICHT angelegt: ") + lnk);
                    if (ok) angelegt.Add(lnk);
                }
            }
            // Marker IMMER – auch eine leere Liste, damit ein späteres Abräumen nichts Veraltetes löscht.
            try
            {
                // The JSON is built by hand, escaping backslashes and quotes in each path, so
                // C:\a\b.lnk is written as "C:\\a\\b.lnk".
                var sb = new System.Text.StringBuilder("{\"lnk\":[");
                sb.Append(string.Join(",", angelegt.Select(x => "\"" + x.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")));
                sb.Append("]}");
                File.WriteAllText(Path.Combine(ziel, Datei), sb.ToString(), new System.Text.UTF8Encoding(false));
            }
            catch (Exception e) { log.Add("        .lanvedor-programme.json nicht geschrieben: " + e.Message); }
            return log;
        }

        /// <summary>Löscht die in <c>.lanvedor-programme.json</c> gemerkten Verknüpfungsdateien.</summary>
        internal static void Entfernen(string ziel)
        {
            try
            {
                string datei = Path.Combine(ziel ?? "", Datei);
                if (!File.Exists(datei)) return;
                // A missing or unreadable marker means nothing is deleted. Each deletion has its
                // own try, so one locked shortcut does not stop the rest, and only paths ending in
                // .lnk are removed.
                foreach (string lnk in JWert.Lesen(File.ReadAllText(datei))["lnk"].Liste.Select(x => x.AlsText("")))
                {
                    try
                    {
                        if (lnk.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && File.Exists(lnk))
                            File.Delete(lnk);
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
