/*
 * Installs a packaged program into a target folder as a series of steps, each timed and logged:
 * waiting for the background unpack, staging and swapping the program files with rollback, placing
 * uninstaller and repair copies, shortcuts, per-user registry entries and a maintenance file.
 * Ausfuehren drives the run. It first sets the static _zielFuerOrte, which the Start menu and
 * desktop helpers read, and it treats the run as an update when lanvedor-wartung.json already
 * exists in the target. Most steps go through Schritt, so a failure is logged and added to
 * Fehlschlaege while later steps still run. A failed file copy is the exception: it writes
 * lanvedor-install.log and aborts. Settings come from the JWert config through Text and Schalter,
 * whose fallbacks chain back to the product name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace Lanvedor.InstallerHost {
// Der eigentliche Einbau: Dateien kopieren, Startmenue, Desktop, Programme und Spiele,
// Registry, Deinstallieraufruf, Wartungsdatei.
internal sealed class Installation {
    /// <summary>
    /// Folder holding the unpacked package; the code reads its "payload" subfolder for program
    /// files and its "extras" subfolder for icon files.
    /// </summary>
    private readonly string _arbeitsOrdner;
    private readonly JWert _cfg;
    // Anteile an der Fortschrittsleiste (bis 100): erst das Auspacken, dann das Kopieren.
    internal const int AnteilAuspacken = 40;
    /// <summary>
    /// The two shares add up to 85; DeinstalliererAnlegen reports the last 15 percent while it
    /// writes the repair data, as 85+p*15/100.
    /// </summary>
    internal const int AnteilKopieren = 45;

    /// <summary>
    /// Used only in OrdnerWeg, with a null target and flag 4, so Windows deletes the file or folder
    /// at the next reboot.
    /// </summary>
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern bool MoveFileEx(string von, string nach, int flags);

    // Restart Manager: nennt, welches Programm eine Datei festhaelt.
    [DllImport("rstrtmgr.dll", CharSet=CharSet.Unicode)]
    private static extern int RmStartSession(out uint sitzung, int flags, System.Text.StringBuilder schluessel);
    /// <summary>
    /// Used with RmStartSession and RmRegisterResources to find the processes that hold one file;
    /// every session is closed in a finally block in SperrendeBeenden.
    /// </summary>
    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint sitzung);
    /// <summary>
    /// Registers a single file and no processes or services, which is how SperrendeBeenden calls
    /// it.
    /// </summary>
    [DllImport("rstrtmgr.dll", CharSet=CharSet.Unicode)]
    private static extern int RmRegisterResources(uint sitzung, uint nDateien, string[] dateien, uint nProz, RmEindeutig[] prozesse, uint nDienste, string[] dienste);
    /// <summary>
    /// Called twice: first with a null array to learn the needed count, then with an array of that
    /// size to fill it.
    /// </summary>
    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint sitzung, out uint noetig, ref uint anzahl, [In, Out] RmInfo[] liste, ref uint grund);
    /// <summary>
    /// Restart Manager identity of a process: its id plus its start time. Only the Pid field is
    /// read here.
    /// </summary>
    private struct RmEindeutig { public int Pid; public System.Runtime.InteropServices.ComTypes.FILETIME Start; }
    /// <summary>
    /// Native layout of one Restart Manager list entry; the fixed string sizes of 256 and 64
    /// characters keep each array element the size Windows expects when the list is marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    private struct RmInfo {
        public RmEindeutig Prozess;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=256)] public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=64)] public string Dienst;
        public int Art; public int Status; public uint Sitzung;
        [MarshalAs(UnmanagedType.Bool)] public bool Neustartbar;
    }
    // Systemwichtige Prozesse, die auch dann nicht beendet werden, wenn sie eine Datei festhalten.
    private static readonly string[] NieBeenden = {"explorer","svchost","csrss","wininit","winlogon","services","lsass","system","smss","msmpeng","searchindexer","dwm"};
    /// <summary>
    /// Log lines; top-level lines start with OK, FEHLER, ZEIT or ABBRUCH, and indented lines are
    /// details of the step before them.
    /// </summary>
    private readonly List<string> _protokoll = new List<string>();
    private string _sprache = "de";
    /// <summary>
    /// Set in Ausfuehren. While it is false, the running program is closed first and the Documents
    /// folder is not filled again unless a repair is running.
    /// </summary>
    private bool _erstinstallation = true;
    /// <summary>
    /// One "step: message" entry per failed step; Ausfuehren searches it for the "Programmdateien"
    /// prefix to decide whether to abort, and Nachpruefen adds missing shortcuts to it.
    /// </summary>
    internal List<string> Fehlschlaege { get; } = new List<string>();
    /// <summary>
    /// Extension and ProgId pairs written by DateiVerknuepfung; here they only feed the summary log
    /// line.
    /// </summary>
    private readonly List<(string endung,string progId)> _verknuepft = new List<(string,string)>();
    // Endungen, wo ein anderes Programm Vorrang hat - fuer den Standard-Apps-Schritt beim Setup.
    internal static List<string> StandardAppsEndungen = new List<string>(); internal static string StandardAppsRegId=""; internal static string StandardAppsProdukt=""; internal static string StandardAppsProbe="";
    // Bilddateien, fuer die Windows eigene Miniaturansichten zeigt.
    private static readonly System.Collections.Generic.HashSet<string> BildEndungen=new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase){"jpg","jpeg","jpe","jfif","png","gif","bmp","dib","tif","tiff","webp","heic","heif","avif","ico","jxr","wdp","hdp","dds","cr2","cr3","nef","arw","dng","orf","rw2","raf","srw","pef"};
    // Dazu weitere Medien, deren Miniaturansichten Windows ebenfalls zeigt.
    private static readonly System.Collections.Generic.HashSet<string> MiniaturSonst=new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase){"mp4","m4v","mov","avi","wmv","mkv","webm","mpg","mpeg","3gp","3g2","mts","m2ts","ts","flv","pdf"};
    /// <summary>
    /// Takes the extension without a dot; the comparison ignores case, so "PNG" and "png" both
    /// match.
    /// </summary>
    internal static bool BildEndung(string e){return BildEndungen.Contains(e);}
    /// <summary>
    /// Thumbnail types are handled differently in DateiVerknuepfung: their class default and
    /// DefaultIcon are left to Windows.
    /// </summary>
    internal static bool MiniaturEndung(string e){return BildEndungen.Contains(e)||MiniaturSonst.Contains(e);}

    /// <summary>
    /// Keeps only the working folder and config; each target path is passed into the methods
    /// separately.
    /// </summary>
    public Installation(string arbeitsOrdner, JWert cfg) { _arbeitsOrdner=arbeitsOrdner; _cfg=cfg; }

    /// <summary>
    /// An empty or whitespace-only config value counts as missing, so "  " returns vorgabe just as
    /// an absent key does.
    /// </summary>
    private string Text(string name, string vorgabe="") {
        string s=_cfg[name].AlsText(vorgabe); return string.IsNullOrWhiteSpace(s)?vorgabe:s;
    }
    private bool Schalter(string name, bool vorgabe){return _cfg[name].AlsSchalter(vorgabe);}
    /// <summary>
    /// The name properties fall back in a chain: startmenuName and desktopName fall back to
    /// verknuepfung, that to produkt, and produkt to "Programm".
    /// </summary>
    private string Produkt         {get{return Text("produkt","Programm");}}
    private string ProduktVoll     {get{return Text("produktVoll",Produkt);}}
    private string Verknuepfung    {get{return Text("verknuepfung",Produkt);}}
    private string StartmenuName   {get{return Text("startmenuName",Verknuepfung);}}
    private string DesktopName     {get{return Text("desktopName",Verknuepfung);}}
    /// <summary>
    /// RegId names the Uninstall key, the Run value and the ProgId prefix, so later runs that
    /// compute the same RegId overwrite the same entries.
    /// </summary>
    private string RegId {get{
        string s=Text("regId",""); if (s!="") return s;
        // Only letters and digits are kept: "My App 2" gives "LANVEDOR-MyApp2", and an empty
        // result gives "LANVEDOR-Programm".
        string bereinigt=new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(Produkt, c=>char.IsLetterOrDigit(c))));
        return "LANVEDOR-"+(bereinigt==""?"Programm":bereinigt);
    }}

    // ------------------------------------------------------------------
    // Ablauf
    // ------------------------------------------------------------------

    public void Ausfuehren(string ziel, Optionen o, Action<int,string> melden) {
        // Expanding first lets a target such as "%LOCALAPPDATA%\App" work, and keeps the expanded
        // path in every later step and in the shortcuts.
        ziel=Environment.ExpandEnvironmentVariables(ziel);
        // Must be set before any shortcut helper runs, because StartmenuWurzel, StartmenuOrdner
        // and the desktop path read this static field.
        _zielFuerOrte=ziel;
        _sprache=o==null?"de":o.Sprache;
        Directory.CreateDirectory(ziel);
        // Checked before any file is copied; the maintenance file is written only near the end, so
        // a run that got that far makes the next run an update.
        _erstinstallation=!File.Exists(Path.Combine(ziel,"lanvedor-wartung.json"));
        // The options are replaced by what Optionen.MitGemerkten returns for this target and
        // config; when the result names a Herkunft, the log records it.
        o=Optionen.MitGemerkten(o,ziel,_cfg);
        if (o!=null && o.Herkunft!="") _protokoll.Add("        Haken von der Seite fehlten (Update/Reparatur) – genommen: "+o.Herkunft);
        // Only updates close processes started from the target folder, so that their files can be
        // replaced.
        if (!_erstinstallation) Schritt("Laufende Programme beenden",()=>ProzesseImZielBeenden(ziel));
        // Old installation names may come as a config list or as one text split at newlines and
        // semicolons. They are trimmed, empties are dropped and duplicates are merged ignoring
        // case, so "Foo; foo\nBar" gives "Foo" and "Bar".
        var alteNamen=_cfg["alteInstallationen"].Liste.Select(x=>x.AlsText(""))
            .Concat(_cfg["alteInstallationen"].AlsText("").Split(new[]{'\n','\r',';'},StringSplitOptions.RemoveEmptyEntries))
            .Select(x=>x.Trim()).Where(x=>x!="").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (alteNamen.Count>0) Schritt("Alte Installationen entfernen",()=>_protokoll.AddRange(Vorgaenger.Entfernen(alteNamen,ziel,RegId)));
        Schritt("Programmdateien",()=>DateienKopieren(ziel,melden));
        // Schritt records failures as "name: message", so this prefix match finds a failure of the
        // file step only.
        string kopierFehler=Fehlschlaege.FirstOrDefault(f=>f.StartsWith("Programmdateien",StringComparison.Ordinal));
        if (kopierFehler!=null) {
            // German is used when the language starts with "de" or is "at" or "ch"; "de-AT" gives
            // German, "en" gives English.
            bool deutsch=(_sprache??"de").StartsWith("de")||_sprache=="at"||_sprache=="ch";
            string meldung=deutsch
                ?"Die Programmdateien konnten nicht ersetzt werden – "+Produkt+" läuft vermutlich noch. Bitte "+Produkt+" schließen und das Setup erneut starten."
                :"The program files could not be replaced – "+Produkt+" is probably still running. Please close "+Produkt+" and start the setup again.";
            _protokoll.Add("ABBRUCH "+meldung);
            // The log is written here as well because the throw skips the normal write at the end.
            try { File.WriteAllText(Path.Combine(ziel,"lanvedor-install.log"),string.Join("\r\n",new[]{"LANVEDOR Installer – Protokoll der Installation","Ziel: "+ziel,""}.Concat(_protokoll)),Encoding.UTF8); } catch {}
            // Aborts the whole run; none of the following steps touch the registry or shortcuts
            // after a failed copy.
            throw new InvalidOperationException(meldung+" ("+kopierFehler+")");
        }
        // Must follow the copy and come before anything that calls ProgrammExe, because that
        // method looks for the renamed file.
        Schritt("Programm-EXE-Name",()=>ProgrammExeRichten(ziel));
        Schritt("Deinstallierer",()=>DeinstalliererAnlegen(ziel,o,melden));
        Schritt("Verknüpfungen",()=>VerknuepfungenAnlegen(ziel,o));
        // Runs only when Vorgaenger.Pins holds pins to repoint.
        if (Vorgaenger.Pins.Count>0) Schritt("Taskleisten-Pins",()=>PinsUmbiegen(ziel));
        // Neither of these two runs through Schritt; both catch their own errors and only log
        // them, so they never add to Fehlschlaege.
        SymboleNachziehen(ziel);
        TraySymbolAblegen(ziel);
        // Zusatz.Anlegen is told both whether the page had an autostart checkbox and whether it is
        // ticked.
        if (_cfg["zusatzEintraege"].Liste.Any())
            Schritt("Zusätzliche Einträge",()=>_protokoll.AddRange(Zusatz.Anlegen(_cfg,ziel,ProgrammExe(ziel),SymbolPfad(ziel),o.Hat("autostart"),o.An("autostart"))));
        Schritt("Eintrag in Apps & Features",()=>RegistryEintragen(ziel));
        Schritt("Ordner in Dokumente",()=>DokumenteOrdner(ziel,o));
        Schritt("Dateiverknüpfung",()=>DateiVerknuepfung(ziel));
        // OeffnenMitEndungen is empty when "oeffnenMit" has no valid extension, and then no "Open
        // with" entries are written.
        if (OeffnenMitEndungen().Length!=0) Schritt("Im Menü „Öffnen mit“",()=>OeffnenMitEintragen(ziel));
        // Written after the other steps; its presence is what makes the next run an update.
        Schritt("Angaben für die Reparatur",()=>WartungsdateiSchreiben(ziel,o));
        Verknuepfen.SymboleAuffrischen();
        // Runs after the icon refresh, so it checks what actually remains on disk at the end.
        Nachpruefen(ziel,o);
        try { File.WriteAllText(Path.Combine(ziel,"lanvedor-install.log"),string.Join("\r\n",new[]{"LANVEDOR Installer – Protokoll der Installation","Ziel: "+ziel,""}.Concat(_protokoll)),Encoding.UTF8); } catch {}
    }

    // Ein Schritt scheitert fuer sich allein: Fehler landen im Protokoll und in Fehlschlaege.
    private void Schritt(string name, Action tun) {
        var uhr=Stopwatch.StartNew();
        try { tun(); _protokoll.Add("OK      "+name+"  ("+uhr.ElapsedMilliseconds+" ms)"); }
        catch(Exception e) { _protokoll.Add("FEHLER  "+name+": "+e.Message); Fehlschlaege.Add(name+": "+e.Message); }
    }

    // ------------------------------------------------------------------
    // Programmdateien: erst neben das Ziel kopieren, dann austauschen, bei Fehler zurueckdrehen
    // ------------------------------------------------------------------

    // Grosse Dateien in Bloecken kopieren, damit die Fortschrittsanzeige weiterlaeuft.
    private static void GrossKopieren(string von, string nach, Action<long> stand) {
        var puffer=new byte[4*1024*1024];
        long kopiert=0; var zuletzt=DateTime.UtcNow;
        using (var ein=new FileStream(von,FileMode.Open,FileAccess.Read,FileShare.Read,1,FileOptions.SequentialScan))
        using (var aus=new FileStream(nach,FileMode.Create,FileAccess.Write,FileShare.None,1)) {
            int n;
            while ((n=ein.Read(puffer,0,puffer.Length))>0) {
                aus.Write(puffer,0,n); kopiert+=n;
                if ((DateTime.UtcNow-zuletzt).TotalMilliseconds>150) { zuletzt=DateTime.UtcNow; stand(kopiert); }
            }
        }
        // Keeps the source's modification time on the copy; if setting it fails, the copy is kept
        // anyway.
        try { File.SetLastWriteTimeUtc(nach,File.GetLastWriteTimeUtc(von)); } catch {}
        stand(kopiert);
    }

    /// <summary>
    /// Phase one stages every payload file in .lanvedor-update-neu next to the target. Phase two
    /// moves each existing file into .lanvedor-update-alt and the staged file into its place. If
    /// any move fails, the swapped files are undone in reverse order and the error is rethrown.
    /// </summary>
    private void DateienKopieren(string ziel, Action<int,string> melden) {
        var auspacken=Program.NutzlastAufgabe;
        var warten=Stopwatch.StartNew();
        // Waits for the background unpack in 150 ms slices and shows its progress in the first 40
        // percent; at NutzlastProzent 50 the bar shows 50*40/100 = 20.
        while (auspacken!=null && !auspacken.Wait(150))
            melden(Program.NutzlastProzent*AnteilAuspacken/100,"Entpacke: "+Paket.OhneNutzlastOrdner(Program.NutzlastDatei));
        // The unpack task yields an error text or null; with no task at all there is nothing to
        // wait for and no error.
        string fehler=auspacken!=null?auspacken.GetAwaiter().GetResult():null;
        _protokoll.Add("ZEIT    Entpacken: "+Program.NutzlastDauerMs+" ms, davon nach „Installieren“ gewartet: "+warten.ElapsedMilliseconds+" ms");
        if (fehler!=null) throw new IOException("Das Programmpaket ließ sich nicht auspacken: "+fehler);
        string quelle=Path.Combine(_arbeitsOrdner,"payload");
        if (!Directory.Exists(quelle)) throw new DirectoryNotFoundException("Im Paket fehlt der Ordner payload.");
        // Oberste Ordner oder Dateien, die bei einem Update stehen bleiben.
        var erhalten=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only text entries count; other kinds of list entry are ignored.
        foreach (var e in _cfg["erhalten"].Liste) if (e.IstText) erhalten.Add(e.AlsText(""));
        var dateien=Directory.GetFiles(quelle,"*",SearchOption.AllDirectories);
        var groessen=dateien.Select(f=>new FileInfo(f).Length).ToArray();
        // Math.Max keeps the divisor at least 1, so an empty payload cannot divide by zero.
        long gesamt=Math.Max(1L,groessen.Sum()), fertig=0;
        Paket.Menge.Setzen(0,gesamt);
        // Maps copied bytes onto 40..85; with 200 MB in total and 100 MB done it gives
        // 40+100*45/200 = 62.
        Func<int> stand=()=>{ Paket.Menge.Bytes=fertig; return AnteilAuspacken+(int)(fertig*AnteilKopieren/gesamt); };
        string neu=Path.Combine(ziel,".lanvedor-update-neu"), alt=Path.Combine(ziel,".lanvedor-update-alt");
        // Clears leftovers from an interrupted earlier run, so the staging and backup folders
        // start empty.
        OrdnerWeg(neu); OrdnerWeg(alt);
        var bereit=new List<(string vorbereitet,string zielDatei,string rel)>();
        for (int i=0;i<dateien.Length;i++) {
            string rel=Vertraeglich.PfadRelativ(quelle,dateien[i]);
            string nach=Path.Combine(ziel,rel);
            // The first path segment decides preservation: "config/user.ini" checks "config". A
            // preserved file is skipped only when it already exists, so a first install still
            // copies it.
            string oben=rel.Replace('\\','/').Split('/')[0];
            if (erhalten.Contains(oben) && File.Exists(nach)) { fertig+=groessen[i]; melden(stand(),rel+" (bleibt)"); continue; }
            melden(stand(),rel);
            string vorbereitet=Path.Combine(neu,rel);
            Directory.CreateDirectory(Path.GetDirectoryName(vorbereitet));
            // Files above 16 MiB get progress during the copy. The callback sets fertig to the
            // base plus the bytes so far, and fertig is reset to the base afterwards because the
            // full size is added once below.
            if (groessen[i]>16L*1024*1024) {
                long basis=fertig;
                GrossKopieren(dateien[i],vorbereitet,n=>{ fertig=basis+n; melden(stand(),rel); });
                fertig=basis;
            } else File.Copy(dateien[i],vorbereitet,true);
            bereit.Add((vorbereitet,nach,rel));
            fertig+=groessen[i];
            melden(stand(),rel);
        }
        // Records each swapped file with its backup path, or null when no earlier file existed,
        // for the rollback.
        var getauscht=new List<(string zielDatei,string gesichert)>();
        try {
            foreach (var d in bereit) {
                string gesichert=null;
                // An existing target file is moved aside rather than deleted, so the rollback can
                // put it back; MitWiederholung handles files locked by a running program.
                if (File.Exists(d.zielDatei)) {
                    gesichert=Path.Combine(alt,d.rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(gesichert));
                    string von=d.zielDatei, nach=gesichert;
                    MitWiederholung(()=>File.Move(von,nach),von,ziel);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(d.zielDatei));
                // The staged file lies under the target folder, so this is a rename on the same
                // volume, not a second copy.
                File.Move(d.vorbereitet,d.zielDatei);
                getauscht.Add((d.zielDatei,gesichert));
            }
        } catch {
            // Undoes the swaps newest first: it removes the new file and moves the backup back.
            // Errors are ignored so that as many files as possible return.
            for (int i=getauscht.Count-1;i>=0;i--) {
                try {
                    var g=getauscht[i];
                    if (File.Exists(g.zielDatei)) File.Delete(g.zielDatei);
                    if (g.gesichert!=null && File.Exists(g.gesichert)) File.Move(g.gesichert,g.zielDatei);
                } catch {}
            }
            // Was schon beiseitegelegt, aber noch nicht ersetzt war, ebenfalls zurueck.
            try {
                // Catches a file that was moved aside but whose replacement never arrived; it is
                // restored only where nothing occupies its place.
                if (Directory.Exists(alt))
                    foreach (var f in Directory.GetFiles(alt,"*",SearchOption.AllDirectories)) {
                        string zurueck=Path.Combine(ziel,Vertraeglich.PfadRelativ(alt,f));
                        try { if (!File.Exists(zurueck)) File.Move(f,zurueck); } catch {}
                    }
            } catch {}
            OrdnerWeg(neu); OrdnerWeg(alt);
            _protokoll.Add("        Update zurückgedreht – die bisherige Fassung ist vollständig erhalten.");
            // Rethrowing makes Schritt log the failure under "Programmdateien", which Ausfuehren
            // then turns into an abort.
            throw;
        }
        // On success the backups of the replaced files are discarded along with the empty staging
        // folder.
        OrdnerWeg(neu); OrdnerWeg(alt);
    }

    // Ordner loeschen; was sich nicht loeschen laesst, beim naechsten Neustart entfernen.
    private static void OrdnerWeg(string ordner) {
        // First tries a recursive delete; if that throws, each file is deleted on its own, and
        // what still fails is scheduled for removal at the next reboot.
        try { if (Directory.Exists(ordner)) Directory.Delete(ordner,true); }
        catch {
            try {
                foreach (var f in Directory.GetFiles(ordner,"*",SearchOption.AllDirectories))
                    try { File.Delete(f); } catch { MoveFileEx(f,null,4); } // MOVEFILE_DELAY_UNTIL_REBOOT
                try { Directory.Delete(ordner,true); } catch { MoveFileEx(ordner,null,4); }
            } catch {}
        }
    }

    // Gesperrte Datei: einmal den Sperrenden beenden, dann bis zu zehn Sekunden weiter versuchen.
    private void MitWiederholung(Action tun, string datei, string ziel) {
        var frist=DateTime.Now.AddSeconds(10);
        bool gesucht=false;
        while (true) {
            try { tun(); return; }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                if (!gesucht) { gesucht=true; SperrendeBeenden(datei); continue; }
                // After the deadline the failure is logged and rethrown, which ends phase two and
                // starts the rollback.
                if (DateTime.Now>frist) { _protokoll.Add("        weiter gesperrt: "+datei+" – "+e.Message); throw; }
                Thread.Sleep(250);
            }
        }
    }

    /// <summary>
    /// Asks the Restart Manager which processes hold the file and closes them; any error code from
    /// the API simply returns, leaving the caller to keep retrying.
    /// </summary>
    private void SperrendeBeenden(string datei) {
        uint sitzung;
        // The StringBuilder receives the session key; flags 0 starts a plain session.
        if (RmStartSession(out sitzung,0,new StringBuilder(64))!=0) return;
        try {
            if (RmRegisterResources(sitzung,1,new[]{datei},0,null,0,null)!=0) return;
            uint noetig=0, anzahl=0, grund=0;
            // The first call passes count 0 and no array, so it only reports in noetig how many
            // entries exist.
            RmGetList(sitzung,out noetig,ref anzahl,null,ref grund);
            string name=Path.GetFileName(datei);
            if (noetig==0) { _protokoll.Add("        gesperrt, aber kein Programm gefunden: "+name); return; }
            var liste=new RmInfo[noetig];
            // The array is sized from the first call; if the list grew in between, the second call
            // returns nonzero and nothing is closed.
            anzahl=noetig;
            if (RmGetList(sitzung,out noetig,ref anzahl,liste,ref grund)!=0) return;
            // The installer itself may show up as a holder and is skipped, so it never ends
            // itself.
            int eigen=Process.GetCurrentProcess().Id;
            for (int i=0;i<anzahl;i++) {
                int pid=liste[i].Prozess.Pid;
                if (pid==eigen) continue;
                try {
                    var p=Process.GetProcessById(pid);
                    string pname=p.ProcessName;
                    if (NieBeenden.Contains(pname.ToLowerInvariant())) { _protokoll.Add("        hält "+name+" fest: "+pname+" (wird nicht beendet)"); continue; }
                    _protokoll.Add("        hält "+name+" fest: "+pname+" ("+pid+") – wird beendet");
                    // Asks the main window to close and waits 2 seconds; only then is the process
                    // killed, with 3 more seconds to exit.
                    try { p.CloseMainWindow(); } catch {}
                    if (!p.WaitForExit(2000)) { try { p.Kill(); p.WaitForExit(3000); } catch {} }
                } catch {}
            }
        } finally { RmEndSession(sitzung); }
    }

    // Prozesse, die aus dem Installationsordner laufen, beenden: erst freundlich,
    // dann die ohne Fenster hart.
    private void ProzesseImZielBeenden(string ziel){
        // The trailing backslash keeps "C:\App" from matching a program in "C:\App2".
        string wurzel=System.IO.Path.GetFullPath(ziel).TrimEnd('\\')+"\\";
        var eigen=System.Diagnostics.Process.GetCurrentProcess().Id;
        // Processes whose path cannot be read are left out, as is the installer's own process.
        List<Process> ImZiel() => System.Diagnostics.Process.GetProcesses().Where(p=>{
            try{ if (p.Id==eigen) return false; var pfad=Bruecke.ProzessPfad(p); return pfad!=null && pfad.StartsWith(wurzel,System.StringComparison.OrdinalIgnoreCase);}
            catch{return false;}
        }).ToList();
        var imZiel=ImZiel();
        if (imZiel.Count==0) return;
        _protokoll.Add("        läuft noch: "+string.Join(", ",imZiel.Select(p=>{ try{return p.ProcessName;}catch{return "?";}}).Distinct()));
        foreach (var p in imZiel) { try{ p.CloseMainWindow(); }catch{} }
        // Waits at most 20 × 250 ms = 5 seconds for the windows to close.
        for (int i=0;i<20 && imZiel.Any(p=>!Ende(p));i++) System.Threading.Thread.Sleep(250);
        // Only processes that are still running and have no main window are killed; those still
        // showing a window are left open and reported below.
        foreach (var p in imZiel.Where(p=>!Ende(p) && !Sichtbar(p))) {
            try { p.Kill(); p.WaitForExit(3000); }
            catch(Exception e) { _protokoll.Add("        nicht beendet: "+p.ProcessName+" – "+e.Message); }
        }
        var rest=imZiel.Where(p=>!Ende(p)).ToList();
        _protokoll.Add(rest.Count==0?"        alle beendet":"        noch offen: "+string.Join(", ",rest.Select(p=>p.ProcessName)));
    }
    /// <summary>
    /// A process that can no longer be queried counts as exited.
    /// </summary>
    internal static bool Ende(System.Diagnostics.Process p) {
        try { p.Refresh(); return p.HasExited; } catch { return true; }
    }
    // Hat der Prozess noch ein Hauptfenster?
    internal static bool Sichtbar(System.Diagnostics.Process p) {
        // Refresh is needed because Process caches MainWindowHandle; a failed query counts as no
        // window.
        try { p.Refresh(); return p.MainWindowHandle != System.IntPtr.Zero; }
        catch { return false; }
    }

    // Die Programm-EXE aus dem Paket unter den verlangten Namen legen.
    private void ProgrammExeRichten(string ziel) {
        string verlangt=Text("startNachInstall","").Trim();
        string quelle=Text("exeQuelle","").Trim();
        if (verlangt==""||quelle==""||string.Equals(verlangt,quelle,System.StringComparison.OrdinalIgnoreCase)) return;
        if (quelle.Contains("..")||verlangt.Contains("..")) return;
        string von=System.IO.Path.Combine(ziel,quelle);
        string nach=System.IO.Path.Combine(ziel,verlangt);
        if (!System.IO.File.Exists(von)) return;
        // An older file of the wanted name is deleted first, because File.Move cannot overwrite.
        if (System.IO.File.Exists(nach)) { System.IO.File.Delete(nach); _protokoll.Add("        ältere "+verlangt+" ersetzt"); }
        System.IO.File.Move(von,nach);
        _protokoll.Add("        Programm-EXE "+quelle+" → "+verlangt);
    }

    /// <summary>
    /// Uses startNachInstall when that file exists; otherwise it picks among the target's top-level
    /// EXEs through Bruecke.ProgrammWaehlen. With no candidate it returns the unchecked combined
    /// path, and callers test File.Exists themselves.
    /// </summary>
    internal string ProgrammExe(string ziel) {
        string vorgabe=Text("startNachInstall","");
        if (vorgabe!="") { var p=System.IO.Path.Combine(ziel,vorgabe); if (System.IO.File.Exists(p)) return p; }
        // Die eigenen EXEs sind nicht Programm: Deinstallierer und Reparatur liegen im selben
        // Ordner und fallen raus, ebenso was nach Deinstallierer klingt.
        var eigene=new string[]{Saeubern(Text("uninstallerName",Produkt+" Uninstaller")),ReparaturName()};
        // Only the top level of the target is searched, and names are compared without ".exe" and
        // ignoring case.
        var kandidaten=System.IO.Directory.Exists(ziel)?System.IO.Directory.GetFiles(ziel,"*.exe")
            .Where(f=>System.IO.Path.GetFileName(f).IndexOf("uninstall",System.StringComparison.OrdinalIgnoreCase)<0)
            .Where(f=>!eigene.Any(n=>string.Equals(System.IO.Path.GetFileNameWithoutExtension(n),System.IO.Path.GetFileNameWithoutExtension(f),System.StringComparison.OrdinalIgnoreCase))).ToArray():new string[0];
        if (kandidaten.Length<1) return System.IO.Path.Combine(ziel,vorgabe);
        return Bruecke.ProgrammWaehlen(kandidaten,Produkt);
    }

    // Das Symbol fuer Verknuepfungen und Registry: ein mitgeliefertes im Programmordner, sonst
    // eine Kopie der Symboldatei aus dem Paket, sonst die Programm-EXE selbst.
    private string SymbolPfad(string ziel) {
        // "icon" is relative to the installed folder and may use forward slashes.
        string icoRel=Text("icon","");
        if (icoRel!=""){ var p=System.IO.Path.Combine(ziel,icoRel.Replace('/',System.IO.Path.DirectorySeparatorChar)); if(System.IO.File.Exists(p)) return p; }
        string symbol=Text("iconDatei","");
        if (symbol!=""){
            var quelle=System.IO.Path.Combine(_arbeitsOrdner,"extras",symbol.Replace('/',System.IO.Path.DirectorySeparatorChar));
            // Eine Kopie pro Inhalt: ein geaendertes Symbol bekommt einen neuen Dateinamen.
            string eigen=System.IO.Path.Combine(ziel,"lanvedor-programmsymbol.ico");
            try {
                if (System.IO.File.Exists(quelle)){
                    // The name carries the first 8 lowercase hex digits of the SHA-1 of the icon
                    // file's content, so identical content keeps the same file and earlier copies
                    // with other hashes are left in place.
                    string hash; using (var md=SHA1.Create()) hash=BitConverter.ToString(md.ComputeHash(System.IO.File.ReadAllBytes(quelle))).Replace("-","").Substring(0,8).ToLowerInvariant();
                    eigen=System.IO.Path.Combine(ziel,"lanvedor-programmsymbol-"+hash+".ico");
                    System.IO.File.Copy(quelle,eigen,true);
                }
                // If the source is missing, an unhashed copy from an earlier run is still used
                // when it exists.
                if (System.IO.File.Exists(eigen)) return eigen;
            } catch(Exception e){_protokoll.Add("        Programmsymbol nicht kopiert: "+e.Message);}
        }
        return ProgrammExe(ziel); // Nicht mitgeliefert: das Symbol, das das Programm selbst hat.
    }

    // Tray-Symbol aus dem Paket in den Installationsordner legen.
    private void TraySymbolAblegen(string ziel){
        string rel=Text("trayDatei","");
        if (rel=="") return;
        try {
            var quelle=System.IO.Path.Combine(_arbeitsOrdner,"extras",rel.Replace('/',System.IO.Path.DirectorySeparatorChar));
            if (System.IO.File.Exists(quelle)) System.IO.File.Copy(quelle,System.IO.Path.Combine(ziel,"lanvedor-tray.ico"),true);
        } catch(Exception e){_protokoll.Add("        Tray-Symbol nicht abgelegt: "+e.Message);}
    }

    // Verknuepfungen, die noch auf ein frueheres Programmsymbol zeigen, nachziehen.
    private void SymboleNachziehen(string ziel){
        try {
            var symbol=SymbolPfad(ziel);
            if (!System.IO.Path.GetFileName(symbol).StartsWith("lanvedor-programmsymbol",System.StringComparison.OrdinalIgnoreCase)) return;
            if (!System.IO.File.Exists(symbol)) return;
            var liste=new System.Collections.Generic.List<(string ordner,bool mitUnterordnern)>{
                (ProbeOrte.Desktop(ziel),false),(ProbeOrte.Startmenue(ziel),true)};
            // In der Probe liegen Taskleiste und "Senden an" im Spiegel, nicht im echten Profil.
            string probeWurzel=ProbeOrte.Wurzel(ziel);
            // An empty probe root means a real install, which also scans the all-users desktop and
            // programs folders and the roaming profile's pin and SendTo folders.
            if (probeWurzel=="") {
                var roaming=System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                liste.Add((System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDesktopDirectory),false));
                liste.Add((System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonPrograms),true));
                liste.Add((System.IO.Path.Combine(roaming,"Microsoft","Internet Explorer","Quick Launch","User Pinned","TaskBar"),false));
                liste.Add((System.IO.Path.Combine(roaming,"Microsoft","Windows","SendTo"),false));
            } else {
                liste.Add((System.IO.Path.Combine(probeWurzel,"Taskleiste"),false));
                liste.Add((System.IO.Path.Combine(probeWurzel,"SendTo"),false));
            }
            var programm=ProgrammExe(ziel);
            int zahl=0;
            foreach (var (pfad,mitUnterordnern) in liste) {
                if (string.IsNullOrEmpty(pfad)||!System.IO.Directory.Exists(pfad)) continue;
                string[] links; try { links=System.IO.Directory.GetFiles(pfad,"*.lnk",mitUnterordnern?System.IO.SearchOption.AllDirectories:System.IO.SearchOption.TopDirectoryOnly); } catch { continue; }
                // Counts the shortcuts for which Verknuepfen.SymbolNachziehen returns true and
                // logs each one.
                foreach (var lnk in links) if (Verknuepfen.SymbolNachziehen(lnk,ziel,symbol,programm)) {zahl++; _protokoll.Add("        Symbol nachgezogen: "+lnk);}
            }
            if (zahl>0) Verknuepfen.SymboleAuffrischen();
        } catch(Exception e) { _protokoll.Add("        Symbole nachziehen: "+e.Message); }
    }

    // ------------------------------------------------------------------
    // Verknuepfungen, Uninstaller, Registry
    // ------------------------------------------------------------------

    private void VerknuepfungenAnlegen(string ziel, Optionen o) {
        string exe=ProgrammExe(ziel);
        if (!System.IO.File.Exists(exe)) throw new System.IO.FileNotFoundException("Programm-EXE nicht gefunden: "+exe);
        // Was auf der Seite angekreuzt wurde, gilt; sonst die Vorgabe des Builders.
        string name=Saeubern(Verknuepfung);
        string symbol=SymbolPfad(ziel);
        string beschriftung=ProduktVoll;
        // A checkbox present on the page wins; otherwise the desktop option or the builder's
        // switch applies, so the Start menu folder defaults to on and the direct entry to off.
        bool desktop=o.Hat("desktopVerknuepfung")?o.An("desktopVerknuepfung"):o.DesktopVerknuepfung;
        bool ordner=o.Hat("startmenuOrdner")?o.An("startmenuOrdner"):Schalter("smOrdnerAn",true);
        bool direkt=o.Hat("startmenuDirekt")?o.An("startmenuDirekt"):Schalter("smDirektLink",false);
        // Alte Autostart-Eintraege wegraeumen: immer, wenn Autostart gewaehlt ist, sonst nur,
        // wenn ein Zusatzeintrag ohne Haken Autostart verlangt.
        bool aufraeumen=true;
        // With autostart ticked the cleanup stays on; otherwise it runs only if some extra entry
        // of kind "autostart" has no checkbox of its own.
        if (!(o.An("autostart")||(Zusatz.HatHakenAutostart(_cfg)&&o.An("autostart"))))
            aufraeumen=System.Linq.Enumerable.Any(_cfg["zusatzEintraege"].Liste, e=>e["art"].AlsText("")=="autostart"&&!e["haken"].AlsSchalter(false));
        if (aufraeumen){
            var entfernt=Zusatz.RunAufraeumen(ziel,RegId,"");
            if (entfernt.Count>0) _protokoll.Add("        alte Autostart-Eintraege entfernt: "+string.Join(", ",entfernt));
        }
        // Autostart, wenn gewaehlt und kein Zusatzeintrag mit eigenem Haken ihn uebernimmt.
        if (o.An("autostart")&&!Zusatz.HatHakenAutostart(_cfg)) {
            string arg=Text("autostartArgument","").Trim();
            // The value is the quoted EXE path plus an optional argument: exe C:\P\a.exe with
            // argument "--tray" gives "C:\P\a.exe" --tray.
            using (var k=Registry.CurrentUser.CreateSubKey(Zusatz.RunPfad(ziel))) k.SetValue(RegId,"\""+exe+"\""+(arg!=""?" "+arg:""),RegistryValueKind.String);
            _protokoll.Add("        Autostart: "+RegId+" = \""+exe+"\""+(arg!=""?" "+arg:""));
        }
        _protokoll.Add("        Benutzer: "+Environment.UserName+"   Startmenue-Wurzel: "+StartmenuWurzel());
        _protokoll.Add("        Startmenue-Ordner: "+(ordner?"ja":"nein")+"   direkter Eintrag: "+(direkt?"ja":"nein")+"   Desktop: "+(desktop?"ja":"nein"));

        if (ordner) {
            // The folder path comes from the probe-aware Start menu root plus the cleaned Start
            // menu name.
            string sm=StartmenuOrdner();
            Directory.CreateDirectory(sm);
            _protokoll.Add("        Ordner: "+sm+(Directory.Exists(sm)?"":"   (liess sich NICHT anlegen)"));
            string lnk=System.IO.Path.Combine(sm,name+".lnk");
            bool link = Verknuepfen.Anlegen(lnk,exe,ziel,symbol,beschriftung,0,"");
            _protokoll.Add("        "+(link && System.IO.File.Exists(lnk)?"angelegt: ":"NICHT angelegt: ")+lnk);
            if (Schalter("smReadmeLink",true)) {
                // Readme zur Sprache des Setups.
                string rel="";
                // The readme is looked up by the setup language, trimmed and lowercased, so " EN"
                // looks up "en"; a failed lookup leaves the path empty.
                try { rel=_cfg["readmeDateien"][(o==null?"":o.Sprache??"").Trim().ToLowerInvariant()].AlsText("").Trim(); } catch {}
                // Fehlt die Datei zur Sprache, gilt die allgemeine Readme.
                if (rel==""||!System.IO.File.Exists(System.IO.Path.Combine(ziel,rel))) rel=Text("readmeDatei","");
                if (rel!="") { var dat=System.IO.Path.Combine(ziel,rel);
                    if (System.IO.File.Exists(dat)) Verknuepfen.Anlegen(System.IO.Path.Combine(sm,"Readme.lnk"),dat,ziel,dat,Rueckfall.Text("readme",_sprache),0,""); }
            }
            if (Schalter("smOrdnerLink",true)) {
                // The link name is the localized text for the chosen language;
                // Rueckfall.AndereFassungenWeg is given this name for the "installationsordner"
                // text before the link is written.
                string oname=Saeubern(Rueckfall.Text("installationsordner",_sprache))+".lnk";
                Rueckfall.AndereFassungenWeg(sm,"installationsordner",".lnk",oname,Saeubern);
                // Opens the installed folder and uses icon index 3 from imageres.dll in the system
                // folder.
                Verknuepfen.Anlegen(System.IO.Path.Combine(sm,oname),ziel,ziel,
                    System.IO.Path.Combine(Environment.SystemDirectory,"imageres.dll"),Rueckfall.Text("ordnerOeffnen",_sprache),3,"");
            }
            if (Schalter("smReparaturLink",true)) {
                // The repair link only appears when the repair copy exists, and it passes
                // "--reparieren", the same flag the ModifyPath registry value uses.
                string rep=System.IO.Path.Combine(ziel,ReparaturName());
                if (System.IO.File.Exists(rep)) {
                    string rtext=Text("smReparaturText","");
                    bool eigener = rtext!="";
                    // Without a custom text, the localized default including the product name is
                    // used, and only then are links from other languages passed to
                    // Rueckfall.AndereFassungenWeg.
                    if (!eigener) rtext=Rueckfall.Text("reparieren",_sprache,Produkt);
                    string rname=Saeubern(rtext)+".lnk";
                    if (!eigener) Rueckfall.AndereFassungenWeg(sm,"reparieren",".lnk",rname,Saeubern,Produkt);
                    Verknuepfen.Anlegen(System.IO.Path.Combine(sm,rname),rep,ziel,rep,rtext,0,"--reparieren");
                }
            }
            WeblinkAnlegen(sm,symbol);
        }
        // Ohne Ordner oder mit direktem Eintrag: ins Startmenue-Stammverzeichnis.
        if (!ordner || direkt) {
            var direktLnk=System.IO.Path.Combine(StartmenuWurzel(),name+".lnk");
            bool direktAngelegt = Verknuepfen.Anlegen(direktLnk,exe,ziel,symbol,beschriftung,0,"");
            _protokoll.Add("        "+(direktAngelegt && System.IO.File.Exists(direktLnk)?"angelegt: ":"NICHT angelegt: ")+direktLnk);
        }
        // The desktop path comes from ProbeOrte using the static target, so a probe run writes
        // into its mirror instead of the real desktop.
        if (desktop) Verknuepfen.Anlegen(System.IO.Path.Combine(ProbeOrte.Desktop(_zielFuerOrte),Saeubern(DesktopName)+".lnk"),exe,ziel,symbol,beschriftung,0,"");
        // Weitere Programme und Spiele.
        try { foreach (var z in WeitereProgramme.Anlegen(_cfg,ziel,_arbeitsOrdner,o,ProbeOrte.Desktop(_zielFuerOrte),StartmenuOrdner(),StartmenuWurzel())) _protokoll.Add(z); }
        catch(Exception e){_protokoll.Add("        Weitere Programme: "+e.Message);}
    }

    // Weblink als .url-Verknuepfung im Startmenue-Ordner.
    private void WeblinkAnlegen(string ordner, string symbol) {
        string url=Text("weblinkUrl","").Trim();
        if (url=="") return;
        if (!url.StartsWith("http://",StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://",StringComparison.OrdinalIgnoreCase)) {
            _protokoll.Add("        Weblink übersprungen (nur http:// oder https://): "+url); return;
        }
        string name=Saeubern(Text("weblinkName","").Trim());
        // Saeubern turns an empty name into "Programm", so this test also catches a missing
        // weblinkName and uses the localized default instead.
        if (name==""||name=="Programm"){
            name=Saeubern(Rueckfall.Text("weblink",_sprache,Produkt));
            Rueckfall.AndereFassungenWeg(ordner,"weblink",".url",name+".url",Saeubern,Produkt);
        }
        string datei=System.IO.Path.Combine(ordner,name+".url");
        var sb=new System.Text.StringBuilder();
        sb.AppendLine("[InternetShortcut]");
        sb.AppendLine("URL="+url);
        // Written as UTF-8 without a byte order mark.
        System.IO.File.WriteAllText(datei,sb.ToString(),new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// Default is "&lt;product&gt; Reparatur.exe"; ".exe" is appended only when missing, ignoring
    /// case.
    /// </summary>
    private string ReparaturName() { var n=Saeubern(Text("reparaturName",Produkt+" Reparatur")); return n.EndsWith(".exe",System.StringComparison.OrdinalIgnoreCase)?n:(n+".exe"); }
    private string StartmenuOrdner() { return System.IO.Path.Combine(ProbeOrte.Startmenue(_zielFuerOrte),Saeubern(StartmenuName)); }
    private static string StartmenuWurzel() { return ProbeOrte.Startmenue(_zielFuerOrte); }
    // Weg mit unzulaessigen Zeichen im Dateinamen.
    private static string _zielFuerOrte=""; // in Ausfuehren gesetzt
    /// <summary>
    /// Drops every character Windows forbids in file names and trims the rest; "A:B?" gives "AB",
    /// and a name that ends up empty becomes "Programm".
    /// </summary>
    private static string Saeubern(string name) {
        var raus=System.IO.Path.GetInvalidFileNameChars();
        var r=new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(name, c=>!System.Linq.Enumerable.Contains(raus,c)))).Trim();
        return r==""?"Programm":r;
    }

    // ------------------------------------------------------------------
    // Deinstallierer und Reparatur
    // ------------------------------------------------------------------

    private string DeinstalliererAnlegen(string ziel, Optionen optionen, Action<int,string> melden) {
        if (!Schalter("uninstallerAn",true)) return "";
        var name=Saeubern(Text("uninstallerName",Produkt+" Uninstaller"));
        if (!name.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)) name+=".exe";
        var deinstallierer=System.IO.Path.Combine(ziel,name);
        // Kopie des eigenen EXE ohne das Programmpaket.
        string selbst; long pos,len;
        // Without the package location no uninstaller can be built, so the step fails.
        if (!Paket.Finden(out selbst,out pos,out len)) throw new System.IO.IOException("Das eigene Programmpaket wurde nicht gefunden.");
        string eigenerPfad=Anwendung.EigenerPfad;
        Paket.KleineKopie(eigenerPfad,selbst,pos,len,deinstallierer);
        // Die Programmdaten fuer die Reparatur daneben ablegen.
        string daten; long dpos,dlen;
        // Progress p runs from 0 to 100 onto 85..100; p=50 shows 85+50*15/100 = 92.
        if (Paket.NutzlastFinden(out daten,out dpos,out dlen)) Paket.DatenAblegen(daten,dpos,dlen,System.IO.Path.Combine(ziel,"lanvedor-programmdaten.bin"),
            p=>{Paket.Menge.Setzen(dlen*p/100,dlen);melden(85+p*15/100,"Reparaturdaten werden abgelegt …");});
        var rname=ReparaturName();
        var reparatur=System.IO.Path.Combine(ziel,rname);
        // Skipped when the repair file is the running EXE itself, as when the installer already
        // runs from there; any error while copying is ignored.
        try{ if(!string.Equals(System.IO.Path.GetFullPath(reparatur),System.IO.Path.GetFullPath(eigenerPfad),StringComparison.OrdinalIgnoreCase)) Paket.KleineKopie(eigenerPfad,selbst,pos,len,reparatur); }catch{}

        // Angaben fuer den Deinstallierer: was angelegt wurde.
        var angaben=Json.Objekt(new[]{"produkt",Json.Text(Produkt),"produktVoll",Json.Text(ProduktVoll),
            "verknuepfung",Json.Text(Verknuepfung),"startmenuName",Json.Text(StartmenuName),
            "desktopName",Json.Text(DesktopName),"regId",Json.Text(RegId),"ziel",Json.Text(ziel),
            "feedbackUrl",Json.Text(Text("feedbackUrl","")),
            "dateiEndung",Json.Text(Text("dateiEndung","")),"dateiProgId",Json.Text(Text("dateiProgId","")),
            // Endung=ProgId, Trenner Semikolon.
            "dateiVerknListe",Json.Text(string.Join(";",VerknuepfungsListe().Select(x=>x.endung+"="+RegId+"."+x.endung))),
            "dokumenteOrdner",Json.Text(Text("dokumenteOrdner","")),
            "registrySchluessel",Json.Text(Text("registrySchluessel","")),
            "oeffnenMit",Json.Text(string.Join(",",OeffnenMitEndungen())),"oeffnenMitExe",Json.Text(OeffnenMitEndungen().Length>0?System.IO.Path.GetFileName(ProgrammExe(ziel)):""),"oeffnenMitProgId",Json.Text(OeffnenMitEndungen().Length>0?OeffnenMitProgId():"")});
        File.WriteAllText(System.IO.Path.Combine(ziel,".lanvedor-uninstall.json"),angaben,Encoding.UTF8);

        // Startmenue-Eintrag fuer den Deinstallierer selbst.
        if ((optionen.Hat("startmenuOrdner")?optionen.An("startmenuOrdner"):Schalter("smOrdnerAn",true)) && Schalter("smUninstallLink",true)) {
            var sm=StartmenuOrdner();
            Directory.CreateDirectory(sm);
            if (optionen!=null) _sprache=optionen.Sprache;
            // The uninstall link is named from the localized text and the cleaned product name,
            // and its description uses the text for removing.
            var dname=Saeubern(Rueckfall.Text("deinstallieren",_sprache,Saeubern(Produkt)))+".lnk";
            Rueckfall.AndereFassungenWeg(sm,"deinstallieren",".lnk",dname,Saeubern,Saeubern(Produkt));
            Verknuepfen.Anlegen(System.IO.Path.Combine(sm,dname),deinstallierer,ziel,deinstallierer,
                Rueckfall.Text("entfernen",_sprache,Produkt),0,"");
        }
        return deinstallierer;
    }

    // Eintrag in Apps & Features.
    private void RegistryEintragen(string ziel) {
        if (!Schalter("uninstallerAn",true)) return;
        string schluessel=@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\"+RegId;
        var name=Saeubern(Text("uninstallerName",Produkt+" Uninstaller"));
        if (!name.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)) name+=".exe";
        string deinstallierer=Path.Combine(ziel,name);
        Verknuepfen.RegistrySchreiben(schluessel,"DisplayName",ProduktVoll);
        // A leading v with an optional dot and spaces is removed: "v1.2" gives "1.2", "V. 3" gives
        // "3"; an empty version becomes "1.0.0".
        Verknuepfen.RegistrySchreiben(schluessel,"DisplayVersion",Regex.Replace(Text("version","1.0.0").Trim(),@"^[vV]\.?\s*",""));
        Verknuepfen.RegistrySchreiben(schluessel,"Publisher",Text("publisher",""));
        Verknuepfen.RegistrySchreiben(schluessel,"InstallLocation",ziel);
        Verknuepfen.RegistrySchreiben(schluessel,"DisplayIcon",SymbolPfad(ziel));
        Verknuepfen.RegistrySchreiben(schluessel,"UninstallString","\""+deinstallierer+"\"");
        Verknuepfen.RegistrySchreiben(schluessel,"QuietUninstallString","\""+deinstallierer+"\" /S");
        string reparatur=Path.Combine(ziel,ReparaturName());
        // The Modify button starts the repair copy with --reparieren, or the uninstaller with it
        // when there is no repair file.
        Verknuepfen.RegistrySchreiben(schluessel,"ModifyPath","\""+(File.Exists(reparatur)?reparatur:deinstallierer)+"\" --reparieren");
        // NoModify 0 with NoRepair 1 shows the Modify button and hides a separate Repair button.
        Verknuepfen.RegistrySchreiben(schluessel,"NoModify",0);
        Verknuepfen.RegistrySchreiben(schluessel,"NoRepair",1);
        try {
            long bytes=0;
            // EstimatedSize is read in kilobytes, so the summed bytes of all files under the
            // target are divided by 1024; any error leaves the value out.
            foreach (var f in Directory.GetFiles(ziel,"*",SearchOption.AllDirectories)) bytes+=new FileInfo(f).Length;
            Verknuepfen.RegistrySchreiben(schluessel,"EstimatedSize",(int)(bytes/1024));
        } catch {}
    }

    // ------------------------------------------------------------------
    // Ordner in Dokumente
    // ------------------------------------------------------------------

    private void DokumenteOrdner(string ziel, Optionen o) {
        string ordnerName=Saeubern(Text("dokumenteOrdner",""));
        if (Text("dokumenteOrdner","")=="") return;
        if (!_erstinstallation && !o.Reparatur) { _protokoll.Add("        Dokumente: Update - nichts nachgelegt"); return; }
        string dokumente=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),ordnerName);
        Directory.CreateDirectory(dokumente);
        // Eintraege "Quelle" oder "Quelle>Name"; eine Quelle kann ein Ordner sein.
        foreach (var zeile in Vertraeglich.Teilen(Text("dokumenteDateien",""),new[]{',',';','\r','\n'})) {
            // "Vorlagen>Meine Vorlagen" copies Vorlagen under the new name; splitting at most
            // twice keeps further ">" characters in the name.
            var teile=zeile.Split(new[]{'>'},2);
            string rel=teile[0].Trim();
            if (rel=="") continue;
            bool umbenannt=teile.Length>1 && teile[1].Trim()!="";
            string quelle=Path.Combine(ziel,rel.Replace('/',Path.DirectorySeparatorChar));
            string quellOrdner=quelle.TrimEnd('*','/').TrimEnd(Path.DirectorySeparatorChar);
            if (Directory.Exists(quellOrdner)) {
                string zielOrdner=umbenannt?Path.Combine(dokumente,Saeubern(teile[1].Trim())):dokumente;
                Directory.CreateDirectory(zielOrdner);
                int zahl=0;
                foreach (var datei in Directory.GetFiles(quellOrdner,"*",SearchOption.AllDirectories)) {
                    // The path below the source folder is kept, so subfolders are recreated inside
                    // the target folder.
                    string nach=Path.Combine(zielOrdner,datei.Substring(quellOrdner.Length).TrimStart(Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(nach));
                    // Existing files are kept, because the user may have changed them; a repair
                    // overwrites them instead.
                    if (!File.Exists(nach)) { File.Copy(datei,nach); zahl++; }
                    else if (o.Reparatur) { File.Copy(datei,nach,true); zahl++; }
                }
                _protokoll.Add("        Dokumente: "+zahl+" Datei(en) aus "+rel);
            } else if (!File.Exists(quelle)) _protokoll.Add("        Dokumente: "+rel+" nicht gefunden");
            else {
                string nach=Path.Combine(dokumente,umbenannt?Saeubern(teile[1].Trim()):Path.GetFileName(rel));
                if (!File.Exists(nach)) File.Copy(quelle,nach);
                else if (o.Reparatur) File.Copy(quelle,nach,true);
            }
        }
        if (o.Reparatur) EigeneVorlagenZurueck(dokumente);
    }

    // Bei der Reparatur gesicherte eigene Vorlagen zurueck in den Dokumente-Ordner legen.
    private void EigeneVorlagenZurueck(string ordner) {
        string name=Saeubern(Produkt);
        string roaming=Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        int zahl=0;
        foreach (var n in new[]{name,name.ToLowerInvariant().Replace(' ','-')}.Distinct()) {
            string sicherung=Path.Combine(roaming,n,"vorlagen-sicherung");
            if (!Directory.Exists(sicherung)) continue;
            foreach (var f in Directory.GetFiles(sicherung,"*.lanvedor")) {
                // The template word must stand alone between non-letters: "Rechnung-Vorlage"
                // matches, "Vorlagen" does not, because a letter follows the word.
                if (!Regex.IsMatch(Path.GetFileNameWithoutExtension(f),@"(^|[^\p{L}])(vorlage|template|modele|modèle|plantilla|modello|skabelon|sjabloon|szablon|mall|шаблон)([^\p{L}]|$)",RegexOptions.IgnoreCase)) continue;
                string nach=Path.Combine(ordner,Path.GetFileName(f));
                if (!File.Exists(nach)) { File.Copy(f,nach); zahl++; }
            }
        }
        _protokoll.Add("        Dokumente: "+zahl+" Vorlage(n) aus der Sicherung");
    }

    // ------------------------------------------------------------------
    // Dateiverknuepfung und "Oeffnen mit"
    // ------------------------------------------------------------------

    // Zeilen "endung|symbol|programm|beschreibung", dazu die Hauptendung.
    private List<(string endung,string symbol,string programm,string beschreibung)> VerknuepfungsListe() {
        var liste=new List<(string endung,string symbol,string programm,string beschreibung)>();
        string haupt=Text("dateiEndung","").Trim().TrimStart('.').ToLowerInvariant();
        string vorgabeText=Rueckfall.Text("datei",_sprache,ProduktVoll);
        string beschreibung=Text("dateiBeschreibung","").Trim();
        if (haupt!="" && Schalter("dateiVerknuepfung",false))
            liste.Add((haupt,Text("dateiIcon",Text("dateiSymbol","")),"",beschreibung!=""?beschreibung:vorgabeText));
        if (Schalter("dateiVerknListeAn",true)) {
            foreach (var zeile in Text("dateiVerknZeilen","").Split('\n')) {
                var teile=zeile.Split('|');
                // Extensions are trimmed, lowercased and stripped of leading dots:
                // ".PDF|icons/p.ico||PDF file" gives "pdf", icon icons/p.ico, no separate program
                // and description "PDF file".
                string endung=(teile[0]??"").Trim().TrimStart('.').ToLowerInvariant();
                if (endung=="" || liste.Any(x=>x.endung==endung)) continue;
                string text=teile.Length>3?teile[3].Trim():"";
                if (text=="") text=endung==haupt && beschreibung!=""?beschreibung:vorgabeText;
                liste.Add((endung,teile.Length>1?teile[1].Trim():"",teile.Length>2?teile[2].Trim():"",text));
            }
        }
        // Die .lanvedor-Endung gehoert nur dem Builder selbst.
        if (Produkt.IndexOf("LANVEDOR Installer Builder",StringComparison.OrdinalIgnoreCase)<0) liste.RemoveAll(x=>x.endung=="lanvedor");
        return liste;
    }

    /// <summary>
    /// Drops the hive prefix up to the first backslash and opens the rest under HKCU; a missing key
    /// or value leaves everything unchanged.
    /// </summary>
    private static void StandardwertLoeschen(string vollerSchluessel) {
        try {
            string pfad=vollerSchluessel.Substring(vollerSchluessel.IndexOf('\\')+1);
            using (var k=Registry.CurrentUser.OpenSubKey(pfad,true)) k?.DeleteValue("",false);
        } catch {}
    }
    /// <summary>
    /// Same hive handling as StandardwertLoeschen; deletes the named subkey with everything below
    /// it, and missing keys are ignored.
    /// </summary>
    private static void UnterschluesselLoeschen(string vollerSchluessel, string name) {
        try {
            string pfad=vollerSchluessel.Substring(vollerSchluessel.IndexOf('\\')+1);
            using (var k=Registry.CurrentUser.OpenSubKey(pfad,true)) k?.DeleteSubKeyTree(name,false);
        } catch {}
    }

    // Taskleisten-Pins alter Installationen auf das neue Programm umbiegen.
    private void PinsUmbiegen(string ziel) {
        string exe=ProgrammExe(ziel);
        if (!File.Exists(exe)) return;
        foreach (var pin in Vorgaenger.Pins.ToList()) {
            try {
                string neu=Path.Combine(Path.GetDirectoryName(pin),Saeubern(Verknuepfung)+".lnk");
                Verknuepfen.Anlegen(neu,exe,Path.GetDirectoryName(exe),SymbolPfad(ziel),ProduktVoll,0,"");
                if (!string.Equals(neu,pin,StringComparison.OrdinalIgnoreCase) && File.Exists(neu)) { try { File.Delete(pin); } catch {} }
                _protokoll.Add("        Taskleisten-Pin umgebogen: "+Path.GetFileName(pin)+" -> "+Path.GetFileName(neu));
            } catch(Exception e) { _protokoll.Add("        ! Pin "+Path.GetFileName(pin)+": "+e.Message); }
        }
        Vorgaenger.Pins.Clear();
    }

    /// <summary>
    /// Registers each listed extension with a ProgId of the form RegId plus "." plus extension, and
    /// adds Capabilities and RegisteredApplications entries. It then notes the extensions whose
    /// user choice points to another program, for the setup's Standard-Apps step.
    /// </summary>
    private void DateiVerknuepfung(string ziel) {
        var liste=VerknuepfungsListe();
        if (liste.Count==0) return;
        // In der Probe landet alles unter einem eigenen Schluessel statt im echten Profil.
        bool probe=ProbeOrte.Wurzel(ziel)!="";
        string basis=probe?@"HKEY_CURRENT_USER\Software\LANVEDOR-Probe\":@"HKEY_CURRENT_USER\Software\";
        string klassen=basis+@"Classes\";
        string exe=ProgrammExe(ziel);
        string faehigkeiten=basis+RegId+@"\Capabilities";
        var fremd=new List<string>();
        foreach (var (endung,symbolRel,programmRel,beschreibung) in liste) {
            string progId=RegId+"."+endung;
            string programm=exe;
            // A per-extension program path is used only when it has no ".." and the file exists;
            // otherwise the main EXE opens the file.
            if (programmRel!="" && !programmRel.Contains("..")) {
                string p=Path.Combine(ziel,programmRel.Replace('/',Path.DirectorySeparatorChar));
                if (File.Exists(p)) programm=p;
            }
            string symbol=programm;
            if (symbolRel!="") {
                // The icon may be an absolute path or one relative to the target; a missing file
                // falls back to the program's own icon and is logged.
                string s=Path.IsPathRooted(symbolRel)?symbolRel:Path.Combine(ziel,symbolRel.Replace('/',Path.DirectorySeparatorChar));
                if (File.Exists(s)) symbol=s;
                else _protokoll.Add("        ! Symbol für ."+endung+" nicht gefunden: "+symbolRel+" - Programmsymbol genommen");
            }
            string vorher=basis+RegId+@"\VorherStandard";
            // Reads the current default ProgId of the extension class so that it can be remembered
            // or compared.
            string bisher=Registry.GetValue(klassen+"."+endung,"",null) as string ?? "";
            bool miniatur=MiniaturEndung(endung);
            // For thumbnail types a default this installer set earlier is rolled back to the
            // remembered value, or deleted when none was kept, and the ProgId's DefaultIcon is
            // removed.
            if (miniatur) {
                // Hier den Standardwert nicht besetzen, sonst zeigt Windows keine Miniaturen mehr.
                if (string.Equals(bisher,progId,StringComparison.OrdinalIgnoreCase)) {
                    string frueher=Registry.GetValue(vorher,endung,null) as string ?? "";
                    if (frueher!="") Verknuepfen.RegistrySchreiben(klassen+"."+endung,"",frueher);
                    else StandardwertLoeschen(klassen+"."+endung);
                    _protokoll.Add("        ."+endung+": Standardwert zurückgestellt (Windows-Miniaturen)");
                }
                UnterschluesselLoeschen(klassen+progId,"DefaultIcon");
                // Image types also get a ShellEx entry under the ProgId with a fixed class id.
                if (BildEndung(endung)) Verknuepfen.RegistrySchreiben(klassen+progId+@"\ShellEx\{e357fccd-a995-4576-b01f-234630154e96}","","{C7657C4A-9F68-40fa-A4DF-96BC08EB3551}");
            } else {
                // Den bisherigen Standard einmal merken, damit der Deinstallierer ihn zurueckstellen kann.
                if (bisher!="" && !string.Equals(bisher,progId,StringComparison.OrdinalIgnoreCase) && Registry.GetValue(vorher,endung,null)==null)
                    Verknuepfen.RegistrySchreiben(vorher,endung,bisher);
                // Non-thumbnail types get this ProgId as their class default, after the earlier
                // default has been kept under VorherStandard.
                Verknuepfen.RegistrySchreiben(klassen+"."+endung,"",progId);
            }
            // Every extension, thumbnail types included, gets this ProgId in OpenWithProgids, so
            // the program appears in the "Open with" menu.
            Verknuepfen.RegistrySchreiben(klassen+"."+endung+@"\OpenWithProgids",progId,"");
            Verknuepfen.RegistrySchreiben(klassen+progId,"",beschreibung);
            Verknuepfen.RegistrySchreiben(klassen+progId,"FriendlyTypeName",beschreibung);
            if (!miniatur) Verknuepfen.RegistrySchreiben(klassen+progId+@"\DefaultIcon","",symbol);
            // The command passes the file as a quoted "%1", so paths with spaces arrive as one
            // argument.
            Verknuepfen.RegistrySchreiben(klassen+progId+@"\shell\open\command","","\""+programm+"\" \"%1\"");
            Verknuepfen.RegistrySchreiben(faehigkeiten+@"\FileAssociations","."+endung,progId);
            _verknuepft.Add((endung,progId));
            // Thumbnail types are never reported here, because their default is deliberately left
            // to Windows.
            if (!miniatur && FremdeWahl(endung,progId,probe)) fremd.Add("."+endung);
        }
        Verknuepfen.RegistrySchreiben(faehigkeiten,"ApplicationName",ProduktVoll);
        Verknuepfen.RegistrySchreiben(faehigkeiten,"ApplicationDescription",ProduktVoll);
        // The value is relative to HKCU, as the RegisteredApplications format expects.
        Verknuepfen.RegistrySchreiben(basis+"RegisteredApplications",RegId,@"Software\"+RegId+@"\Capabilities");
        _protokoll.Add("        Dateiverknüpfung: "+string.Join(", ",_verknuepft.Select(x=>"."+x.endung)));
        Verknuepfen.ZuordnungenGeaendert();
        // Reset on every call; filled only when other programs hold extensions and the setup is
        // not silent, so a silent install never asks.
        StandardAppsEndungen=new List<string>();
        if (fremd.Count>0 && !StillesSetup.Gewuenscht(Environment.GetCommandLineArgs())) {
            StandardAppsEndungen=fremd;
            StandardAppsRegId=RegId;
            StandardAppsProdukt=ProduktVoll;
            StandardAppsProbe=ProbeOrte.Wurzel(ziel);
            _protokoll.Add("        Andere Programme haben: "+string.Join(", ",fremd)+" - das Setup fragt nach Standard-Apps");
        }
    }

    // Hat der Nutzer fuer die Endung ein anderes Programm gewaehlt?
    private static bool FremdeWahl(string endung, string progId, bool probe) {
        try {
            string pfad=probe?@"Software\LANVEDOR-Probe\FileExts\.":@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.";
            using (var k=Registry.CurrentUser.OpenSubKey(pfad+endung+@"\UserChoice")) {
                var gewaehlt=k?.GetValue("ProgId") as string;
                return !string.IsNullOrEmpty(gewaehlt) && !string.Equals(gewaehlt,progId,StringComparison.OrdinalIgnoreCase);
            }
        } catch { return false; }
    }

    /// <summary>
    /// Splits at commas, semicolons, spaces and line breaks, strips "*" and dots and lowercases;
    /// "*.TXT, .md;x-y" gives "txt" and "md", because "x-y" contains a non-alphanumeric character.
    /// </summary>
    private string[] OeffnenMitEndungen() {
        return Vertraeglich.Teilen(Text("oeffnenMit",""),new[]{',',';',' ','\r','\n'})
            .Select(e=>e.Trim().TrimStart('*').TrimStart('.').ToLowerInvariant())
            .Where(e=>e!="" && e.All(char.IsLetterOrDigit)).Distinct().ToArray();
    }
    private string OeffnenMitProgId() { return RegId+".Oeffnen"; }

    /// <summary>
    /// Adds the program to "Open with" for the configured extensions without changing any default.
    /// It writes the Applications entry by EXE name, one shared ProgId and Capabilities, always
    /// under the real HKCU classes.
    /// </summary>
    private void OeffnenMitEintragen(string ziel) {
        string exe=ProgrammExe(ziel);
        if (!File.Exists(exe)) throw new FileNotFoundException("Programm-EXE nicht gefunden: "+exe);
        string exeName=Path.GetFileName(exe);
        string progId=OeffnenMitProgId();
        string befehl="\""+exe+"\" \"%1\"";
        string symbol=SymbolPfad(ziel);
        string klassen=@"HKEY_CURRENT_USER\Software\Classes\";
        // Keyed by the EXE's file name, so two installed programs with the same EXE name share
        // this entry.
        string app=klassen+@"Applications\"+exeName;
        Verknuepfen.RegistrySchreiben(app,"FriendlyAppName",ProduktVoll);
        Verknuepfen.RegistrySchreiben(app+@"\shell\open\command","",befehl);
        Verknuepfen.RegistrySchreiben(klassen+progId,"",ProduktVoll);
        Verknuepfen.RegistrySchreiben(klassen+progId+@"\DefaultIcon","",symbol);
        Verknuepfen.RegistrySchreiben(klassen+progId+@"\shell\open\command","",befehl);
        string faehigkeiten=@"HKEY_CURRENT_USER\Software\"+RegId+@"\Capabilities";
        Verknuepfen.RegistrySchreiben(faehigkeiten,"ApplicationName",ProduktVoll);
        Verknuepfen.RegistrySchreiben(faehigkeiten,"ApplicationDescription",ProduktVoll);
        foreach (var endung in OeffnenMitEndungen()) {
            Verknuepfen.RegistrySchreiben(app+@"\SupportedTypes","."+endung,"");
            Verknuepfen.RegistrySchreiben(klassen+"."+endung+@"\OpenWithProgids",progId,"");
            Verknuepfen.RegistrySchreiben(faehigkeiten+@"\FileAssociations","."+endung,progId);
        }
        Verknuepfen.RegistrySchreiben(@"HKEY_CURRENT_USER\Software\RegisteredApplications",RegId,@"Software\"+RegId+@"\Capabilities");
        _protokoll.Add("        Öffnen mit: "+string.Join(", ",OeffnenMitEndungen().Select(e=>"."+e)));
        Verknuepfen.ZuordnungenGeaendert();
    }

    // ------------------------------------------------------------------
    // Nachpruefung: existieren die angekreuzten Verknuepfungen nach dem Abschluss noch?
    // ------------------------------------------------------------------
    private void Nachpruefen(string ziel, Optionen o) {
        try {
            string name=Saeubern(Verknuepfung);
            bool desktop=o.Hat("desktopVerknuepfung")?o.An("desktopVerknuepfung"):o.DesktopVerknuepfung;
            bool ordner=o.Hat("startmenuOrdner")?o.An("startmenuOrdner"):Schalter("smOrdnerAn",true);
            bool direkt=o.Hat("startmenuDirekt")?o.An("startmenuDirekt"):Schalter("smDirektLink",false);
            var erwartet=new System.Collections.Generic.List<(string art,string pfad)>();
            if (ordner) erwartet.Add(("Startmenü-Ordner",System.IO.Path.Combine(StartmenuOrdner(),name+".lnk")));
            if (!ordner || direkt) erwartet.Add(("Startmenü-Eintrag",System.IO.Path.Combine(StartmenuWurzel(),name+".lnk")));
            if (desktop) erwartet.Add(("Desktop-Verknüpfung",System.IO.Path.Combine(ProbeOrte.Desktop(_zielFuerOrte),Saeubern(DesktopName)+".lnk")));
            var fehlen=new System.Collections.Generic.List<string>();
            foreach (var (art,pfad) in erwartet) {
                bool da=System.IO.File.Exists(pfad);
                _protokoll.Add("        "+(da?"vorhanden:    ":"FEHLT:        ")+pfad);
                if (!da) fehlen.Add(art);
            }
            if (fehlen.Count>0) {
                string meldung="Angekreuzt, aber nicht angelegt: "+string.Join(", ",fehlen);
                _protokoll.Add("FEHLER  Nachprüfung: "+meldung);
                Fehlschlaege.Add(meldung);
            } else _protokoll.Add("OK      Nachprüfung: alles Angekreuzte ist da.");
        } catch(Exception e){ _protokoll.Add("FEHLER  Nachprüfung: "+e.Message); }
    }

    // ------------------------------------------------------------------
    // Angaben fuer die Reparatur: lanvedor-wartung.json
    // ------------------------------------------------------------------
    private void WartungsdateiSchreiben(string ziel, Optionen o) {
        try {
            var sb=new System.Text.StringBuilder();
            sb.Append("{\"ziel\":").Append(JText(ziel));
            sb.Append(",\"sprache\":").Append(JText(o==null?"de":o.Sprache));
            sb.Append(",\"desktop\":").Append(o!=null && o.DesktopVerknuepfung ? "true":"false");
            sb.Append(",\"checkboxen\":").Append(o==null?"[]":o.AlsJsonListe());
            sb.Append("}");
            File.WriteAllText(System.IO.Path.Combine(ziel,"lanvedor-wartung.json"),sb.ToString());
        } catch {}
    }
    // JSON-Zeichenfolge
    private static string JText(string s) {
        if (s==null) return "\"\"";
        StringBuilder b=new StringBuilder("\"");
        foreach (char c in s) {
            if (c=='"' || c=='\\') b.Append('\\').Append(c);
            else if (c=='\n') b.Append("\\n");
            else if (c=='\r') b.Append("\\r");
            else if (c=='\t') b.Append("\\t");
            else if (c<0x20) b.Append("\\u").Append(((int)c).ToString("x4"));
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }
}
}
