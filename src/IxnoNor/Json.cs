/*
 * Reads single values from JSON text by plain string search instead of parsing it, and writes
 * strings back as JSON literals. Text, Zahl and Bool all go through Wert, which takes the first
 * occurrence of the quoted key followed by a colon at any nesting depth; they then convert the
 * result or fall back to the caller's default.
 */
using System;
using System.Globalization;
using System.Text;

namespace IxnoNor
{
    /// <summary>
    /// Minimales JSON-Mittel für LANVEDOR-Config-Fragmente.
    /// Statt einer ausgewachsenen JSON-Bibliothek genügt das kontrollierte
    /// Herauslesen einzelner Werte aus einem festen Muster.
    /// </summary>
    internal static class Json
    {
        /// <summary>Kommt der Schlüssel vor? Gibt den (unmaskierten) Wert zurück, sonst null.</summary>
        public static string Text(string quelle, string schluessel)
        {
            object wert = Wert(quelle, schluessel);
            return wert == null ? null : Convert.ToString(wert, CultureInfo.InvariantCulture);
        }

        public static int Zahl(string quelle, string schluessel, int standard)
        {
            // Whole numbers parse directly, and a decimal is truncated toward zero, so "3.9" gives
            // 3 and "-2.5" gives -2; text that is neither, or a missing key, gives standard.
            string t = Text(quelle, schluessel);
            int zahl;
            if (t != null && int.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out zahl))
            {
                return zahl;
            }
            double d;
            if (t != null && double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out d))
            {
                return (int)d;
            }
            return standard;
        }

        public static bool Bool(string quelle, string schluessel, bool standard)
        {
            // A quoted "TRUE" also counts, because Text returns string values unescaped; any other
            // value, such as 1 or yes, returns standard.
            string t = Text(quelle, schluessel);
            if (t == null) { return standard; }
            if (t.Equals("true", StringComparison.OrdinalIgnoreCase)) { return true; }
            if (t.Equals("false", StringComparison.OrdinalIgnoreCase)) { return false; }
            return standard;
        }

        /// <summary>Sucht "schluessel": &lt;wert&gt; und liefert string/bool/number/null.</summary>
        private static object Wert(string quelle, string schluessel)
        {
            if (string.IsNullOrEmpty(quelle))
            {
                return null;
            }
            string muster = "\"" + schluessel + "\"";
            // A quoted key that is not followed by a colon, such as the same text used as a value,
            // is skipped, and the search resumes one character later.
            int start = quelle.IndexOf(muster, StringComparison.Ordinal);
            while (start >= 0)
            {
                int i = start + muster.Length;
                while (i < quelle.Length && char.IsWhiteSpace(quelle[i])) { i++; }
                if (i < quelle.Length && quelle[i] == ':')
                {
                    i++;
                    while (i < quelle.Length && char.IsWhiteSpace(quelle[i])) { i++; }
                    if (i >= quelle.Length)
                    {
                        return null;
                    }
                    if (quelle[i] == '"')
                    {
                        StringBuilder puffer = new StringBuilder();
                        i++;
                        while (i < quelle.Length && quelle[i] != '"')
                        {
                            if (quelle[i] == '\\' && i + 1 < quelle.Length)
                            {
                                i++;
                                char z = quelle[i];
                                if (z == 'n') { puffer.Append('\n'); }
                                else if (z == 'r') { puffer.Append('\r'); }
                                else if (z == 't') { puffer.Append('\t'); }
                                else if (z == 'u' && i + 4 < quelle.Length)
                                {
                                    puffer.Append((char)Convert.ToInt32(quelle.Substring(i + 1, 4), 16));
                                    i += 4;
                                }
                                else { puffer.Append(z); }
                            }
                            else
                            {
                                puffer.Append(quelle[i]);
                            }
                            i++;
                        }
                        return puffer.ToString();
                    }
                    else
                    {
                        // Other values run to the next comma, closing brace or bracket, or line
                        // break and are trimmed, so true, 42 and null all come back as text, null
                        // as the word null.
                        int ende = i;
                        while (ende < quelle.Length && ",}]\r\n".IndexOf(quelle[ende]) < 0)
                        {
                            ende++;
                        }
                        return quelle.Substring(i, ende - i).Trim();
                    }
                }
                start = quelle.IndexOf(muster, start + 1, StringComparison.Ordinal);
            }
            return null;
        }

        /// <summary>String als JSON-Literal maskieren.</summary>
        public static string Maskieren(string s)
        {
            if (s == null) { return "null"; }
            StringBuilder b = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"') { b.Append("\\\""); }
                else if (c == '\\') { b.Append("\\\\"); }
                else if (c == '\n') { b.Append("\\n"); }
                else if (c == '\r') { b.Append("\\r"); }
                else if (c == '\t') { b.Append("\\t"); }
                else if (c < 32) { b.Append("\\u").Append(((int)c).ToString("x4")); }
                else { b.Append(c); }
            }
            return b.Append('"').ToString();
        }
    }
}
