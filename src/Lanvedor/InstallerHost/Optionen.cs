/*
 * Holds the wizard's options: a desktop-shortcut flag, a language, a repair flag and a list of
 * checkbox choices made of function, on flag and program, where an empty program marks the main
 * checkbox. Lesen builds an instance from the JSON handed in. If that list is empty, MitGemerkten
 * fills it from lanvedor-wartung.json in the target folder and then adds shortcut checkboxes from
 * the project config, and an entry already present always wins over a later one. AlsJsonListe
 * writes the list back out in the same shape that Lesen reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Lanvedor.InstallerHost
{
    // ---------------------------------------------------------------
    // Die Optionen, die der Assistent behandelt. Ist am Programmpaket
    // (lanvedor-wartung.json) eine Auswahl gemerkt, gilt sie; fehlende Verknüpfungen
    // kommen aus den Projektvorgaben.
    // ---------------------------------------------------------------
    sealed class Optionen
    {
        public bool DesktopVerknuepfung { get; init; }
        public string Sprache { get; init; } = "de";
        public bool Reparatur { get; init; }
        /// <summary>
        /// Init-only, so the list is set only in this class's object initializers.
        /// </summary>
        private List<(string funktion, bool an, string programm)> Checkboxen { get; init; } = new();

        // Die Herkunft der Vorbelegung (für die Anzeige).
        public string Herkunft { get; init; } = "";

        // Steht die Funktion als Haupt-Checkbox (ohne Programm) in der Auswahl?
        public bool Hat(string funktion) =>
            Checkboxen.Any(c => c.funktion == funktion && c.programm == "");

        // Ist die Haupt-Checkbox der Funktion gesetzt?
        public bool An(string funktion) =>
            Checkboxen.Any(c => c.funktion == funktion && c.an && c.programm == "");

        // Ist die Listen-Checkbox für dieses Programm gesetzt?
        public bool AnFuer(string funktion, string programm) =>
            Checkboxen.Any(c => c.funktion == funktion && c.an && c.programm == programm);

        // Die Auswahl, wie sie an den Einrichter weitergegeben wird.
        public string AlsJsonListe()
        {
            // Only backslash and quote are escaped, and backslash comes first so that the
            // backslashes added for quotes are not doubled. An empty program leaves out the key,
            // which Lesen reads back as "", so a main checkbox survives the round trip.
            var teile = Checkboxen.Select(c =>
                "{\"funktion\":\"" + c.funktion.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" +
                ",\"an\":" + (c.an ? "true" : "false") +
                (c.programm == "" ? "" : ",\"programm\":\"" + c.programm.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"") +
                "}");
            return "[" + string.Join(",", teile) + "]";
        }

        // Die Liste auf die Verknüpfungen zusammenstreichen.
        private static bool Verknuepfungsart(string f) =>
            f == "desktopVerknuepfung" || f == "startmenuOrdner" || f == "startmenuDirekt";

        // Eine Vorbelegung, die an einem Programmpaket gemerkt ist: was der
        // Wartungsdienst zu behandeln oder zu lassen hat.
        // Programmpaket (Wartungsdienst) und Anwendungskennung zusammenstellen.
        public static Optionen MitGemerkten(Optionen o, string ziel, JWert cfg)
        {
            // A null input comes back as null, and an instance that already has checkboxes, e.g.
            // from Lesen, comes back unchanged.
            if (o == null || o.Checkboxen.Count > 0) return o;
            var eintraege = new List<(string funktion, bool an, string programm)>();
            var desktop = o.DesktopVerknuepfung;
            string herkunft = "Projektvorgaben";

            try
            {
                // With a null ziel the file name stays relative and is looked up in the current
                // directory.
                string datei = Path.Combine(ziel ?? "", "lanvedor-wartung.json");
                if (File.Exists(datei))
                {
                    // An unreadable file parses to Nichts and gives no entries; I/O errors are
                    // swallowed by the catch below.
                    var w = JWert.Lesen(File.ReadAllText(datei));
                    foreach (var k in w["checkboxen"].Liste)
                    {
                        string f = k["funktion"].AlsText("");
                        if (f != "")
                            eintraege.Add((f, k["an"].AlsSchalter(false), k["programm"].AlsText("")));
                    }
                    // A saved desktop flag can only switch the option on, never off.
                    if (w["desktop"].AlsSchalter(false)) desktop = true;
                    if (eintraege.Count > 0) herkunft = "gemerkte Wahl (lanvedor-wartung.json)+Projektvorgaben";
                }
            }
            catch { }

            try
            {
                // Elemente is an object whose values are arrays of elements; the section names
                // themselves are ignored.
                foreach (var abschnitt in cfg["elemente"].Werte)
                    foreach (var el in abschnitt.Liste)
                    {
                        string typ = el["typ"].AlsText("");
                        if (typ == "checkbox")
                        {
                            string f = el["funktion"].AlsText("");
                            // An empty function becomes "keine", which Verknuepfungsart rejects,
                            // so such boxes are skipped.
                            if (f == "") f = "keine";
                            // A default is added only when no main entry exists for that function,
                            // so a saved choice beats the config. Such a box counts as on unless
                            // anGesetzt is explicitly false.
                            if (Verknuepfungsart(f) && !eintraege.Any(c => c.funktion == f && c.programm == ""))
                                eintraege.Add((f, !el["anGesetzt"].IstNein, ""));
                        }
                        else if (typ == "kompbox")
                        {
                            foreach (var en in el["eintraege"].Liste)
                            {
                                string f = en["funktion"].AlsText("");
                                if (f == "") f = "keine";
                                string programm = en["programm"].AlsText("");
                                // Component entries are matched on function plus program, and they
                                // count as on only if pflicht or an is true, so an entry missing
                                // both starts off.
                                if (Verknuepfungsart(f) && !eintraege.Any(c => c.funktion == f && c.programm == programm))
                                    eintraege.Add((f, en["pflicht"].AlsSchalter(false) || en["an"].AlsSchalter(false), programm));
                            }
                        }
                    }
            }
            catch { }

            // With nothing saved and no shortcut defaults, the original object is returned,
            // Herkunft included; only a saved desktop flag is carried over.
            if (eintraege.Count == 0) return desktop == o.DesktopVerknuepfung ? o : new Optionen { DesktopVerknuepfung = desktop, Reparatur = o.Reparatur, Sprache = o.Sprache, Herkunft = o.Herkunft };
            // An on main desktop entry forces the flag true, but an off entry does not clear a
            // flag that is already set.
            if (eintraege.Any(c => c.funktion == "desktopVerknuepfung" && c.programm == "" && c.an))
                desktop = true;
            // Herkunft stays "Projektvorgaben" when every entry came from the config.
            return new Optionen
            {
                DesktopVerknuepfung = desktop,
                Reparatur = o.Reparatur,
                Sprache = o.Sprache,
                Checkboxen = eintraege,
                Herkunft = herkunft
            };
        }

        public static Optionen Lesen(string json)
        {
            var vorgabe = new Optionen();
            try
            {
                // Blank input is read as "{}", which gives all defaults: language "de" and both
                // flags false.
                var wurzel = JWert.Lesen(string.IsNullOrWhiteSpace(json) ? "{}" : json);

                var liste = new List<(string funktion, bool an, string programm)>();
                // Entries without a function are dropped; a missing an means off, and a missing
                // programm means the main checkbox.
                foreach (var eintrag in wurzel["checkboxen"].Liste)
                {
                    string f = eintrag["funktion"].AlsText("");
                    if (f != "")
                        liste.Add((f, eintrag["an"].AlsSchalter(false), eintrag["programm"].AlsText("")));
                }

                // Herkunft is not set here, so it keeps its "" default.
                return new Optionen
                {
                    DesktopVerknuepfung = wurzel["desktopVerknuepfung"].AlsSchalter(false),
                    Reparatur = wurzel["reparatur"].AlsSchalter(false),
                    Sprache = wurzel["sprache"].AlsText("de"),
                    Checkboxen = liste
                };
            }
            catch { return vorgabe; }
        }
    }
}
