/*
 * A lenient JSON reader that builds immutable value trees. Any failed lookup or type mismatch
 * yields the shared Nichts value, so callers can chain indexers and conversions with defaults
 * instead of checking. Lesen runs a recursive-descent parse over one string with a shared ref
 * index: Wert skips whitespace, looks at the next character and hands off to ObjektLesen,
 * FeldLesen, TextLesen or ZahlLesen, each of which leaves the index just past what it consumed.
 * Objects and arrays stop at the first unexpected character and keep what they read so far.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Lanvedor.InstallerHost
{
    // Ein gelesener JSON-Wert mit Zugriff großzügig statt streng. Nichts ist der
    // Boden: jeder fehlende Name, jeder falsche Typ ergibt es, und dann gilt die
    // jeweilige Vorgabe.
    sealed class JWert
    {
        /// <summary>
        /// JSON null also parses to this instance, so a null value and a missing name look the
        /// same: IstDa is false for both.
        /// </summary>
        public static readonly JWert Nichts = new JWert(Art.Nichts);

        /// <summary>
        /// True and false are separate kinds rather than a bool payload, so AlsSchalter can tell
        /// true, false and absent apart.
        /// </summary>
        private enum Art { Nichts, Objekt, Feld, Text, Zahl, Ja, Nein }

        private readonly Art _art;
        /// <summary>
        /// Only the payload that matches _art is set and the others keep their defaults, which is
        /// why every accessor checks _art first.
        /// </summary>
        private readonly string _text;
        private readonly double _zahl;
        private readonly Dictionary<string, JWert> _felder;
        private readonly List<JWert> _liste;

        private JWert(Art art, string text = null, double zahl = 0,
                      Dictionary<string, JWert> felder = null, List<JWert> liste = null)
        {
            _art = art; _text = text; _zahl = zahl; _felder = felder; _liste = liste;
        }

        public bool IstObjekt => _art == Art.Objekt;
        public bool IstFeld => _art == Art.Feld;
        public bool IstText => _art == Art.Text;
        public bool IstDa => _art != Art.Nichts;

        /// <summary>
        /// Lookup is case-sensitive because ObjektLesen builds the dictionary with
        /// StringComparer.Ordinal; on a non-object this returns Nichts, so w["a"]["b"] never
        /// throws.
        /// </summary>
        public JWert this[string name] =>
            _art == Art.Objekt && _felder.TryGetValue(name, out var v) ? v : Nichts;
        public bool Hat(string name) => _art == Art.Objekt && _felder.ContainsKey(name);

        /// <summary>
        /// A missing or non-array value gives an empty sequence, so a foreach over it simply runs
        /// zero times.
        /// </summary>
        public IEnumerable<JWert> Liste => _art == Art.Feld ? _liste : Array.Empty<JWert>();
        public IEnumerable<JWert> Werte => _art == Art.Objekt ? _felder.Values : Array.Empty<JWert>();

        /// <summary>
        /// Numbers come back as invariant-culture text, so 3.5 gives "3.5" on any locale.
        /// </summary>
        public string AlsText(string vorgabe = "") =>
            _art == Art.Text ? _text : _art == Art.Zahl
                ? _zahl.ToString(CultureInfo.InvariantCulture) : vorgabe;
        /// <summary>
        /// Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4. Text is accepted only
        /// as a plain integer: "42" gives 42, while "4.2" falls back to vorgabe.
        /// </summary>
        public int AlsZahl(int vorgabe) =>
            _art == Art.Zahl ? (int)Math.Round(_zahl)
            : _art == Art.Text && int.TryParse(_text, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var n) ? n : vorgabe;
        /// <summary>
        /// Only real JSON true and false count; the text "true" or the number 1 falls back to
        /// vorgabe.
        /// </summary>
        public bool AlsSchalter(bool vorgabe) =>
            _art == Art.Ja ? true : _art == Art.Nein ? false : vorgabe;
        /// <summary>
        /// Lets a caller treat only an explicit false as off and anything else, including absence,
        /// as on.
        /// </summary>
        public bool IstNein => _art == Art.Nein;

        public static JWert Lesen(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return Nichts;
            try { int i = 0; return Wert(json, ref i); }
            catch { return Nichts; }
        }

        private static void Leerraum(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n')) i++;
        }

        private static JWert Wert(string s, ref int i)
        {
            Leerraum(s, ref i);
            if (i >= s.Length) return Nichts;

            switch (s[i])
            {
                case '{': return ObjektLesen(s, ref i);
                case '[': return FeldLesen(s, ref i);
                case '"': return new JWert(Art.Text, TextLesen(s, ref i));
                // Literals are recognised by their first letter alone and skipped by length: 4 for
                // true and null, 5 for false.
                case 't': i += 4; return new JWert(Art.Ja);
                case 'f': i += 5; return new JWert(Art.Nein);
                case 'n': i += 4; return Nichts;
                // If no number characters follow, ZahlLesen parses an empty string and yields
                // Nichts without advancing.
                default: return ZahlLesen(s, ref i);
            }
        }

        private static JWert ObjektLesen(string s, ref int i)
        {
            var felder = new Dictionary<string, JWert>(StringComparer.Ordinal);
            i++;                                            // {
            Leerraum(s, ref i);
            if (i < s.Length && s[i] == '}') { i++; return new JWert(Art.Objekt, felder: felder); }

            while (i < s.Length)
            {
                Leerraum(s, ref i);
                // A member name must start with a quote; otherwise the loop ends and the object
                // keeps the members read so far.
                if (i >= s.Length || s[i] != '"') break;
                string name = TextLesen(s, ref i);
                Leerraum(s, ref i);
                // A missing colon is tolerated and the value is read directly.
                if (i < s.Length && s[i] == ':') i++;
                // With duplicate names, the later value replaces the earlier one.
                felder[name] = Wert(s, ref i);
                Leerraum(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == '}') { i++; break; }
                // Any other character ends the object without being consumed, so {"a":1 "b":2}
                // keeps only a.
                break;
            }
            return new JWert(Art.Objekt, felder: felder);
        }

        private static JWert FeldLesen(string s, ref int i)
        {
            var liste = new List<JWert>();
            i++;                                            // [
            Leerraum(s, ref i);
            if (i < s.Length && s[i] == ']') { i++; return new JWert(Art.Feld, liste: liste); }

            while (i < s.Length)
            {
                // A trailing comma adds an element: in [1,] the second Wert call sees ']' and
                // yields Nichts, so the list holds 1 and Nichts.
                liste.Add(Wert(s, ref i));
                Leerraum(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == ']') { i++; break; }
                break;
            }
            return new JWert(Art.Feld, liste: liste);
        }

        // Die Zeichenkette: der Doppelpunkt innerhalb ist Text, kein Trenner.
        private static string TextLesen(string s, ref int i)
        {
            // On entry i points at the opening quote; on return it points just past the closing
            // quote.
            i++;                                            // öffnende Anführung
            var b = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                // An unterminated string runs to the end of the input and returns what it has
                // collected.
                if (c == '"') break;
                if (c == '\\')
                {
                    if (i >= s.Length) break;
                    char e = s[i++];
                    switch (e)
                    {
                        case 'n': b.Append('\n'); break;
                        case 'r': b.Append('\r'); break;
                        case 't': b.Append('\t'); break;
                        case 'b': b.Append('\b'); break;
                        case 'f': b.Append('\f'); break;
                        case 'u':
                            if (i + 4 <= s.Length)
                            {
                                // Four hex digits become one UTF-16 unit, so a surrogate pair
                                // written as two escapes joins up in the result; if fewer than
                                // four characters remain, the escape is dropped.
                                b.Append((char)Convert.ToInt32(s.Substring(i, 4), 16));
                                i += 4;
                            }
                            break;
                        // This covers \" \\ and \/, and it also turns an unknown escape such as \x
                        // into x.
                        default: b.Append(e); break;
                    }
                    continue;
                }
                b.Append(c);
            }
            return b.ToString();
        }

        private static JWert ZahlLesen(string s, ref int i)
        {
            int anfang = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            string stueck = s.Substring(anfang, i - anfang);
            // Invariant culture makes '.' the decimal separator whatever the system locale.
            if (!double.TryParse(stueck, NumberStyles.Float, CultureInfo.InvariantCulture, out double z))
                return Nichts;
            return new JWert(Art.Zahl, zahl: z);
        }
    }
}
