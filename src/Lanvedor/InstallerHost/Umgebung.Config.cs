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
    internal sealed partial class Umgebung
    {
        public JWert Config { get; init; } = JWert.Nichts;
        public string ConfigRoh { get; init; } = "{}";
        public int Zahl(string name, int vorgabe) => Config[name].AlsZahl(vorgabe);
        public bool Schalter(string name, bool vorgabe) => Config[name].AlsSchalter(vorgabe);
    }
}
