/*
 * Supports an installer host with three independent helpers that share only the temp folder and
 * environment variables. The first passes web addresses between processes through two temp files.
 * A waiting process records its PID and blocks on another process, and any addresses appended in
 * the meantime are opened in the default browser once that process has exited. The second resolves
 * the desktop and Start-menu folders, redirecting them below a probe root taken from an
 * environment variable or from a target path inside the user's temp folder. The third maps
 * language tags to ten supported codes and builds messages from a table whose arrays follow the
 * order of that code list.
 */
using System;

using System.Collections.Generic;

using System.Diagnostics;


using System.Globalization;

using System.IO;

using System.IO.Compression;




using System.Windows.Forms;

using Microsoft.Win32;

using Microsoft.Web.WebView2.Core;

using Microsoft.Web.WebView2.WinForms;



// Adressen, die erst nach dem Ende des erhöhten Prozesses geöffnet werden. Warten schreibt

// die eigene PID als Besitzer in eine Temp-Datei und wartet auf den erhöhten Prozess.

// Hinterlegen legt eine Adresse nur ab, solange dieser Besitzer noch läuft. Danach öffnet

// Warten jede hinterlegte http(s)-Adresse und räumt beide Dateien wieder weg.

internal static class NachEndeOeffnen

{

    /// <summary>
    /// Address list with one entry per line. Hinterlegen appends to it, and Warten reads it and
    /// then deletes it.
    /// </summary>
    internal static string Datei

    {

        get { return Path.Combine(Path.GetTempPath(), "lanvedor-nach-ende-oeffnen.txt"); }

    }

    /// <summary>
    /// Owner marker holding the decimal process id written by Warten. Hinterlegen checks both that
    /// this file exists and that the process it names is still alive.
    /// </summary>
    internal static string Wartet

    {

        get { return Path.Combine(Path.GetTempPath(), "lanvedor-nach-ende-wartet.txt"); }

    }

    /// <summary>
    /// Returns true only when the address was actually appended. Every failure returns false: a
    /// missing marker, unparsable content, no process with that id, an exited owner, or an I/O
    /// error. Callers can therefore tell whether the address will be opened later. The address
    /// itself is not checked here; Warten filters it.
    /// </summary>
    internal static bool Hinterlegen(string adresse)

    {

        try

        {

            if (!File.Exists(Wartet)) return false;

            // int.Parse throws on empty or non-numeric content, and GetProcessById throws when no
            // process has that id. Both end in the catch and return false. The using releases the
            // Process handle right after the check.
            using (Process besitzer = Process.GetProcessById(int.Parse(File.ReadAllText(Wartet).Trim())))

            {

                if (besitzer.HasExited) return false;

            }

            // Appending rather than overwriting lets several calls add addresses while the owner
            // waits. Environment.NewLine keeps the entries separable for ReadAllLines.
            File.AppendAllText(Datei, adresse + Environment.NewLine);

            return true;

        }

        catch { return false; }

    }

    /// <summary>
    /// Blocks the calling thread until the given process exits, then opens the collected addresses.
    /// The marker must exist before Hinterlegen is called, otherwise those calls return false. Both
    /// files are removed at the end in every case, so a later Hinterlegen finds no owner.
    /// </summary>
    internal static void Warten(Process erhoeht)

    {

        try

        {

            // Returning here still runs the finally block, which deletes any marker and list left
            // over from an earlier run.
            if (erhoeht == null) return;

            // Clears a leftover list before the marker is written, so only addresses added during
            // this wait get opened.
            try { if (File.Exists(Datei)) File.Delete(Datei); } catch { }

            // From this point Hinterlegen accepts addresses for as long as this process is alive.
            File.WriteAllText(Wartet, Process.GetCurrentProcess().Id.ToString());

            // WaitForExit has no timeout, so the thread stays here for as long as the given
            // process runs.
            erhoeht.WaitForExit();

            if (!File.Exists(Datei)) return;

            // The list is read only after the exit. If Process.Start throws on one address, the
            // loop is left through the outer catch and the remaining addresses are not opened.
            foreach (string roh in File.ReadAllLines(Datei))

            {

                // Trimming removes surrounding blanks. Empty lines fail both prefix checks below
                // and are skipped.
                string adresse = roh.Trim();

                if (adresse.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||

                    adresse.StartsWith("https://", StringComparison.OrdinalIgnoreCase))

                    Process.Start(new ProcessStartInfo(adresse) { UseShellExecute = true });

            }

        }

        catch { }

        finally

        {

            // Deleting the marker makes every later Hinterlegen return false. Each delete has its
            // own try, so a failure on one file does not keep the other.
            try { if (File.Exists(Wartet)) File.Delete(Wartet); } catch { }

            try { if (File.Exists(Datei)) File.Delete(Datei); } catch { }

        }

    }

}



// Verknüpfungen und die Hausordner in einen Prüfort legen (LANVEDOR_PROBE_VERKNUEPFUNGEN), damit

// eine Probe echte Verknüpfungen und Hausordner anfassen kann, ohne den Nutzerrechner zu

// berühren. Ohne Setzung rechnet sich der Ort aus dem Zielpfad, wenn dieser im Temp liegt.

internal static class ProbeOrte

{

    /// <summary>
    /// Returns the probe root, or "" when the real folders should be used. A non-empty
    /// LANVEDOR_PROBE_VERKNUEPFUNGEN takes precedence over any target path.
    /// </summary>
    internal static string Wurzel(string ziel)

    {

        string prueforte = (Environment.GetEnvironmentVariable("LANVEDOR_PROBE_VERKNUEPFUNGEN") ?? "").Trim();

        if (!string.IsNullOrEmpty(prueforte)) return prueforte;

        // A null target is treated as "", which cannot match below and so yields "". Forward
        // slashes become the platform separator, so both spellings match the search.
        string pfad = (ziel ?? "").Replace('/', Path.DirectorySeparatorChar);

        // The pattern needs a separator on both sides. Only a path containing a whole
        // "AppData\Local\Temp" segment, in any letter case, qualifies.
        int index = pfad.IndexOf(Path.DirectorySeparatorChar + "AppData" + Path.DirectorySeparatorChar + "Local" +

                                 Path.DirectorySeparatorChar + "Temp" + Path.DirectorySeparatorChar,

                                 StringComparison.OrdinalIgnoreCase);

        if (index < 0) return "";

        return Path.Combine(Path.GetDirectoryName(pfad.TrimEnd(Path.DirectorySeparatorChar)) ?? pfad,

                            "_verknuepfungen");

    }

    /// <summary>
    /// Returns the per-user desktop when there is no probe root. Otherwise it returns a "Desktop"
    /// folder under the root, creating it if absent; CreateDirectory does nothing if the folder
    /// already exists.
    /// </summary>
    internal static string Desktop(string ziel)

    {

        string wurzel = Wurzel(ziel);

        if (string.IsNullOrEmpty(wurzel))

            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        string ordner = Path.Combine(wurzel, "Desktop");

        Directory.CreateDirectory(ordner);

        return ordner;

    }

    /// <summary>
    /// Follows the same rule as Desktop. The real location is the per-user Programs folder of the
    /// Start menu under roaming AppData; the probe location is a "Startmenue" folder under the
    /// root.
    /// </summary>
    internal static string Startmenue(string ziel)

    {

        string wurzel = Wurzel(ziel);

        if (string.IsNullOrEmpty(wurzel))

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),

                                "Microsoft", "Windows", "Start Menu", "Programs");

        string ordner = Path.Combine(wurzel, "Startmenue");

        Directory.CreateDirectory(ordner);

        return ordner;

    }

}
// was der Host selbst wissen muss, solange keine Oberflaeche da ist.

internal static class Rueckfall

{

    // Die Oberflächensprachen. Ist eine Sprache unbekannt, gilt Englisch.

    internal static readonly string[] Codes = new[] { "de", "en", "fr", "es", "it", "nl", "da", "sv", "pl", "ru" };

    /// <summary>
    /// Normalises any language input to a member of Codes, so the result can be used as an index.
    /// Example: " fr-CA " becomes "fr-ca" and then "fr"; "pt-BR" becomes "pt" and then "en"; null
    /// or "" gives "en".
    /// </summary>
    internal static string Code(string sprache)

    {

        string roh = (sprache ?? "").Trim().ToLowerInvariant();

        // "at", "ch" and anything starting with "de", such as "de-AT" or "deu", all map to German
        // before truncation.
        if (roh == "at" || roh == "ch" || roh.StartsWith("de")) return "de";

        // Only the first two letters are compared, so region suffixes are dropped.
        if (roh.Length > 2) roh = roh.Substring(0, 2);

        return Array.IndexOf(Codes, roh) >= 0 ? roh : "en";

    }

    // welche Sprache die Windows-Oberfläche hat.

    internal static string Windows()

    {

        // TwoLetterISOLanguageName already has two letters, so Code only lowercases and checks it.
        // If reading the culture throws, German is used, unlike Code's English default.
        try { return Code(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName); }

        catch { return "de"; }

    }

    /// <summary>
    /// Picks the template for schluessel in the language chosen by Code and fills in werte with
    /// string.Format. An unknown key throws KeyNotFoundException. Without werte the template is
    /// returned unformatted, so placeholders such as "{0}" stay in the text. Example:
    /// Text("reparieren", "fr-FR", "X") selects index 2 and returns "Réparer X".
    /// </summary>
    internal static string Text(string schluessel, string sprache, params object[] werte)

    {

        int index = Array.IndexOf(Codes, Code(sprache));

        // Code always returns a member of Codes, so index is never negative here. Slot 1 is
        // English.
        string vorlage = T[schluessel][index < 0 ? 1 : index];

        return werte.Length == 0 ? vorlage : string.Format(vorlage, werte);

    }

    /// <summary>
    /// Works like Text, using the language of the Windows user interface.
    /// </summary>
    internal static string Meldung(string schluessel, params object[] werte)

    {

        return Text(schluessel, Windows(), werte);

    }

    // Die anderssprachigen Fassungen einer Zusatzdatei wieder löschen — jede trägt den Namen

    // in ihrer Sprache.

    internal static void AndereFassungenWeg(string ordner, string schluessel, string endung, string jetzt,

        Func<string, string> saeubern, params object[] werte)

    {

        // Builds each language's file name with the same saeubern and endung as the current file.
        // jetzt is compared as a bare file name, not a path. Languages that share a template
        // produce the same name: "weblink" has five identical "{0} online" entries, and all of
        // them are skipped when that name equals jetzt.
        foreach (string kuerzel in Codes)

        {

            // Each language is handled on its own. A throwing saeubern, an unknown key or a locked
            // file only skips that language.
            try

            {

                string name = saeubern(Text(schluessel, kuerzel, werte)) + endung;

                if (string.Equals(name, jetzt, StringComparison.OrdinalIgnoreCase)) continue; // nicht unsere eigene Datei

                string pfad = Path.Combine(ordner, name);

                // Deletes only inside ordner, and only names that exist there.
                if (File.Exists(pfad)) File.Delete(pfad);

            }

            catch { }

        }

    }

    /// <summary>
    /// One array per key, each holding exactly ten entries in the order of Codes. Text indexes by
    /// that position, so a language added to Codes needs an entry in every array here, or Text
    /// throws IndexOutOfRangeException for it. Templates containing {0} or {1} expect that many
    /// values.
    /// </summary>
    private static readonly Dictionary<string, string[]> T = new Dictionary<string, string[]>

    {

        ["weblink"]           = new[] { "{0} im Netz", "{0} online", "{0} en ligne", "{0} en línea", "{0} online", "{0} online", "{0} online", "{0} online", "{0} w sieci", "{0} в сети" },

        ["reparieren"]        = new[] { "{0} reparieren", "Repair {0}", "Réparer {0}", "Reparar {0}", "Ripara {0}", "{0} repareren", "Reparer {0}", "Reparera {0}", "Napraw {0}", "Восстановить {0}" },

        ["deinstallieren"]    = new[] { "{0} deinstallieren", "Uninstall {0}", "Désinstaller {0}", "Desinstalar {0}", "Disinstalla {0}", "{0} verwijderen", "Afinstaller {0}", "Avinstallera {0}", "Odinstaluj {0}", "Удалить {0}" },

        ["entfernen"]         = new[] { "{0} entfernen", "Remove {0}", "Supprimer {0}", "Quitar {0}", "Rimuovi {0}", "{0} verwijderen", "Fjern {0}", "Ta bort {0}", "Usuń {0}", "Удалить {0}" },

        ["installationsordner"] = new[] { "Installationsordner", "Installation folder", "Dossier d'installation", "Carpeta de instalación", "Cartella di installazione", "Installatiemap", "Installationsmappe", "Installationsmapp", "Folder instalacji", "Папка установки" },

        ["ordnerOeffnen"]     = new[] { "Installationsordner öffnen", "Open installation folder", "Ouvrir le dossier d'installation", "Abrir la carpeta de instalación", "Apri la cartella di installazione", "Installatiemap openen", "Åbn installationsmappen", "Öppna installationsmappen", "Otwórz folder instalacji", "Открыть папку установки" },

        ["readme"]            = new[] { "Readme / Anleitung", "Readme / Guide", "Lisez-moi / Guide", "Léame / Guía", "Leggimi / Guida", "Leesmij / Handleiding", "Readme / Vejledning", "Readme / Guide", "Readme / Instrukcja", "Readme / Руководство" },

        ["mbStandardApps"]    = new[] { "Dateitypen wie {0} sind auf diesem PC einem anderen Programm zugeordnet. Das kannst nur du in Windows ändern.\n\nJetzt die Windows-Einstellung „Standard-Apps“ für {1} öffnen?",

                                        "File types such as {0} are assigned to another program on this PC. Only you can change that in Windows.\n\nOpen the Windows setting “Default apps” for {1} now?",

                                        "Les types de fichiers comme {0} sont associés à un autre programme sur ce PC. Toi seul peux le changer dans Windows.\n\nOuvrir maintenant le réglage Windows « Applications par défaut » pour {1} ?",

                                        "Los tipos de archivo como {0} están asignados a otro programa en este PC. Solo tú puedes cambiarlo en Windows.\n\n¿Abrir ahora la configuración de Windows «Aplicaciones predeterminadas» para {1}?",

                                        "I tipi di file come {0} sono associati a un altro programma su questo PC. Solo tu puoi cambiarlo in Windows.\n\nAprire ora l’impostazione di Windows «App predefinite» per {1}?",

                                        "Bestandstypen zoals {0} zijn op deze pc aan een ander programma gekoppeld. Alleen jij kunt dat in Windows wijzigen.\n\nNu de Windows-instelling ‘Standaard-apps’ voor {1} openen?",

                                        "Filtyper som {0} er tilknyttet et andet program på denne pc. Kun du kan ændre det i Windows.\n\nÅbn Windows-indstillingen „Standardapps“ for {1} nu?",

                                        "Filtyper som {0} är kopplade till ett annat program på den här datorn. Bara du kan ändra det i Windows.\n\nÖppna Windows-inställningen ”Standardappar” för {1} nu?",

                                        "Typy plików, takie jak {0}, są na tym komputerze przypisane do innego programu. Tylko ty możesz to zmienić w systemie Windows.\n\nOtworzyć teraz ustawienie Windows „Aplikacje domyślne” dla {1}?",

                                        "Типы файлов, такие как {0}, на этом компьютере назначены другой программе. Изменить это в Windows можешь только ты.\n\nОткрыть сейчас параметр Windows «Приложения по умолчанию» для {1}?" },

        ["datei"]             = new[] { "{0}-Datei", "{0} file", "Fichier {0}", "Archivo {0}", "File {0}", "{0}-bestand", "{0}-fil", "{0}-fil", "Plik {0}", "Файл {0}" },

        // Die Host-Meldungen.

        ["mbTeilFehlt"]       = new[] { "Ein Teil des Installationsprogramms fehlt oder ist beschädigt.", "Part of the setup program is missing or damaged.", "Une partie du programme d'installation est manquante ou endommagée.", "Falta una parte del programa de instalación o está dañada.", "Una parte del programma di installazione manca o è danneggiata.", "Een deel van het installatieprogramma ontbreekt of is beschadigd.", "En del af installationsprogrammet mangler eller er beskadiget.", "En del av installationsprogrammet saknas eller är skadad.", "Brakuje części programu instalacyjnego lub jest ona uszkodzona.", "Часть программы установки отсутствует или повреждена." },

        ["mbNeuLaden"]        = new[] { "Lade die Datei bitte noch einmal herunter.", "Please download the file again.", "Télécharge à nouveau le fichier.", "Vuelve a descargar el archivo.", "Scarica di nuovo il file.", "Download het bestand opnieuw.", "Download filen igen.", "Ladda ned filen igen.", "Pobierz plik ponownie.", "Скачай файл ещё раз." },

        ["mbNichtGestartet"]  = new[] { "Die Installation konnte nicht gestartet werden.", "The installation could not be started.", "L'installation n'a pas pu démarrer.", "No se pudo iniciar la instalación.", "Impossibile avviare l'installazione.", "De installatie kon niet worden gestart.", "Installationen kunne ikke startes.", "Installationen kunde inte startas.", "Nie można uruchomić instalacji.", "Не удалось запустить установку." },

        ["mbAdminReparatur"]  = new[] { "Zum Reparieren werden Administratorrechte gebraucht.", "Administrator rights are required for the repair.", "Des droits d'administrateur sont nécessaires pour la réparation.", "Se necesitan derechos de administrador para la reparación.", "Per la riparazione sono necessari i diritti di amministratore.", "Voor het repareren zijn beheerdersrechten nodig.", "Reparationen kræver administratorrettigheder.", "Reparationen kräver administratörsbehörighet.", "Do naprawy wymagane są uprawnienia administratora.", "Для восстановления нужны права администратора." },

        ["mbRepariert"]       = new[] { "Das Programm wurde repariert. Die Dateien sind wieder vollständig.", "The program has been repaired. The files are complete again.", "Le programme a été réparé. Les fichiers sont de nouveau complets.", "El programa se ha reparado. Los archivos vuelven a estar completos.", "Il programma è stato riparato. I file sono di nuovo completi.", "Het programma is gerepareerd. De bestanden zijn weer volledig.", "Programmet er repareret. Filerne er komplette igen.", "Programmet har reparerats. Filerna är kompletta igen.", "Program został naprawiony. Pliki są znowu kompletne.", "Программа восстановлена. Файлы снова в полном порядке." },

        ["mbRepSchief"]       = new[] { "Beim Reparieren ist etwas schiefgegangen. Bitte das Setup noch einmal ausführen.", "Something went wrong during the repair. Please run the setup again.", "Un problème est survenu lors de la réparation. Relance l'installation.", "Algo salió mal durante la reparación. Vuelve a ejecutar la instalación.", "Si è verificato un problema durante la riparazione. Esegui di nuovo l'installazione.", "Er ging iets mis bij het repareren. Voer de installatie opnieuw uit.", "Noget gik galt under reparationen. Kør installationen igen.", "Något gick fel vid reparationen. Kör installationen igen.", "Podczas naprawy wystąpił błąd. Uruchom instalację ponownie.", "При восстановлении что-то пошло не так. Запусти установку ещё раз." },

        ["mbKeinPaket"]       = new[] {

            "An dieser Datei hängt kein Programmpaket.\n\nDas passiert, wenn die Datei unvollständig heruntergeladen oder von einem Virenscanner verändert wurde. Lade sie bitte noch einmal herunter.",

            "This file does not contain a program package.\n\nThis happens when the file was not downloaded completely or was changed by a virus scanner. Please download it again.",

            "Ce fichier ne contient pas de paquet de programme.\n\nCela arrive lorsque le fichier n'a pas été entièrement téléchargé ou a été modifié par un antivirus. Télécharge-le à nouveau.",

            "Este archivo no contiene ningún paquete de programa.\n\nEsto ocurre cuando el archivo no se ha descargado por completo o un antivirus lo ha modificado. Vuelve a descargarlo.",

            "Questo file non contiene alcun pacchetto del programma.\n\nSuccede quando il file non è stato scaricato completamente o è stato modificato da un antivirus. Scaricalo di nuovo.",

            "Aan dit bestand hangt geen programmapakket.\n\nDat gebeurt als het bestand niet volledig is gedownload of door een virusscanner is gewijzigd. Download het opnieuw.",

            "Denne fil indeholder ingen programpakke.\n\nDet sker, når filen ikke er downloadet helt eller er ændret af en virusscanner. Download den igen.",

            "Den här filen innehåller inget programpaket.\n\nDet händer när filen inte har laddats ned helt eller har ändrats av ett antivirusprogram. Ladda ned den igen.",

            "Ten plik nie zawiera pakietu programu.\n\nDzieje się tak, gdy plik nie został pobrany w całości lub został zmieniony przez program antywirusowy. Pobierz go ponownie.",

            "В этом файле нет пакета программы.\n\nТак бывает, если файл скачан не полностью или изменён антивирусом. Скачай его ещё раз." },

        ["mbAuspacken"]       = new[] { "Das Programmpaket ließ sich nicht auspacken.", "The program package could not be unpacked.", "Le paquet du programme n'a pas pu être décompressé.", "No se pudo descomprimir el paquete del programa.", "Impossibile decomprimere il pacchetto del programma.", "Het programmapakket kon niet worden uitgepakt.", "Programpakken kunne ikke pakkes ud.", "Programpaketet kunde inte packas upp.", "Nie można rozpakować pakietu programu.", "Не удалось распаковать пакет программы." },

        ["mbSeiteFehlt"]      = new[] { "Im Paket fehlt die Seite {0}.", "The page {0} is missing from the package.", "La page {0} est absente du paquet.", "Falta la página {0} en el paquete.", "Nel pacchetto manca la pagina {0}.", "De pagina {0} ontbreekt in het pakket.", "Siden {0} mangler i pakken.", "Sidan {0} saknas i paketet.", "W pakiecie brakuje strony {0}.", "В пакете отсутствует страница {0}." },

        ["mbWebView2Belegt"] = new[] {

            "Das Setup konnte seine Anzeige nicht starten – ein anderes Setup oder Programm benutzt gerade dieselben Daten.\n\nSchließe andere offene Setups und klicke auf „Wiederholen“.",

            "The setup could not start its display – another setup or program is using the same data right now.\n\nClose other open setups and click “Retry”.",

            "Le programme d’installation n’a pas pu démarrer son affichage – un autre programme d’installation utilise les mêmes données.\n\nFerme les autres programmes d’installation ouverts et clique sur « Réessayer ».",

            "El instalador no pudo iniciar su pantalla: otro instalador o programa está usando los mismos datos.\n\nCierra los demás instaladores abiertos y haz clic en «Reintentar».",

            "Il setup non è riuscito ad avviare la sua schermata: un altro setup o programma sta usando gli stessi dati.\n\nChiudi gli altri setup aperti e fai clic su «Riprova».",

            "De setup kon zijn weergave niet starten – een andere setup of een ander programma gebruikt dezelfde gegevens.\n\nSluit andere geopende setups en klik op ‘Opnieuw’.",

            "Installationen kunne ikke starte sin visning – en anden installation eller et andet program bruger de samme data.\n\nLuk andre åbne installationer, og klik på „Prøv igen“.",

            "Installationen kunde inte starta sin visning – en annan installation eller ett annat program använder samma data.\n\nStäng andra öppna installationer och klicka på ”Försök igen”.",

            "Instalator nie mógł uruchomić swojego widoku – inny instalator lub program używa tych samych danych.\n\nZamknij inne otwarte instalatory i kliknij „Ponów”.",

            "Установщику не удалось запустить отображение – другой установщик или программа сейчас использует те же данные.\n\nЗакрой другие открытые установщики и нажми «Повторить»." },

        ["mbWebView2"]        = new[] { "Auf diesem Rechner fehlt die WebView2-Laufzeit von Microsoft.\n\nSie ist kostenlos und wenige Megabyte groß. Soll die Downloadseite geöffnet werden?", "The Microsoft WebView2 runtime is missing on this computer.\n\nIt is free and only a few megabytes in size. Open the download page?", "Le runtime Microsoft WebView2 est absent de cet ordinateur.\n\nIl est gratuit et ne pèse que quelques mégaoctets. Ouvrir la page de téléchargement ?", "En este equipo falta el entorno de ejecución WebView2 de Microsoft.\n\nEs gratuito y ocupa pocos megabytes. ¿Abrir la página de descarga?", "Su questo computer manca il runtime Microsoft WebView2.\n\nÈ gratuito e occupa pochi megabyte. Aprire la pagina di download?", "Op deze computer ontbreekt de WebView2-runtime van Microsoft.\n\nDeze is gratis en slechts enkele megabytes groot. Downloadpagina openen?", "Microsoft WebView2-runtime mangler på denne computer.\n\nDen er gratis og fylder kun få megabyte. Åbn downloadsiden?", "Microsoft WebView2-körningen saknas på den här datorn.\n\nDen är gratis och bara några megabyte stor. Öppna nedladdningssidan?", "Na tym komputerze brakuje środowiska Microsoft WebView2.\n\nJest bezpłatne i zajmuje tylko kilka megabajtów. Otworzyć stronę pobierania?", "На этом компьютере отсутствует среда выполнения Microsoft WebView2.\n\nОна бесплатна и занимает всего несколько мегабайт. Открыть страницу загрузки?" }

    };

}
