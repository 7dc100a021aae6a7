/*
 * Builds the run settings once at start by reading config.json from the given folder, keeping both
 * the parsed tree and its raw text. The uninstall and repair modes come from the command line and
 * from a marker file beside the executable. The window size comes from the config. Zahl, Text and
 * Schalter then read single config values with a fallback.
 */
using System;
using System.IO;
using System.Linq;

namespace Lanvedor.InstallerHost
{
    /// <summary>Was die Programmmaschine von der Umgebung mitbringt: Betriebsart und Werte aus der Konfiguration.</summary>
    internal sealed class Umgebung
    {
        public JWert Config { get; init; } = JWert.Nichts;
        public string ConfigRoh { get; init; } = "{}";
        public bool Uninstall { get; init; }
        public bool Reparatur { get; init; }
        public int Breite { get; init; }
        public int Hoehe { get; init; }

        public int Zahl(string name, int vorgabe) => Config[name].AlsZahl(vorgabe);
        /// <summary>
        /// Unlike Zahl and Schalter, a value that is empty or only whitespace also falls back, so
        /// "name": " " yields vorgabe.
        /// </summary>
        public string Text(string name, string vorgabe) { var v = Config[name].AlsText(""); return string.IsNullOrWhiteSpace(v) ? vorgabe : v; }
        public bool Schalter(string name, bool vorgabe) => Config[name].AlsSchalter(vorgabe);

        public static Umgebung Lesen(string ordner, string[] args)
        {
            var rohtext = "{}";
            var datei = Path.Combine(ordner, "config.json");
            // A missing or unreadable file leaves the text "{}", and read errors are dropped
            // silently.
            if (File.Exists(datei)) { try { rohtext = File.ReadAllText(datei); } catch { } }
            var c = JWert.Lesen(rohtext);
            var koststelle = Path.Combine(Path.GetDirectoryName(Anwendung.EigenerPfad) ?? "", ".lanvedor-uninstall.json");
            // Uninstall holds whenever the marker file exists, even without --uninstall. Repair
            // needs --reparieren and is off when --still is also given.
            return new Umgebung
            {
                Uninstall = args.Contains("--uninstall") || File.Exists(koststelle),
                Reparatur = args.Contains("--reparieren") && !args.Contains("--still"),
                Breite = c["fensterBreite"].AlsZahl(736),
                Hoehe = c["fensterHoehe"].AlsZahl(464),
                Config = c, ConfigRoh = rohtext,
            };
        }
    }
}
