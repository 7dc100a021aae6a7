/*
 * Builds and parses Windows shell link files by hand, and wraps a few registry and shell
 * notification calls. Anlegen and SymbolNachziehen both end in Schreiben. Schreiben writes a fixed
 * 76-byte header, a LinkInfo block holding only a local path, and counted UTF-16 strings.
 * ZielLesen and SymbolNachziehen go through Lesen, which reads that layout back into a Link.
 * Anlegen, ZielLesen and SymbolNachziehen catch any exception and report failure as false or an
 * empty string.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Lanvedor.InstallerHost;

/// <summary>
/// Verknüpfungen (.lnk) und Registry-Einträge. Die .lnk-Datei wird im Shell-Link-Format selbst
/// geschrieben (Kopf, LinkInfo mit dem lokalen Zielpfad, Texte in UTF-16), ohne COM.
/// </summary>
internal static class Verknuepfen
{
    /// <summary>
    /// The shell link class ID. Guid.ToByteArray yields the mixed-endian byte order the header
    /// field expects, so the 16 bytes go straight into the file.
    /// </summary>
    private static readonly byte[] LinkKlasse = new Guid("00021401-0000-0000-C000-000000000046").ToByteArray();
    /// <summary>
    /// LinkFlags bits of the shell link format. Lesen also tests 0x1 (ID list) and 0x8 (relative
    /// path), which Schreiben never sets.
    /// </summary>
    private const int HatLinkInfo = 0x2, HatName = 0x4, HatArbeitsordner = 0x10, HatArgumente = 0x20, HatSymbol = 0x40, IstUnicode = 0x80;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int ereignis, int art, IntPtr a, IntPtr b);

    private sealed class Link
    {
        public string Ziel = "", Beschriftung = "", Arbeitsordner = "", Argumente = "", Symbol = "";
        public int SymbolIndex;
    }

    internal static bool Anlegen(string lnk, string exe, string arbeitsordner, string symbol, string beschriftung, int symbolIndex, string argumente)
    {
        try
        {
            // Null optional texts become empty strings, which Schreiben treats as absent, leaving
            // their flag bits unset.
            Schreiben(lnk, new Link { Ziel = exe, Arbeitsordner = arbeitsordner ?? "", Symbol = symbol ?? "", SymbolIndex = symbolIndex, Beschriftung = beschriftung ?? "", Argumente = argumente ?? "" });
            return true;
        }
        catch { return false; }
    }

    internal static string ZielLesen(string lnk)
    {
        try { return Lesen(lnk).Ziel; }
        catch { return ""; }
    }

    /// <summary>Gehört die Verknüpfung zu dieser Installation, bekommt sie das neue Symbol.</summary>
    internal static bool SymbolNachziehen(string lnk, string ziel, string symbol, string zielPlan)
    {
        try
        {
            var l = Lesen(lnk);
            // The trailing separator keeps a sibling such as C:\App2\x.exe from matching the root
            // C:\App\.
            var wurzel = Path.GetFullPath(ziel).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            bool unser = string.Equals(l.Ziel, zielPlan, StringComparison.OrdinalIgnoreCase)
                || (l.Ziel != "" && Path.GetFullPath(l.Ziel).StartsWith(wurzel, StringComparison.OrdinalIgnoreCase));
            if (!unser) return false;
            // Schreiben rewrites the whole file from the Link, so anything Lesen skips, such as an
            // ID list, a relative path or the show command, is replaced by Schreiben's fixed
            // values or dropped.
            l.Symbol = symbol; l.SymbolIndex = 0;
            Schreiben(lnk, l);
            return true;
        }
        catch { return false; }
    }

    internal static void RegistrySchreiben(string vollerSchluessel, string name, object wert) => Registry.SetValue(vollerSchluessel, name, wert);

    internal static void SymboleAuffrischen() => Melden(0x1000);
    internal static void ZuordnungenGeaendert() => Melden(0);

    // SHCNE_ASSOCCHANGED; außerhalb von Windows gibt es keine Shell, der ausbleibende Aufruf ist kein Fehler.
    private static void Melden(int art)
    {
        try { SHChangeNotify(0x08000000, art, IntPtr.Zero, IntPtr.Zero); } catch { }
    }

    private static void Schreiben(string lnk, Link l)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(lnk))!);
        using var w = new BinaryWriter(File.Create(lnk), Encoding.Unicode);
        // HatLinkInfo, IstUnicode and HatSymbol are always set; name, working folder and arguments
        // are set only when non-empty.
        int flags = HatLinkInfo | IstUnicode | HatSymbol | (l.Beschriftung != "" ? HatName : 0)
            | (l.Arbeitsordner != "" ? HatArbeitsordner : 0) | (l.Argumente != "" ? HatArgumente : 0);
        // Kopf (76 Bytes)
        w.Write(0x4C); w.Write(LinkKlasse); w.Write(flags); w.Write(0x80);
        // After the flags come file attributes 0x80 (normal) and three zero file times.
        w.Write(0L); w.Write(0L); w.Write(0L);
        // Next come file size 0, the icon index, show command 1 (normal window), hot key and
        // reserved fields. In all, 4+16+4+4+24+4+4+4+2+2+4+4 = 76 bytes, the span Lesen skips
        // through.
        w.Write(0); w.Write(l.SymbolIndex); w.Write(1); w.Write((short)0); w.Write((short)0); w.Write(0); w.Write(0);
        // LinkInfo: Laufwerkskennung und der lokale Pfad, ANSI und UTF-16
        var ansi = Encoding.Default.GetBytes(l.Ziel + "\0");
        var breit = Encoding.Unicode.GetBytes(l.Ziel + "\0");
        const int kopf = 0x24, laufwerk = 17;
        // Offsets count from the start of LinkInfo. For Ziel C:\a.exe (8 chars), the ANSI path of
        // 9 bytes sits at 53 and the empty ANSI suffix at 62. The UTF-16 path of 18 bytes follows
        // at 63, the empty UTF-16 suffix at 81, and the total size is 83.
        int pfadAnsi = kopf + laufwerk, restAnsi = pfadAnsi + ansi.Length, pfadBreit = restAnsi + 1, restBreit = pfadBreit + breit.Length;
        // Nine 4-byte fields (0x24 bytes): size, header size, flags 1 (volume ID and local path),
        // volume ID offset, ANSI path offset, no network part, ANSI suffix offset, UTF-16 path
        // offset, UTF-16 suffix offset.
        w.Write(restBreit + 2); w.Write(kopf); w.Write(1); w.Write(kopf); w.Write(pfadAnsi); w.Write(0); w.Write(restAnsi); w.Write(pfadBreit); w.Write(restBreit);
        // A 17-byte volume ID: size, drive type 3, serial 0, label offset 0x10 and a one-byte
        // empty label.
        w.Write(laufwerk); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);
        // The lone zero byte and the closing short are the empty ANSI and UTF-16 common path
        // suffixes that the offsets point to.
        w.Write(ansi); w.Write((byte)0); w.Write(breit); w.Write((short)0);
        // Texte in der Reihenfolge des Formats
        foreach (var t in new[] { l.Beschriftung, l.Arbeitsordner, l.Argumente })
            if (t != "") TextSchreiben(w, t);
        // The icon location is always written, falling back to the target, because HatSymbol is
        // always set.
        TextSchreiben(w, l.Symbol != "" ? l.Symbol : l.Ziel);
        // Four zero bytes end the file as the terminal block of the extra data section.
        w.Write(0);
    }

    private static void TextSchreiben(BinaryWriter w, string t)
    {
        // The count is in UTF-16 code units, matching the bytes that follow at two per unit.
        w.Write((ushort)t.Length);
        w.Write(Encoding.Unicode.GetBytes(t));
    }

    private static Link Lesen(string lnk)
    {
        using var r = new BinaryReader(File.OpenRead(lnk));
        if (r.ReadInt32() != 0x4C) throw new InvalidDataException("Keine Verknüpfung: " + lnk);
        r.ReadBytes(16);
        int flags = r.ReadInt32();
        // Skips attributes, the three file times and the file size, so the icon index comes next.
        r.ReadBytes(4 + 24 + 4);
        var l = new Link { SymbolIndex = r.ReadInt32() };
        r.ReadBytes(4 + 2 + 2 + 8);
        // An ID list is skipped by its 16-bit size; its content is not used.
        if ((flags & 0x1) != 0) r.ReadBytes(r.ReadUInt16());
        if ((flags & HatLinkInfo) != 0)
        {
            // info starts after the 4-byte size field, so every offset read from it is shifted
            // down by 4.
            var info = r.ReadBytes(r.ReadInt32() - 4);
            int kopf = BitConverter.ToInt32(info, 0);
            // The UTF-16 path offset exists only when the LinkInfo header is at least 0x24 bytes;
            // otherwise the ANSI path is read.
            int breit = kopf >= 0x24 ? BitConverter.ToInt32(info, 0x1C - 4) : 0;
            l.Ziel = breit > 0 ? BisNull(Encoding.Unicode, info, breit - 4, 2) : BisNull(Encoding.Default, info, BitConverter.ToInt32(info, 0x10 - 4) - 4, 1);
        }
        bool unicode = (flags & IstUnicode) != 0;
        // Counts are in characters, so UTF-16 strings take two bytes each; without IstUnicode the
        // strings are decoded with Encoding.Default.
        string Text() { int n = r.ReadUInt16(); return unicode ? Encoding.Unicode.GetString(r.ReadBytes(n * 2)) : Encoding.Default.GetString(r.ReadBytes(n)); }
        if ((flags & HatName) != 0) l.Beschriftung = Text();
        // A relative path is read only to move past it.
        if ((flags & 0x8) != 0) Text();
        if ((flags & HatArbeitsordner) != 0) l.Arbeitsordner = Text();
        if ((flags & HatArgumente) != 0) l.Argumente = Text();
        if ((flags & HatSymbol) != 0) l.Symbol = Text();
        return l;
    }

    private static string BisNull(Encoding e, byte[] b, int von, int breite)
    {
        int bis = von;
        while (bis + breite <= b.Length && (b[bis] != 0 || (breite == 2 && b[bis + 1] != 0))) bis += breite;
        return e.GetString(b, von, bis - von);
    }
}
