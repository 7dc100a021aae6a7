using System;
using System.IO;
using System.Linq;

namespace Lanvedor.InstallerHost
{
    /// <summary>
    /// Bündelt alles, was aus der config.json und aus der Kommandozeile kommt.
    /// </summary>
    sealed partial class Umgebung
    {
        /// <summary>
        /// Set by the --uninstall switch, and also set whenever the marker file sits beside the
        /// executable, whatever the config says.
        /// </summary>
        public bool Uninstall { get; init; }
        /// <summary>
        /// --still cancels --reparieren, so a silent run never enters repair mode.
        /// </summary>
        public bool Reparatur { get; init; }
        public int Breite { get; init; }
        public int Hoehe { get; init; }

        /// <summary>Liest einen Text aus der config.json, mit Vorgabe.</summary>
        public string Text(string name, string vorgabe)
        {
            // A missing, empty or whitespace-only entry all fall back to the default.
            string erg = Config[name].AlsText("");
            return string.IsNullOrWhiteSpace(erg) ? vorgabe : erg;
        }

        public static Umgebung Lesen(string ordner, string[] args)
        {
            string roh = "{}";
            string pfad = Path.Combine(ordner, "config.json");
            if (File.Exists(pfad))
                try { roh = File.ReadAllText(pfad); } catch { }

            JWert cfg = JWert.Lesen(roh);

            // Liegt beim Start schon eine vorhandene Installation daneben,
            // geht es um die Verwaltung – unabhängig davon, was die config.json sagt.
            string daneben = Path.Combine(
                Path.GetDirectoryName(Anwendung.EigenerPfad) ?? "", ".lanvedor-uninstall.json");
            bool vorhanden = File.Exists(daneben);

            // The window size falls back to 736 x 464 when the config gives no usable number.
            return new Umgebung
            {
                Uninstall = args.Contains("--uninstall") || vorhanden,
                Reparatur = args.Contains("--reparieren") && !args.Contains("--still"),
                Breite = cfg["fensterBreite"].AlsZahl(736),
                Hoehe = cfg["fensterHoehe"].AlsZahl(464),
                Config = cfg,
                ConfigRoh = roh
            };
        }
    }
}
