/*
 * Creates, records and removes per-user autostart Run entries described by the zusatzEintraege
 * list of a config. Anlegen writes each chosen entry to a Run key under HKEY_CURRENT_USER and
 * stores the name and program path of each value it wrote in Datei in the target folder. Entfernen
 * and Beenden read only that record through Gemerkt, so they act on what Anlegen created.
 * RunAufraeumen scans the Run key itself instead. RunPfad picks a separate key whenever
 * ProbeOrte.Wurzel gives a non-empty result for the target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Lanvedor.InstallerHost;

/// <summary>
/// Die zusätzlichen Einträge aus config.json („zusatzEintraege“: je Eintrag „art“, etwa „autostart“,
/// und „haken“, ob er eine eigene Checkbox hat). Was angelegt wurde, steht in <c>.lanvedor-zusatz.json</c>
/// im Zielordner – so wie WeitereProgramme es mit .lanvedor-programme.json hält.
/// </summary>
internal static class Zusatz
{
    internal const string Datei = ".lanvedor-zusatz.json";

    internal static string RunPfad(string ziel) =>
        ProbeOrte.Wurzel(ziel) != "" ? @"Software\LANVEDOR-Probe\Run" : @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// True when any entry is an autostart with haken set; entries without haken count as having no
    /// checkbox.
    /// </summary>
    internal static bool HatHakenAutostart(JWert cfg) =>
        cfg["zusatzEintraege"].Liste.Any(e => e["art"].AlsText("") == "autostart" && e["haken"].AlsSchalter(false));

    /// <summary>Legt die Einträge an; einer mit eigenem Haken nur, wenn dieser gesetzt ist.</summary>
    internal static IEnumerable<string> Anlegen(JWert cfg, string ziel, string exe, string symbol, bool hatHaken, bool an)
    {
        var log = new List<string>();
        var run = new List<(string name, string exe)>();
        foreach (var e in cfg["zusatzEintraege"].Liste)
        {
            var art = e["art"].AlsText("");
            // An entry with its own checkbox is skipped unless the caller both has that checkbox
            // and it is on. Entries whose haken is not set are not held back here.
            if (e["haken"].AlsSchalter(false) && !(hatHaken && an)) { log.Add("        Zusatz " + art + ": nicht gewählt"); continue; }
            if (art != "autostart") { log.Add("        Zusatz " + art + ": unbekannte Art, übersprungen"); continue; }
            // The entry's exe is joined to the target folder unless it is empty or contains "..";
            // in those cases the main exe is used.
            var programm = e["exe"].AlsText("") is var rel && rel != "" && !rel.Contains("..") ? Path.Combine(ziel, rel) : exe;
            // The value name defaults to the program's file name without extension, e.g. Probe for
            // a path ending in Probe.exe.
            var name = e["name"].AlsText(Path.GetFileNameWithoutExtension(programm));
            var arg = e["argument"].AlsText("").Trim();
            using (var k = Registry.CurrentUser.CreateSubKey(RunPfad(ziel)))
                k.SetValue(name, "\"" + programm + "\"" + (arg != "" ? " " + arg : ""), RegistryValueKind.String);
            run.Add((name, programm));
            log.Add("        Autostart: " + name + " = \"" + programm + "\"");
        }
        // The record is written even when nothing was created, then with an empty run list, and it
        // replaces any earlier record.
        File.WriteAllText(Path.Combine(ziel, Datei),
            Json.Objekt("run", Json.Feld(run.Select(r => Json.Objekt("name", Json.Text(r.name), "exe", Json.Text(r.exe))))));
        return log;
    }

    /// <summary>Nimmt zurück, was die Datei im Ordner verzeichnet.</summary>
    internal static void Entfernen(string ordner)
    {
        var datei = Path.Combine(ordner, Datei);
        // Without the record file nothing is removed, even if matching values remain under the Run
        // key.
        if (!File.Exists(datei)) return;
        using (var k = Registry.CurrentUser.OpenSubKey(RunPfad(ordner), true))
            foreach (var r in Gemerkt(ordner)) k?.DeleteValue(r["name"].AlsText(""), false);
        File.Delete(datei);
    }

    /// <summary>Beendet die Programme, die über die Einträge aus diesem Ordner gestartet wurden.</summary>
    internal static void Beenden(string ordner)
    {
        // Processes are found by file name, then matched against the full recorded path via
        // Bruecke.ProzessPfad, so a same-named program elsewhere keeps running. Errors for a
        // single process are swallowed.
        foreach (var exe in Gemerkt(ordner).Select(r => r["exe"].AlsText("")).Where(x => x != ""))
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
                using (p)
                    try { if (string.Equals(Bruecke.ProzessPfad(p), exe, StringComparison.OrdinalIgnoreCase)) { p.Kill(); p.WaitForExit(3000); } } catch { }
    }

    /// <summary>Alte Autostart-Einträge dieses Programms: benannt wie regId oder mit einem Ziel im Ordner.</summary>
    internal static List<string> RunAufraeumen(string ziel, string regId, string ausser)
    {
        var weg = new List<string>();
        var wurzel = Path.GetFullPath(ziel).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using var k = Registry.CurrentUser.OpenSubKey(RunPfad(ziel), true);
        if (k == null) return weg;
        foreach (var name in k.GetValueNames())
        {
            // The value named ausser is never removed.
            if (string.Equals(name, ausser, StringComparison.OrdinalIgnoreCase)) continue;
            // Surrounding spaces and a leading quote are dropped so the command can be compared
            // with the folder prefix. Non-string values become empty and can match only by name.
            var wert = (k.GetValue(name) as string ?? "").Trim().TrimStart('"');
            // A value is removed when its name equals regId or its command starts inside the
            // target folder. The trailing separator on wurzel stops sibling folders with longer
            // names from matching.
            if (!string.Equals(name, regId, StringComparison.OrdinalIgnoreCase) && !wert.StartsWith(wurzel, StringComparison.OrdinalIgnoreCase)) continue;
            k.DeleteValue(name, false);
            weg.Add(name);
        }
        return weg;
    }

    private static IEnumerable<JWert> Gemerkt(string ordner)
    {
        var datei = Path.Combine(ordner, Datei);
        // Without a record file nothing is remembered, and callers get an empty list.
        return File.Exists(datei) ? JWert.Lesen(File.ReadAllText(datei))["run"].Liste : Array.Empty<JWert>();
    }
}
