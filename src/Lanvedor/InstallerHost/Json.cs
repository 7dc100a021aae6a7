using System.Globalization;
using System.Text;

namespace Lanvedor.InstallerHost
{
    // Das JSON, das der Assistent an den Einrichter weitergibt - von Hand
    // geschrieben, ohne Laufzeitbibliothek.
    static class Json
    {
        // Eine Zeichenkette als JSON - mit Anführungszeichen, die Inhalte gemaskt.
        public static string Text(string s)
        {
            // A null string is written as the bare JSON null, without quotes.
            if (s == null) return "null";
            var b = new StringBuilder(s.Length + 16);
            b.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    case '\b': b.Append("\\b"); break;
                    case '\f': b.Append("\\f"); break;
                    default:
                        if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4"));
                        else b.Append(c);
                        break;
                }
            }
            b.Append('"');
            return b.ToString();
        }

        public static string Zahl(int n) => n.ToString(CultureInfo.InvariantCulture);
        public static string Zahl(long n) => n.ToString(CultureInfo.InvariantCulture);
        public static string Schalter(bool b) => b ? "true" : "false";

        // Ein Objekt aus Sätzen zusammenstellen: Name, Wert, Name, Wert ...
        // Der Wert ist schon gültiges JSON - Zahl, Schalter, Objekt, Feld.
        public static string Objekt(params string[] namenUndWerte)
        {
            var b = new StringBuilder("{");
            // A trailing name without a value is skipped; i > 0 puts a comma before every pair but
            // the first.
            for (int i = 0; i + 1 < namenUndWerte.Length; i += 2)
            {
                if (i > 0) b.Append(',');
                // Names are escaped, values are inserted verbatim and must already be valid JSON.
                b.Append(Text(namenUndWerte[i])).Append(':').Append(namenUndWerte[i + 1]);
            }
            return b.Append('}').ToString();
        }

        public static string Feld(System.Collections.Generic.IEnumerable<string> stuecke)
            => "[" + string.Join(",", stuecke) + "]";
    }
}
