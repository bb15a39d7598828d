/*
 * Supplies the program's user-facing strings in eighteen languages, and keeps the chosen language
 * plus a few search settings in a JSON settings file. Lookups go through T, which reads the static
 * per-language tables, falls back to English and then to the key itself, and fills in
 * placeholders. The active language code is static, so every instance shares it: the first
 * instance constructed picks it from the saved setting or from the operating system's UI culture,
 * and later instances keep it. SetLanguage changes the code, can persist it, and raises the static
 * LanguageChanged event so listeners can rebuild their text. Settings are read from disk on every
 * call and merged into the existing JSON object before each write, so keys this class does not
 * touch survive as long as the file parses.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace WelteTix
{
    /// <summary>
    /// Instances hold only the path of the settings file. The language code, the tables and the
    /// change event are static, so a language chosen through one instance is seen by all of them.
    /// </summary>
    internal sealed class UiLocalizer
    {
        /// <summary>
        /// Sets the display order of the language picker; each entry pairs a table code with the
        /// language's own name for itself. The eighteen codes here are exactly the eighteen keys of
        /// data, so passing any entry's Code to SetLanguage selects a real table and never falls
        /// back to English.
        /// </summary>
        private static readonly List<UiLanguage> languages = new()
        {
            new UiLanguage("en","English"), new UiLanguage("id","Bahasa Indonesia"), new UiLanguage("de","Deutsch"),
            new UiLanguage("es","Español"), new UiLanguage("fr","Français"), new UiLanguage("it","Italiano"),
            new UiLanguage("nl","Nederlands"), new UiLanguage("no","Norsk"), new UiLanguage("pl","Polski"),
            new UiLanguage("pt-BR","Português (Brasil)"), new UiLanguage("sv","Svenska"), new UiLanguage("tr","Türkçe"),
            new UiLanguage("ru","Русский"), new UiLanguage("ar","العربية"), new UiLanguage("ja","日本語"),
            new UiLanguage("zh-CN","简体中文"), new UiLanguage("zh-TW","繁體中文"), new UiLanguage("ko","한국어")
        };

        /// <summary>
        /// Translation tables keyed first by language code and then by string key, both compared
        /// with OrdinalIgnoreCase, so "PT-br" finds the pt-BR table and "Title" finds title. Values
        /// are composite format strings whose {0}, {1} and {2} are filled by T: lastKingdom takes
        /// two values, while progress and testAdded take three. T looks up a key missing from a
        /// table in "en", so a new key must at least exist in "en" or the raw key will appear in
        /// the UI.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> data = new(StringComparer.OrdinalIgnoreCase)
        {
            ["en"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["title"]="Market Finder — Markets", ["marketsMenu"]="Markets", ["refresh"]="Refresh", ["tokensRemaining"]="Tokens left: {0}",
                ["updateAvailableTitle"]="Program update", ["updateAvailable"]="Version {0} is available. Download and install it now?",
                ["updateDownloading"]="Downloading update {0}...", ["updateError"]="Could not install the update: {0}",
                ["copy"]="Copy coordinate", ["copyAll"]="Copy all", ["clearMarkets"]="Clear markets", ["clearRealms"]="Clear kingdoms", ["admin"]="Admin access", ["adminOk"]="Admin ✓", ["language"]="Language:",
                ["lastKingdom"]="Last K: {0}  •  available: {1}", ["noKingdoms"]="Kingdoms: —  •  open a kingdom in the game", ["kingdom"]="Kingdoms:", ["searchSpeed"]="Search speed:",
                ["delay"]="Delay:", ["scan"]="Scan", ["stop"]="STOP", ["backupMode"]="Backup slow mode:", ["columns"]="Columns", ["rows"]="Rows", ["step"]="Step px", ["slowScan"]="Slow scan",
                ["testMarket"]="Test market:", ["addTest"]="Add test market", ["testOnly"]="→ transition test only", ["colKingdom"]="Kingdom", ["colCoordinates"]="Coordinates", ["colStatus"]="Status",
                ["colAction"]="Action", ["go"]="Go", ["link"]="Link", ["statusTest"]="Test", ["statusReference"]="Reference ✓", ["statusMarket"]="Market ✓", ["found"]="Found: {0}",
                ["searching"]="Searching K{0}…", ["progress"]="Searching: {0}/{1}, found: {2}", ["done"]="Done. Markets found in K{0}: {1}", ["stopped"]="Search stopped. Found: {0}",
                ["searchErrorTitle"]="Market search", ["searchError"]="Search could not be completed.", ["selectKingdom"]="Select a kingdom.",
                ["prepareKingdom"]="K{0} is not ready for search. Open this kingdom in the game once.", ["testAdded"]="Test market added: K:{0} X:{1} Y:{2}",
                ["clearMarketsAsk"]="Clear all found and test markets?", ["clearMarketsDone"]="Market list cleared.",
                ["clearRealmsAsk"]="Clear saved kingdoms? You will need to open them again before a new search.", ["clearRealmsDone"]="Kingdom list cleared.", ["jumping"]="Going to {0}…",
                ["jumpDone"]="Map moved to {0}", ["jumpErrorTitle"]="Go to market", ["jumpError"]="Could not go to {0}.",
                ["linkCopied"]="Link copied: {0}", ["copied"]="Copied: {0}", ["copiedAll"]="Copied all: {0}", ["bindTitle"]="Administrator binding",
                ["bind"]="Bind", ["bindFailed"]="Administrator access could not be verified.",
                ["adminDebug"]="DEBUG build: administrator tools are enabled automatically.",
                ["bindLabel"]="Binding code/token from the torvelia.today administrator account:", ["initError"]="Browser initialization error: {0}",
                ["loadError"]="Market Finder — loading error: {0}", ["gameLoaded"]="Market Finder — game loaded", ["browserFailure"]="Market Finder — browser failure: {0}", ["browserNotReady"]="Browser is not ready yet.", ["noAuthData"]="Authorization data was not found.", ["authSaved"]="Authorization data saved.", ["authMissing"]="Saved authorization data was not found.", ["authRestored"]="Authorization data restored.",
                ["authError"]="Authorization data error: {0}"
            },
            ["id"] = new(StringComparer.OrdinalIgnoreCase) { ["title"]="Market Finder — Markets", ["marketsMenu"]="Pasar", ["refresh"]="Segarkan", ["tokensRemaining"]="Token tersisa: {0}", ["copy"]="Salin koordinat", ["copyAll"]="Salin semua", ["clearMarkets"]="Hapus pasar", ["clearRealms"]="Hapus kerajaan", ["admin"]="Akses admin", ["adminOk"]="Admin ✓", ["language"]="Bahasa:", ["lastKingdom"]="K terakhir: {0}  •  tersedia: {1}", ["noKingdoms"]="Kerajaan: —  •  buka satu kerajaan di game", ["kingdom"]="Kerajaan:", ["searchSpeed"]="Kecepatan:", ["delay"]="Jeda:", ["scan"]="Pindai", ["stop"]="STOP", ["backupMode"]="Mode lambat cadangan:", ["columns"]="Kolom", ["rows"]="Baris", ["step"]="Langkah px", ["slowScan"]="Cari lambat", ["testMarket"]="Pasar uji:", ["addTest"]="Tambah pasar uji", ["testOnly"]="→ hanya uji", ["colKingdom"]="Kerajaan", ["colCoordinates"]="Koordinat", ["colStatus"]="Status", ["colAction"]="Aksi", ["go"]="Pergi", ["link"]="Tautan", ["statusTest"]="Uji", ["statusReference"]="Referensi ✓", ["statusMarket"]="Pasar ✓", ["found"]="Ditemukan: {0}", ["searching"]="Mencari K{0}…", ["progress"]="Pencarian: {0}/{1}, ditemukan: {2}", ["done"]="Selesai. Pasar di K{0}: {1}", ["stopped"]="Pencarian dihentikan. Ditemukan: {0}", ["searchErrorTitle"]="Pencarian pasar", ["searchError"]="Pencarian tidak dapat diselesaikan.", ["selectKingdom"]="Pilih kerajaan.", ["prepareKingdom"]="K{0} belum siap. Buka kerajaan ini sekali di game.", ["testAdded"]="Pasar uji ditambahkan: K:{0} X:{1} Y:{2}", ["clearMarketsAsk"]="Hapus semua pasar yang ditemukan dan pasar uji?", ["clearMarketsDone"]="Daftar pasar dihapus.", ["clearRealmsAsk"]="Hapus kerajaan tersimpan?", ["clearRealmsDone"]="Daftar kerajaan dihapus.", ["jumping"]="Pergi ke {0}…", ["jumpDone"]="Peta dipindah ke {0}", ["jumpErrorTitle"]="Pergi ke pasar", ["jumpError"]="Tidak dapat pergi ke {0}.", ["linkCopied"]="Tautan disalin: {0}", ["copied"]="Disalin: {0}", ["copiedAll"]="Semua disalin: {0}", ["bindTitle"]="Tautkan administrator", ["bindLabel"]="Kode/token akun administrator torvelia.today:", ["bind"]="Tautkan", ["bindFailed"]="Akses administrator tidak dapat diverifikasi.", ["adminDebug"]="DEBUG build: administrator tools are enabled automatically.", ["initError"]="Kesalahan inisialisasi browser: {0}", ["loadError"]="Market Finder — kesalahan memuat: {0}", ["gameLoaded"]="Market Finder — game dimuat", ["browserFailure"]="Market Finder — kesalahan browser: {0}", ["browserNotReady"]="Browser belum siap.", ["noAuthData"]="Data otorisasi tidak ditemukan.", ["authSaved"]="Data otorisasi disimpan.", ["authMissing"]="Data otorisasi tersimpan tidak ditemukan.", ["authRestored"]="Data otorisasi dipulihkan.", ["authError"]="Kesalahan otorisasi: {0}", ["updateAvailableTitle"]="Pembaruan program", ["updateAvailable"]="Versi {0} tersedia. Unduh dan pasang sekarang?", ["updateDownloading"]="Mengunduh pembaruan {0}...", ["updateError"]="Pembaruan tidak dapat dipasang: {0}"
            },
            ["de"] = new(StringComparer.OrdinalIgnoreCase) { ["title"]="Market Finder — Markets", ["marketsMenu"]="Märkte", ["refresh"]="Aktualisieren", ["tokensRemaining"]="Verbleibende Token: {0}", ["copy"]="Koordinate kopieren", ["copyAll"]="Alle kopieren", ["clearMarkets"]="Märkte löschen", ["clearRealms"]="Königreiche löschen", ["admin"]="Admin-Zugang", ["adminOk"]="Admin ✓", ["language"]="Sprache:", ["lastKingdom"]="Letztes K: {0}  •  verfügbar: {1}", ["noKingdoms"]="Königreiche: —  •  öffne ein Königreich im Spiel", ["kingdom"]="Königreiche:", ["searchSpeed"]="Suchtempo:", ["delay"]="Verzögerung:", ["scan"]="Scannen", ["stop"]="STOPP", ["backupMode"]="Langsamer Ersatzmodus:", ["columns"]="Spalten", ["rows"]="Zeilen", ["step"]="Schritt px", ["slowScan"]="Langsam suchen", ["testMarket"]="Testmarkt:", ["addTest"]="Testmarkt hinzufügen", ["testOnly"]="→ nur zum Testen", ["colKingdom"]="Königreich", ["colCoordinates"]="Koordinaten", ["colStatus"]="Status", ["colAction"]="Aktion", ["go"]="Gehe zu", ["link"]="Link", ["statusTest"]="Test", ["statusReference"]="Referenz ✓", ["statusMarket"]="Markt ✓", ["found"]="Gefunden: {0}", ["searching"]="Suche K{0}…", ["progress"]="Suche: {0}/{1}, gefunden: {2}", ["done"]="Fertig. Märkte in K{0}: {1}", ["stopped"]="Suche gestoppt. Gefunden: {0}", ["searchErrorTitle"]="Marktsuche", ["searchError"]="Suche konnte nicht abgeschlossen werden.", ["selectKingdom"]="Königreich auswählen.", ["prepareKingdom"]="K{0} ist noch nicht bereit. Öffne dieses Königreich einmal im Spiel.", ["testAdded"]="Testmarkt hinzugefügt: K:{0} X:{1} Y:{2}", ["clearMarketsAsk"]="Alle gefundenen und Testmärkte löschen?", ["clearMarketsDone"]="Marktliste gelöscht.", ["clearRealmsAsk"]="Gespeicherte Königreiche löschen?", ["clearRealmsDone"]="Königreichsliste gelöscht.", ["jumping"]="Gehe zu {0}…", ["jumpDone"]="Karte verschoben zu {0}", ["jumpErrorTitle"]="Zum Markt", ["jumpError"]="Wechsel zu {0} fehlgeschlagen.", ["linkCopied"]="Link kopiert: {0}", ["copied"]="Kopiert: {0}", ["copiedAll"]="Alle kopiert: {0}", ["bindTitle"]="Administrator verknüpfen", ["bindLabel"]="Bindungscode/Token des torvelia.today-Administrators:", ["bind"]="Verknüpfen", ["bindFailed"]="Administratorzugriff konnte nicht bestätigt werden.", ["adminDebug"]="DEBUG: Administratorwerkzeuge sind automatisch aktiviert.", ["initError"]="Browser-Initialisierungsfehler: {0}", ["loadError"]="Market Finder — Ladefehler: {0}", ["gameLoaded"]="Market Finder — Spiel geladen", ["browserFailure"]="Market Finder — Browserfehler: {0}", ["browserNotReady"]="Der Browser ist noch nicht bereit.", ["noAuthData"]="Anmeldedaten wurden nicht gefunden.", ["authSaved"]="Anmeldedaten gespeichert.", ["authMissing"]="Gespeicherte Anmeldedaten wurden nicht gefunden.", ["authRestored"]="Anmeldedaten wiederhergestellt.", ["authError"]="Fehler bei Anmeldedaten: {0}", ["updateAvailableTitle"]="Programmaktualisierung", ["updateAvailable"]="Version {0} ist verfügbar. Jetzt herunterladen und installieren?", ["updateDownloading"]="Update {0} wird heruntergeladen...", ["updateError"]="Das Update konnte nicht installiert werden: {0}"
            },
            ["es"] = new(StringComparer.OrdinalIgnoreCase) { ["title"]="Market Finder — Markets", ["marketsMenu"]="Mercados", ["refresh"]="Actualizar", ["tokensRemaining"]="Tokens restantes: {0}", ["copy"]="Copiar coordenada", ["copyAll"]="Copiar todo", ["clearMarkets"]="Borrar mercados", ["clearRealms"]="Borrar reinos", ["admin"]="Acceso admin", ["adminOk"]="Admin ✓", ["language"]="Idioma:", ["lastKingdom"]="Último K: {0}  •  disponible: {1}", ["noKingdoms"]="Reinos: —  •  abre un reino en el juego", ["kingdom"]="Reinos:", ["searchSpeed"]="Velocidad:", ["delay"]="Retraso:", ["scan"]="Escanear", ["stop"]="DETENER", ["backupMode"]="Modo lento de reserva:", ["columns"]="Columnas", ["rows"]="Filas", ["step"]="Paso px", ["slowScan"]="Búsqueda lenta", ["testMarket"]="Mercado de prueba:", ["addTest"]="Añadir mercado de prueba", ["testOnly"]="→ solo para probar", ["colKingdom"]="Reino", ["colCoordinates"]="Coordenadas", ["colStatus"]="Estado", ["colAction"]="Acción", ["go"]="Ir", ["link"]="Enlace", ["statusTest"]="Prueba", ["statusReference"]="Referencia ✓", ["statusMarket"]="Mercado ✓", ["found"]="Encontrados: {0}", ["searching"]="Buscando K{0}…", ["progress"]="Búsqueda: {0}/{1}, encontrados: {2}", ["done"]="Listo. Mercados en K{0}: {1}", ["stopped"]="Búsqueda detenida. Encontrados: {0}", ["searchErrorTitle"]="Buscar mercados", ["searchError"]="No se pudo completar la búsqueda.", ["selectKingdom"]="Selecciona un reino.", ["prepareKingdom"]="K{0} aún no está listo. Abre este reino una vez en el juego.", ["testAdded"]="Mercado de prueba añadido: K:{0} X:{1} Y:{2}", ["clearMarketsAsk"]="¿Borrar todos los mercados encontrados y de prueba?", ["clearMarketsDone"]="Lista de mercados borrada.", ["clearRealmsAsk"]="¿Borrar los reinos guardados?", ["clearRealmsDone"]="Lista de reinos borrada.", ["jumping"]="Yendo a {0}…", ["jumpDone"]="Mapa movido a {0}", ["jumpErrorTitle"]="Ir al mercado", ["jumpError"]="No se pudo ir a {0}.", ["linkCopied"]="Enlace copiado: {0}", ["copied"]="Copiado: {0}", ["copiedAll"]="Todo copiado: {0}", ["bindTitle"]="Vincular administrador", ["bindLabel"]="Código/token de la cuenta administradora de torvelia.today:", ["bind"]="Vincular", ["bindFailed"]="No se pudo verificar el acceso de administrador.", ["adminDebug"]="DEBUG build: administrator tools are enabled automatically.", ["initError"]="Error al iniciar el navegador: {0}", ["loadError"]="Market Finder — error de carga: {0}", ["gameLoaded"]="Market Finder — juego cargado", ["browserFailure"]="Market Finder — fallo del navegador: {0}", ["browserNotReady"]="El navegador aún no está listo.", ["noAuthData"]="No se encontraron datos de autorización.", ["authSaved"]="Datos de autorización guardados.", ["authMissing"]="No se encontraron datos guardados de autorización.", ["authRestored"]="Datos de autorización restaurados.", ["authError"]="Error de autorización: {0}", ["updateAvailableTitle"]="Actualización del programa", ["updateAvailable"]="La versión {0} está disponible. ¿Descargarla e instalarla ahora?", ["updateDownloading"]="Descargando la actualización {0}...", ["updateError"]="No se pudo instalar la actualización: {0}"
            },
            ["fr"] = new(StringComparer.OrdinalIgnoreCase) { ["title"]="Market Finder — Markets", ["marketsMenu"]="Marchés", ["refresh"]="Actualiser", ["tokensRemaining"]="Jetons restants : {0}", ["copy"]="Copier coordonnée", ["copyAll"]="Tout copier", ["clearMarkets"]="Effacer marchés", ["clearRealms"]="Effacer royaumes", ["admin"]="Accès admin", ["adminOk"]="Admin ✓", ["language"]="Langue :", ["lastKingdom"]="Dernier K : {0}  •  disponibles : {1}", ["noKingdoms"]="Royaumes : —  •  ouvrez un royaume dans le jeu", ["kingdom"]="Royaumes :", ["searchSpeed"]="Vitesse :", ["delay"]="Délai :", ["scan"]="Scanner", ["stop"]="ARRÊT", ["backupMode"]="Mode lent de secours :", ["columns"]="Colonnes", ["rows"]="Lignes", ["step"]="Pas px", ["slowScan"]="Recherche lente", ["testMarket"]="Marché test :", ["addTest"]="Ajouter marché test", ["testOnly"]="→ test uniquement", ["colKingdom"]="Royaume", ["colCoordinates"]="Coordonnées", ["colStatus"]="Statut", ["colAction"]="Action", ["go"]="Aller", ["link"]="Lien", ["statusTest"]="Test", ["statusReference"]="Référence ✓", ["statusMarket"]="Marché ✓", ["found"]="Trouvés : {0}", ["searching"]="Recherche K{0}…", ["progress"]="Recherche : {0}/{1}, trouvés : {2}", ["done"]="Terminé. Marchés dans K{0} : {1}", ["stopped"]="Recherche arrêtée. Trouvés : {0}", ["searchErrorTitle"]="Recherche de marchés", ["searchError"]="La recherche n'a pas pu être terminée.", ["selectKingdom"]="Choisissez un royaume.", ["prepareKingdom"]="K{0} n'est pas prêt. Ouvrez ce royaume une fois dans le jeu.", ["testAdded"]="Marché test ajouté : K:{0} X:{1} Y:{2}", ["clearMarketsAsk"]="Effacer tous les marchés trouvés et de test ?", ["clearMarketsDone"]="Liste des marchés effacée.", ["clearRealmsAsk"]="Effacer les royaumes enregistrés ?", ["clearRealmsDone"]="Liste des royaumes effacée.", ["jumping"]="Aller à {0}…", ["jumpDone"]="Carte déplacée vers {0}", ["jumpErrorTitle"]="Aller au marché", ["jumpError"]="Impossible d'aller à {0}.", ["linkCopied"]="Lien copié : {0}", ["copied"]="Copié : {0}", ["copiedAll"]="Tout copié : {0}", ["bindTitle"]="Lier l'administrateur", ["bindLabel"]="Code/token du compte administrateur torvelia.today :", ["bind"]="Lier", ["bindFailed"]="L’accès administrateur n’a pas pu être vérifié.", ["adminDebug"]="DEBUG build: administrator tools are enabled automatically.", ["initError"]="Erreur d'initialisation du navigateur : {0}", ["loadError"]="Market Finder — erreur de chargement : {0}", ["gameLoaded"]="Market Finder — jeu chargé", ["browserFailure"]="Market Finder — erreur du navigateur : {0}", ["browserNotReady"]="Le navigateur n'est pas encore prêt.", ["noAuthData"]="Données d'autorisation introuvables.", ["authSaved"]="Données d'autorisation enregistrées.", ["authMissing"]="Données d'autorisation enregistrées introuvables.", ["authRestored"]="Données d'autorisation restaurées.", ["authError"]="Erreur d'autorisation : {0}", ["updateAvailableTitle"]="Mise à jour du programme", ["updateAvailable"]="La version {0} est disponible. Télécharger et installer maintenant ?", ["updateDownloading"]="Téléchargement de la mise à jour {0}...", ["updateError"]="Impossible de mettre à jour : {0}"
            },
            ["it"] = new(StringComparer.OrdinalIgnoreCase) { ["title"]="Market Finder — Markets", ["marketsMenu"]="Mercati", ["refresh"]="Aggiorna", ["tokensRemaining"]="Token rimanenti: {0}", ["copy"]="Copia coordinate", ["copyAll"]="Copia tutto", ["clearMarkets"]="Cancella mercati", ["clearRealms"]="Cancella regni", ["admin"]="Accesso admin", ["adminOk"]="Admin ✓", ["language"]="Lingua:", ["lastKingdom"]="Ultimo K: {0}  •  disponibili: {1}", ["noKingdoms"]="Regni: —  •  apri un regno nel gioco", ["kingdom"]="Regni:", ["searchSpeed"]="Velocità:", ["delay"]="Ritardo:", ["scan"]="Scansiona", ["stop"]="STOP", ["backupMode"]="Modalità lenta di riserva:", ["columns"]="Colonne", ["rows"]="Righe", ["step"]="Passo px", ["slowScan"]="Ricerca lenta", ["testMarket"]="Mercato test:", ["addTest"]="Aggiungi mercato test", ["testOnly"]="→ solo test", ["colKingdom"]="Regno", ["colCoordinates"]="Coordinate", ["colStatus"]="Stato", ["colAction"]="Azione", ["go"]="Vai", ["link"]="Link", ["statusTest"]="Test", ["statusReference"]="Riferimento ✓", ["statusMarket"]="Mercato ✓", ["found"]="Trovati: {0}", ["searching"]="Ricerca K{0}…", ["progress"]="Ricerca: {0}/{1}, trovati: {2}", ["done"]="Fatto. Mercati in K{0}: {1}", ["stopped"]="Ricerca fermata. Trovati: {0}", ["searchErrorTitle"]="Ricerca mercati", ["searchError"]="Impossibile completare la ricerca.", ["selectKingdom"]="Seleziona un regno.", ["prepareKingdom"]="K{0} non è pronto. Apri questo regno una volta nel gioco.", ["testAdded"]="Mercato test aggiunto: K:{0} X:{1} Y:{2}", ["clearMarketsAsk"]="Cancellare tutti i mercati trovati e di test?", ["clearMarketsDone"]="Elenco mercati cancellato.", ["clearRealmsAsk"]="Cancellare i regni salvati?", ["clearRealmsDone"]="Elenco regni cancellato.", ["jumping"]="Vai a {0}…", ["jumpDone"]="Mappa spostata a {0}", ["jumpErrorTitle"]="Vai al mercato", ["jumpError"]="Impossibile andare a {0}.", ["linkCopied"]="Link copiato: {0}", ["copied"]="Copiato: {0}", ["copiedAll"]="Tutto copiato: {0}", ["bindTitle"]="Collega amministratore", ["bindLabel"]="Codice/token dell'account amministratore torvelia.today:", ["bind"]="Collega", ["bindFailed"]="Impossibile verificare l’accesso amministratore.", ["adminDebug"]="DEBUG build: administrator tools are enabled automatically.", ["initError"]="Errore inizializzazione browser: {0}", ["loadError"]="Market Finder — errore di caricamento: {0}", ["gameLoaded"]="Market Finder — gioco caricato", ["browserFailure"]="Market Finder — errore browser: {0}", ["browserNotReady"]="Il browser non è ancora pronto.", ["noAuthData"]="Dati di autorizzazione non trovati.", ["authSaved"]="Dati di autorizzazione salvati.", ["authMissing"]="Dati di autorizzazione salvati non trovati.", ["authRestored"]="Dati di autorizzazione ripristinati.", ["authError"]="Errore autorizzazione: {0}", ["updateAvailableTitle"]="Aggiornamento del programma", ["updateAvailable"]="È disponibile la versione {0}. Scaricare e installare ora?", ["updateDownloading"]="Download aggiornamento {0}...", ["updateError"]="Impossibile installare aggiornamento: {0}"
            },
            ["nl"] = new(StringComparer.OrdinalIgnoreCase) { ["title"]="Market Finder — Markets", ["marketsMenu"]="Markten", ["refresh"]="Vernieuwen", ["tokensRemaining"]="Resterende tokens: {0}", ["copy"]="Coördinaat kopiëren", ["copyAll"]="Alles kopiëren", ["clearMarkets"]="Markten wissen", ["clearRealms"]="Koninkrijken wissen", ["admin"]="Admin-toegang", ["adminOk"]="Admin ✓", ["language"]="Taal:", ["lastKingdom"]="Laatste K: {0}  •  beschikbaar: {1}", ["noKingdoms"]="Koninkrijken: —  •  open een koninkrijk in het spel", ["kingdom"]="Koninkrijken:", ["searchSpeed"]="Zoeksnelheid:", ["delay"]="Vertraging:", ["scan"]="Scannen", ["stop"]="STOP", ["backupMode"]="Langzame reservemodus:", ["columns"]="Kolommen", ["rows"]="Rijen", ["step"]="Stap px", ["slowScan"]="Langzaam zoeken", ["testMarket"]="Testmarkt:", ["addTest"]="Testmarkt toevoegen", ["testOnly"]="→ alleen test", ["colKingdom"]="Koninkrijk", ["colCoordinates"]="Coördinaten", ["colStatus"]="Status", ["colAction"]="Actie", ["go"]="Ga", ["link"]="Link", ["statusTest"]="Test", ["statusReference"]="Referentie ✓", ["statusMarket"]="Markt ✓", ["found"]="Gevonden: {0}", ["searching"]="Zoeken K{0}…", ["progress"]="Zoeken: {0}/{1}, gevonden: {2}", ["done"]="Klaar. Markten in K{0}: {1}", ["stopped"]="Zoeken gestopt. Gevonden: {0}", ["searchErrorTitle"]="Markten zoeken", ["searchError"]="Zoeken kon niet worden voltooid.", ["selectKingdom"]="Kies een koninkrijk.", ["prepareKingdom"]="K{0} is nog niet klaar. Open dit koninkrijk één keer in het spel.", ["testAdded"]="Testmarkt toegevoegd: K:{0} X:{1} Y:{2}", ["clearMarketsAsk"]="Alle gevonden en testmarkten wissen?", ["clearMarketsDone"]="Marktlijst gewist.", ["clearRealmsAsk"]="Opgeslagen koninkrijken wissen?", ["clearRealmsDone"]="Koninkrijkenlijst gewist.", ["jumping"]="Ga naar {0}…", ["jumpDone"]="Kaart verplaatst naar {0}", ["jumpErrorTitle"]="Ga naar markt", ["jumpError"]="Kan niet naar {0} gaan.", ["linkCopied"]="Link gekopieerd: {0}", ["copied"]="Gekopieerd: {0}", ["copiedAll"]="Alles gekopieerd: {0}", ["bindTitle"]="Administrator koppelen", ["bindLabel"]="Koppelcode/token van torvelia.today-beheerder:", ["bind"]="Koppelen", ["bindFailed"]="Beheerderstoegang kon niet worden geverifieerd.", ["adminDebug"]="DEBUG build: administrator tools are enabled automatically.", ["initError"]="Browserinitialisatiefout: {0}", ["loadError"]="Market Finder — laadfout: {0}", ["gameLoaded"]="Market Finder — spel geladen", ["browserFailure"]="Market Finder — browserfout: {0}", ["browserNotReady"]="De browser is nog niet klaar.", ["noAuthData"]="Autorisatiegegevens niet gevonden.", ["authSaved"]="Autorisatiegegevens opgeslagen.", ["authMissing"]="Opgeslagen autorisatiegegevens niet gevonden.", ["authRestored"]="Autorisatiegegevens hersteld.", ["authError"]="Autorisatiefout: {0}", ["updateAvailableTitle"]="Programma-update", ["updateAvailable"]="Versie {0} is beschikbaar. Nu downloaden en installeren?", ["updateDownloading"]="Update {0} wordt gedownload...", ["updateError"]="De update kon niet worden geïnstalleerd: {0}"
            },
            ["no"] = new(StringComparer.OrdinalIgnoreCase) { ["title"]="Market Finder — Markets", ["marketsMenu"]="Markeder", ["refresh"]="Oppdater", ["tokensRemaining"]="Gjenværende tokener: {0}", ["copy"]="Kopier koordinat", ["copyAll"]="Kopier alle", ["clearMarkets"]="Tøm markeder", ["clearRealms"]="Tøm kongeriker", ["admin"]="Admin-tilgang", ["adminOk"]="Admin ✓", ["language"]="Språk:", ["lastKingdom"]="Siste K: {0}  •  tilgjengelig: {1}", ["noKingdoms"]="Kongeriker: —  •  åpne et kongerike i spillet", ["kingdom"]="Kongeriker:", ["searchSpeed"]="Søkehastighet:", ["delay"]="Forsinkelse:", ["scan"]="Skann", ["stop"]="STOPP", ["backupMode"]="Langsom reservemodus:", ["columns"]="Kolonner", ["rows"]="Rader", ["step"]="Trinn px", ["slowScan"]="Sakte søk", ["testMarket"]="Testmarked:", ["addTest"]="Legg til testmarked", ["testOnly"]="→ kun test", ["colKingdom"]="Kongerike", ["colCoordinates"]="Koordinater", ["colStatus"]="Status", ["colAction"]="Handling", ["go"]="Gå", ["link"]="Lenke", ["statusTest"]="Test", ["statusReference"]="Referanse ✓", ["statusMarket"]="Marked ✓", ["found"]="Funnet: {0}", ["searching"]="Søker K{0}…", ["progress"]="Søk: {0}/{1}, funnet: {2}", ["done"]="Ferdig. Markeder i K{0}: {1}", ["stopped"]="Søk stoppet. Funnet: {0}", ["searchErrorTitle"]="Markedssøk", ["searchError"]="Søket kunne ikke fullføres.", ["selectKingdom"]="Velg et kongerike.", ["prepareKingdom"]="K{0} er ikke klart. Åpne dette kongeriket én gang i spillet.", ["testAdded"]="Testmarked lagt til: K:{0} X:{1} Y:{2}", ["clearMarketsAsk"]="Tømme alle funne og testmarkeder?", ["clearMarketsDone"]="Markedsliste tømt.", ["clearRealmsAsk"]="Tømme lagrede kongeriker?", ["clearRealmsDone"]="Kongerikeliste tømt.", ["jumping"]="Går til {0}…", ["jumpDone"]="Kart flyttet til {0}", ["jumpErrorTitle"]="Gå til marked", ["jumpError"]="Kunne ikke gå til {0}.", ["linkCopied"]="Lenke kopiert: {0}", ["copied"]="Kopiert: {0}", ["copiedAll"]="Alle kopiert: {0}", ["bindTitle"]="Koble administrator", ["bindLabel"]="Kode/token fra torvelia.today-administratorkonto:", ["bind"]="Koble", ["bindFailed"]="Administratortilgang kunne ikke bekreftes.", ["adminDebug"]="DEBUG build: administrator tools are enabled automatically.", ["initError"]="Nettleserfeil ved oppstart: {0}", ["loadError"]="Market Finder — lastefeil: {0}", ["gameLoaded"]="Market Finder — spillet er lastet", ["browserFailure"]="Market Finder — nettleserfeil: {0}", ["browserNotReady"]="Nettleseren er ikke klar ennå.", ["noAuthData"]="Autorisasjonsdata ble ikke funnet.", ["authSaved"]="Autorisasjonsdata lagret.", ["authMissing"]="Lagrede autorisasjonsdata ble ikke funnet.", ["authRestored"]="Autorisasjonsdata gjenopprettet.", ["authError"]="Autorisasjonsfeil: {0}", ["updateAvailableTitle"]="Programoppdatering", ["updateAvailable"]="Versjon {0} er tilgjengelig. Laste ned og installere nå?", ["updateDownloading"]="Laster ned oppdatering {0}...", ["updateError"]="Kunne ikke installere oppdateringen: {0}"
            },
            ["pl"] = new(StringComparer.OrdinalIgnoreCase) { ["title"]="Market Finder — Markets", ["marketsMenu"]="Targi", ["refresh"]="Odśwież", ["tokensRemaining"]="Pozostałe tokeny: {0}", ["copy"]="Kopiuj współrzędne", ["copyAll"]="Kopiuj wszystko", ["clearMarkets"]="Wyczyść targi", ["clearRealms"]="Wyczyść królestwa", ["admin"]="Dostęp admina", ["adminOk"]="Admin ✓", ["language"]="Język:", ["lastKingdom"]="Ostatnie K: {0}  •  dostępne: {1}", ["noKingdoms"]="Królestwa: —  •  otwórz królestwo w grze", ["kingdom"]="Królestwa:", ["searchSpeed"]="Szybkość:", ["delay"]="Opóźnienie:", ["scan"]="Skanuj", ["stop"]="STOP", ["backupMode"]="Wolny tryb zapasowy:", ["columns"]="Kolumny", ["rows"]="Wiersze", ["step"]="Krok px", ["slowScan"]="Wolne szukanie", ["testMarket"]="Targ testowy:", ["addTest"]="Dodaj targ testowy", ["testOnly"]="→ tylko test", ["colKingdom"]="Królestwo", ["colCoordinates"]="Współrzędne", ["colStatus"]="Status", ["colAction"]="Akcja", ["go"]="Idź", ["link"]="Link", ["statusTest"]="Test", ["statusReference"]="Wzorzec ✓", ["statusMarket"]="Targ ✓", ["found"]="Znaleziono: {0}", ["searching"]="Szukanie K{0}…", ["progress"]="Szukanie: {0}/{1}, znaleziono: {2}", ["done"]="Gotowe. Targi w K{0}: {1}", ["stopped"]="Szukanie zatrzymane. Znaleziono: {0}", ["searchErrorTitle"]="Szukanie targów", ["searchError"]="Nie udało się zakończyć wyszukiwania.", ["selectKingdom"]="Wybierz królestwo.", ["prepareKingdom"]="K{0} nie jest gotowe. Otwórz to królestwo raz w grze.", ["testAdded"]="Dodano targ testowy: K:{0} X:{1} Y:{2}", ["clearMarketsAsk"]="Wyczyścić wszystkie znalezione i testowe targi?", ["clearMarketsDone"]="Lista targów wyczyszczona.", ["clearRealmsAsk"]="Wyczyścić zapisane królestwa?", ["clearRealmsDone"]="Lista królestw wyczyszczona.", ["jumping"]="Przejście do {0}…", ["jumpDone"]="Mapa przeniesiona do {0}", ["jumpErrorTitle"]="Przejście do targu", ["jumpError"]="Nie udało się przejść do {0}.", ["linkCopied"]="Link skopiowany: {0}", ["copied"]="Skopiowano: {0}", ["copiedAll"]="Skopiowano wszystko: {0}", ["bindTitle"]="Powiąż administratora", ["bindLabel"]="Kod/token konta administratora torvelia.today:", ["bind"]="Powiąż", ["bindFailed"]="Nie udało się zweryfikować dostępu administratora.", ["adminDebug"]="DEBUG build: administrator tools are enabled automatically.", ["initError"]="Błąd uruchamiania przeglądarki: {0}", ["loadError"]="Market Finder — błąd ładowania: {0}", ["gameLoaded"]="Market Finder — gra załadowana", ["browserFailure"]="Market Finder — błąd przeglądarki: {0}", ["browserNotReady"]="Przeglądarka nie jest jeszcze gotowa.", ["noAuthData"]="Nie znaleziono danych autoryzacji.", ["authSaved"]="Dane autoryzacji zapisane.", ["authMissing"]="Nie znaleziono zapisanych danych autoryzacji.", ["authRestored"]="Dane autoryzacji przywrócone.", ["authError"]="Błąd autoryzacji: {0}", ["updateAvailableTitle"]="Aktualizacja programu", ["updateAvailable"]="Dostępna jest wersja {0}. Pobrać i zainstalować teraz?", ["updateDownloading"]="Pobieranie aktualizacji {0}...", ["updateError"]="Nie udało się zainstalować aktualizacji: {0}"
            },
            ["pt-BR"] = new(StringComparer.OrdinalIgnoreCase) { ["title"]="Market Finder — Markets", ["marketsMenu"]="Mercados", ["refresh"]="Atualizar", ["tokensRemaining"]="Tokens restantes: {0}", ["copy"]="Copiar coordenada", ["copyAll"]="Copiar tudo", ["clearMarkets"]="Limpar mercados", ["clearRealms"]="Limpar reinos", ["admin"]="Acesso admin", ["adminOk"]="Admin ✓", ["language"]="Idioma:", ["lastKingdom"]="Último K: {0}  •  disponíveis: {1}", ["noKingdoms"]="Reinos: —  •  abra um reino no jogo", ["kingdom"]="Reinos:", ["searchSpeed"]="Velocidade:", ["delay"]="Atraso:", ["scan"]="Escanear", ["stop"]="PARAR", ["backupMode"]="Modo lento reserva:", ["columns"]="Colunas", ["rows"]="Linhas", ["step"]="Passo px", ["slowScan"]="Busca lenta", ["testMarket"]="Mercado teste:", ["addTest"]="Adicionar mercado teste", ["testOnly"]="→ somente teste", ["colKingdom"]="Reino", ["colCoordinates"]="Coordenadas", ["colStatus"]="Status", ["colAction"]="Ação", ["go"]="Ir", ["link"]="Link", ["statusTest"]="Teste", ["statusReference"]="Referência ✓", ["statusMarket"]="Mercado ✓", ["found"]="Encontrados: {0}", ["searching"]="Buscando K{0}…", ["progress"]="Busca: {0}/{1}, encontrados: {2}", ["done"]="Concluído. Mercados em K{0}: {1}", ["stopped"]="Busca parada. Encontrados: {0}", ["searchErrorTitle"]="Busca de mercados", ["searchError"]="Não foi possível concluir a busca.", ["selectKingdom"]="Selecione um reino.", ["prepareKingdom"]="K{0} ainda não está pronto. Abra esse reino uma vez no jogo.", ["testAdded"]="Mercado teste adicionado: K:{0} X:{1} Y:{2}", ["clearMarketsAsk"]="Limpar todos os mercados encontrados e de teste?", ["clearMarketsDone"]="Lista de mercados limpa.", ["clearRealmsAsk"]="Limpar reinos salvos?", ["clearRealmsDone"]="Lista de reinos limpa.", ["jumping"]="Indo para {0}…", ["jumpDone"]="Mapa movido para {0}", ["jumpErrorTitle"]="Ir ao mercado", ["jumpError"]="Não foi possível ir para {0}.", ["linkCopied"]="Link copiado: {0}", ["copied"]="Copiado: {0}", ["copiedAll"]="Tudo copiado: {0}", ["bindTitle"]="Vincular administrador", ["bindLabel"]="Código/token da conta administradora torvelia.today:", ["bind"]="Vincular", ["bindFailed"]="Não foi possível verificar o acesso de administrador.", ["adminDebug"]="DEBUG build: administrator tools are enabled automatically.", ["initError"]="Erro ao iniciar o navegador: {0}", ["loadError"]="Market Finder — erro ao carregar: {0}", ["gameLoaded"]="Market Finder — jogo carregado", ["browserFailure"]="Market Finder — falha do navegador: {0}", ["browserNotReady"]="O navegador ainda não está pronto.", ["noAuthData"]="Dados de autorização não encontrados.", ["authSaved"]="Dados de autorização salvos.", ["authMissing"]="Dados de autorização salvos não encontrados.", ["authRestored"]="Dados de autorização restaurados.", ["authError"]="Erro de autorização: {0}", ["updateAvailableTitle"]="Atualização do programa", ["updateAvailable"]="A versão {0} está disponível. Baixar e instalar agora?", ["updateDownloading"]="Baixando a atualização {0}...", ["updateError"]="Não foi possível instalar a atualização: {0}"
            },
            ["sv"] = new(StringComparer.OrdinalIgnoreCase) { ["title"]="Market Finder — Markets", ["marketsMenu"]="Marknader", ["refresh"]="Uppdatera", ["tokensRemaining"]="Återstående token: {0}", ["copy"]="Kopiera koordinat", ["copyAll"]="Kopiera alla", ["clearMarkets"]="Rensa marknader", ["clearRealms"]="Rensa kungariken", ["admin"]="Adminåtkomst", ["adminOk"]="Admin ✓", ["language"]="Språk:", ["lastKingdom"]="Senaste K: {0}  •  tillgängliga: {1}", ["noKingdoms"]="Kungariken: —  •  öppna ett kungarike i spelet", ["kingdom"]="Kungariken:", ["searchSpeed"]="Sökhastighet:", ["delay"]="Fördröjning:", ["scan"]="Skanna", ["stop"]="STOPP", ["backupMode"]="Långsamt reservläge:", ["columns"]="Kolumner", ["rows"]="Rader", ["step"]="Steg px", ["slowScan"]="Långsam sökning", ["testMarket"]="Testmarknad:", ["addTest"]="Lägg till testmarknad", ["testOnly"]="→ endast test", ["colKingdom"]="Kungarike", ["colCoordinates"]="Koordinater", ["colStatus"]="Status", ["colAction"]="Åtgärd", ["go"]="Gå", ["link"]="Länk", ["statusTest"]="Test", ["statusReference"]="Referens ✓", ["statusMarket"]="Marknad ✓", ["found"]="Hittade: {0}", ["searching"]="Söker K{0}…", ["progress"]="Sökning: {0}/{1}, hittade: {2}", ["done"]="Klart. Marknader i K{0}: {1}", ["stopped"]="Sökning stoppad. Hittade: {0}", ["searchErrorTitle"]="Marknadssökning", ["searchError"]="Sökningen kunde inte slutföras.", ["selectKingdom"]="Välj ett kungarike.", ["prepareKingdom"]="K{0} är inte redo. Öppna kungariket en gång i spelet.", ["testAdded"]="Testmarknad tillagd: K:{0} X:{1} Y:{2}", ["clearMarketsAsk"]="Rensa alla hittade och testmarknader?", ["clearMarketsDone"]="Marknadslistan rensad.", ["clearRealmsAsk"]="Rensa sparade kungariken?", ["clearRealmsDone"]="Kungarikeslistan rensad.", ["jumping"]="Går till {0}…", ["jumpDone"]="Kartan flyttad till {0}", ["jumpErrorTitle"]="Gå till marknad", ["jumpError"]="Kunde inte gå till {0}.", ["linkCopied"]="Länk kopierad: {0}", ["copied"]="Kopierad: {0}", ["copiedAll"]="Alla kopierade: {0}", ["bindTitle"]="Koppla administratör", ["bindLabel"]="Kod/token från torvelia.today-administratörskonto:", ["bind"]="Koppla", ["bindFailed"]="Administratörsåtkomst kunde inte verifieras.", ["adminDebug"]="DEBUG build: administrator tools are enabled automatically.", ["initError"]="Fel vid start av webbläsaren: {0}", ["loadError"]="Market Finder — laddningsfel: {0}", ["gameLoaded"]="Market Finder — spelet laddat", ["browserFailure"]="Market Finder — webbläsarfel: {0}", ["browserNotReady"]="Webbläsaren är inte redo ännu.", ["noAuthData"]="Behörighetsdata hittades inte.", ["authSaved"]="Behörighetsdata sparades.", ["authMissing"]="Sparade behörighetsdata hittades inte.", ["authRestored"]="Behörighetsdata återställdes.", ["authError"]="Behörighetsfel: {0}", ["updateAvailableTitle"]="Programuppdatering", ["updateAvailable"]="Version {0} är tillgänglig. Hämta och installera nu?", ["updateDownloading"]="Hämtar uppdatering {0}...", ["updateError"]="Det gick inte att installera uppdateringen: {0}"
            },
            ["tr"] = new(StringComparer.OrdinalIgnoreCase) { ["title"]="Market Finder — Markets", ["marketsMenu"]="Pazarlar", ["refresh"]="Yenile", ["tokensRemaining"]="Kalan jeton: {0}", ["copy"]="Koordinatı kopyala", ["copyAll"]="Tümünü kopyala", ["clearMarkets"]="Pazarları temizle", ["clearRealms"]="Krallıkları temizle", ["admin"]="Yönetici erişimi", ["adminOk"]="Admin ✓", ["language"]="Dil:", ["lastKingdom"]="Son K: {0}  •  kullanılabilir: {1}", ["noKingdoms"]="Krallıklar: —  •  oyunda bir krallık açın", ["kingdom"]="Krallıklar:", ["searchSpeed"]="Arama hızı:", ["delay"]="Gecikme:", ["scan"]="Tara", ["stop"]="DUR", ["backupMode"]="Yavaş yedek mod:", ["columns"]="Sütunlar", ["rows"]="Satırlar", ["step"]="Adım px", ["slowScan"]="Yavaş arama", ["testMarket"]="Test pazarı:", ["addTest"]="Test pazarı ekle", ["testOnly"]="→ yalnızca test", ["colKingdom"]="Krallık", ["colCoordinates"]="Koordinatlar", ["colStatus"]="Durum", ["colAction"]="İşlem", ["go"]="Git", ["link"]="Bağlantı", ["statusTest"]="Test", ["statusReference"]="Referans ✓", ["statusMarket"]="Pazar ✓", ["found"]="Bulundu: {0}", ["searching"]="K{0} aranıyor…", ["progress"]="Arama: {0}/{1}, bulundu: {2}", ["done"]="Tamam. K{0} pazarları: {1}", ["stopped"]="Arama durduruldu. Bulundu: {0}", ["searchErrorTitle"]="Pazar arama", ["searchError"]="Arama tamamlanamadı.", ["selectKingdom"]="Bir krallık seçin.", ["prepareKingdom"]="K{0} hazır değil. Bu krallığı oyunda bir kez açın.", ["testAdded"]="Test pazarı eklendi: K:{0} X:{1} Y:{2}", ["clearMarketsAsk"]="Bulunan ve test pazarlarının tümü temizlensin mi?", ["clearMarketsDone"]="Pazar listesi temizlendi.", ["clearRealmsAsk"]="Kayıtlı krallıklar temizlensin mi?", ["clearRealmsDone"]="Krallık listesi temizlendi.", ["jumping"]="{0} konumuna gidiliyor…", ["jumpDone"]="Harita {0} konumuna taşındı", ["jumpErrorTitle"]="Pazara git", ["jumpError"]="{0} konumuna gidilemedi.", ["linkCopied"]="Bağlantı kopyalandı: {0}", ["copied"]="Kopyalandı: {0}", ["copiedAll"]="Tümü kopyalandı: {0}", ["bindTitle"]="Yönetici bağlama", ["bindLabel"]="torvelia.today yönetici hesabı bağlama kodu/tokeni:", ["bind"]="Bağla", ["bindFailed"]="Yönetici erişimi doğrulanamadı.", ["adminDebug"]="DEBUG build: administrator tools are enabled automatically.", ["initError"]="Tarayıcı başlatma hatası: {0}", ["loadError"]="Market Finder — yükleme hatası: {0}", ["gameLoaded"]="Market Finder — oyun yüklendi", ["browserFailure"]="Market Finder — tarayıcı hatası: {0}", ["browserNotReady"]="Tarayıcı henüz hazır değil.", ["noAuthData"]="Yetkilendirme verisi bulunamadı.", ["authSaved"]="Yetkilendirme verisi kaydedildi.", ["authMissing"]="Kayıtlı yetkilendirme verisi bulunamadı.", ["authRestored"]="Yetkilendirme verisi geri yüklendi.", ["authError"]="Yetkilendirme hatası: {0}", ["updateAvailableTitle"]="Program güncellemesi", ["updateAvailable"]="{0} sürümü kullanılabilir. Şimdi indirip kurulsun mu?", ["updateDownloading"]="{0} güncellemesi indiriliyor...", ["updateError"]="Güncelleme kurulamadı: {0}"
            },
            ["ru"] = new(StringComparer.OrdinalIgnoreCase) { ["title"]="Market Finder — Биржи", ["marketsMenu"]="Биржи", ["refresh"]="Обновить", ["tokensRemaining"]="Осталось токенов: {0}", ["copy"]="Копировать координату", ["copyAll"]="Копировать все", ["clearMarkets"]="Очистить биржи", ["clearRealms"]="Очистить королевства", ["admin"]="Админ-доступ", ["adminOk"]="Админ ✓", ["language"]="Язык:", ["lastKingdom"]="Последнее K: {0}  •  доступно: {1}", ["noKingdoms"]="Королевства: —  •  откройте нужное королевство в игре", ["kingdom"]="Королевства:", ["searchSpeed"]="Скорость поиска:", ["delay"]="Задержка:", ["scan"]="Сканировать", ["stop"]="СТОП", ["backupMode"]="Резервный медленный режим:", ["columns"]="Колонки", ["rows"]="Строки", ["step"]="Шаг px", ["slowScan"]="Медленный поиск", ["testMarket"]="Тестовая биржа:", ["addTest"]="Добавить тестовую биржу", ["testOnly"]="→ только для теста перехода", ["colKingdom"]="Королевство", ["colCoordinates"]="Координаты", ["colStatus"]="Статус", ["colAction"]="Действие", ["go"]="Перейти", ["link"]="Ссылка", ["statusTest"]="Тестовая", ["statusReference"]="Эталон ✓", ["statusMarket"]="Биржа ✓", ["found"]="Найдено: {0}", ["searching"]="Поиск K{0}…", ["progress"]="Поиск: {0}/{1}, найдено: {2}", ["done"]="Готово. Найдено бирж в K{0}: {1}", ["stopped"]="Поиск остановлен. Найдено: {0}", ["searchErrorTitle"]="Поиск бирж", ["searchError"]="Не удалось выполнить поиск.", ["selectKingdom"]="Выберите королевство.", ["prepareKingdom"]="K{0} ещё не готово для поиска. Один раз откройте это королевство в игре.", ["testAdded"]="Добавлена тестовая биржа: K:{0} X:{1} Y:{2}", ["clearMarketsAsk"]="Очистить все найденные и тестовые биржи?", ["clearMarketsDone"]="Список бирж очищен.", ["clearRealmsAsk"]="Очистить сохранённые королевства? Перед новым поиском их потребуется снова открыть в игре.", ["clearRealmsDone"]="Список королевств очищен.", ["jumping"]="Переход: {0}…", ["jumpDone"]="Карта переведена к {0}", ["jumpErrorTitle"]="Переход к бирже", ["jumpError"]="Не удалось перейти к {0}.", ["linkCopied"]="Ссылка скопирована: {0}", ["copied"]="Скопировано: {0}", ["copiedAll"]="Скопировано всё: {0}", ["bindTitle"]="Привязка администратора", ["bindLabel"]="Код/токен привязки из учетной записи администратора torvelia.today:", ["bind"]="Привязать", ["bindFailed"]="Не удалось подтвердить доступ администратора.", ["adminDebug"]="DEBUG-сборка: админские инструменты включены автоматически.", ["initError"]="Ошибка запуска браузера: {0}", ["loadError"]="Market Finder — ошибка загрузки: {0}", ["gameLoaded"]="Market Finder — игра загружена", ["browserFailure"]="Market Finder — сбой браузера: {0}", ["browserNotReady"]="Браузер ещё не готов.", ["noAuthData"]="Данные авторизации не найдены.", ["authSaved"]="Данные авторизации сохранены.", ["authMissing"]="Сохранённые данные авторизации не найдены.", ["authRestored"]="Данные авторизации восстановлены.", ["authError"]="Ошибка данных авторизации: {0}", ["updateAvailableTitle"]="Обновление программы", ["updateAvailable"]="Доступна версия {0}. Скачать и установить сейчас?", ["updateDownloading"]="Загрузка обновления {0}...", ["updateError"]="Не удалось установить обновление: {0}"
            },
            ["ar"] = new(StringComparer.OrdinalIgnoreCase) { ["title"]="Market Finder — Markets", ["marketsMenu"]="الأسواق", ["refresh"]="تحديث", ["tokensRemaining"]="الرموز المتبقية: {0}", ["copy"]="نسخ الإحداثيات", ["copyAll"]="نسخ الكل", ["clearMarkets"]="مسح الأسواق", ["clearRealms"]="مسح الممالك", ["admin"]="وصول المسؤول", ["adminOk"]="Admin ✓", ["language"]="اللغة:", ["lastKingdom"]="آخر K: {0}  •  المتاح: {1}", ["noKingdoms"]="الممالك: —  •  افتح مملكة في اللعبة", ["kingdom"]="الممالك:", ["searchSpeed"]="سرعة البحث:", ["delay"]="التأخير:", ["scan"]="فحص", ["stop"]="إيقاف", ["backupMode"]="وضع بطيء احتياطي:", ["columns"]="أعمدة", ["rows"]="صفوف", ["step"]="خطوة px", ["slowScan"]="بحث بطيء", ["testMarket"]="سوق تجريبي:", ["addTest"]="إضافة سوق تجريبي", ["testOnly"]="→ للاختبار فقط", ["colKingdom"]="المملكة", ["colCoordinates"]="الإحداثيات", ["colStatus"]="الحالة", ["colAction"]="الإجراء", ["go"]="انتقال", ["link"]="رابط", ["statusTest"]="تجريبي", ["statusReference"]="مرجع ✓", ["statusMarket"]="سوق ✓", ["found"]="تم العثور: {0}", ["searching"]="جارٍ البحث K{0}…", ["progress"]="البحث: {0}/{1}، تم العثور: {2}", ["done"]="اكتمل. الأسواق في K{0}: {1}", ["stopped"]="توقف البحث. تم العثور: {0}", ["searchErrorTitle"]="بحث الأسواق", ["searchError"]="تعذر إكمال البحث.", ["selectKingdom"]="اختر مملكة.", ["prepareKingdom"]="K{0} غير جاهزة. افتح هذه المملكة مرة واحدة في اللعبة.", ["testAdded"]="تمت إضافة سوق تجريبي: K:{0} X:{1} Y:{2}", ["clearMarketsAsk"]="مسح كل الأسواق المكتشفة والتجريبية؟", ["clearMarketsDone"]="تم مسح قائمة الأسواق.", ["clearRealmsAsk"]="مسح الممالك المحفوظة؟", ["clearRealmsDone"]="تم مسح قائمة الممالك.", ["jumping"]="الانتقال إلى {0}…", ["jumpDone"]="تم نقل الخريطة إلى {0}", ["jumpErrorTitle"]="الانتقال إلى السوق", ["jumpError"]="تعذر الانتقال إلى {0}.", ["linkCopied"]="تم نسخ الرابط: {0}", ["copied"]="تم النسخ: {0}", ["copiedAll"]="تم نسخ الكل: {0}", ["bindTitle"]="ربط المسؤول", ["bindLabel"]="رمز/توكن حساب مسؤول torvelia.today:", ["bind"]="ربط", ["bindFailed"]="تعذر التحقق من وصول المسؤول.", ["adminDebug"]="DEBUG build: administrator tools are enabled automatically.", ["initError"]="خطأ في تهيئة المتصفح: {0}", ["loadError"]="Market Finder — خطأ في التحميل: {0}", ["gameLoaded"]="Market Finder — تم تحميل اللعبة", ["browserFailure"]="Market Finder — عطل في المتصفح: {0}", ["browserNotReady"]="المتصفح غير جاهز بعد.", ["noAuthData"]="لم يتم العثور على بيانات التفويض.", ["authSaved"]="تم حفظ بيانات التفويض.", ["authMissing"]="لم يتم العثور على بيانات التفويض المحفوظة.", ["authRestored"]="تمت استعادة بيانات التفويض.", ["authError"]="خطأ في التفويض: {0}", ["updateAvailableTitle"]="تحديث البرنامج", ["updateAvailable"]="الإصدار {0} متاح. هل تريد تنزيله وتثبيته الآن؟", ["updateDownloading"]="جارٍ تنزيل التحديث {0}...", ["updateError"]="تعذر تثبيت التحديث: {0}"
            },
            ["ja"] = new(StringComparer.OrdinalIgnoreCase) { ["title"]="Market Finder — Markets", ["marketsMenu"]="市場", ["refresh"]="更新", ["tokensRemaining"]="残りトークン: {0}", ["copy"]="座標をコピー", ["copyAll"]="すべてコピー", ["clearMarkets"]="市場を削除", ["clearRealms"]="王国を削除", ["admin"]="管理者アクセス", ["adminOk"]="Admin ✓", ["language"]="言語:", ["lastKingdom"]="最後のK: {0}  •  利用可能: {1}", ["noKingdoms"]="王国: —  •  ゲーム内で王国を開いてください", ["kingdom"]="王国:", ["searchSpeed"]="検索速度:", ["delay"]="待機:", ["scan"]="スキャン", ["stop"]="停止", ["backupMode"]="低速予備モード:", ["columns"]="列", ["rows"]="行", ["step"]="移動 px", ["slowScan"]="低速検索", ["testMarket"]="テスト市場:", ["addTest"]="テスト市場を追加", ["testOnly"]="→ テスト専用", ["colKingdom"]="王国", ["colCoordinates"]="座標", ["colStatus"]="状態", ["colAction"]="操作", ["go"]="移動", ["link"]="リンク", ["statusTest"]="テスト", ["statusReference"]="基準 ✓", ["statusMarket"]="市場 ✓", ["found"]="発見: {0}", ["searching"]="K{0} を検索中…", ["progress"]="検索: {0}/{1}、発見: {2}", ["done"]="完了。K{0} の市場: {1}", ["stopped"]="検索停止。発見: {0}", ["searchErrorTitle"]="市場検索", ["searchError"]="検索を完了できませんでした。", ["selectKingdom"]="王国を選択してください。", ["prepareKingdom"]="K{0} はまだ準備できていません。ゲーム内で一度開いてください。", ["testAdded"]="テスト市場を追加: K:{0} X:{1} Y:{2}", ["clearMarketsAsk"]="発見済みとテスト市場をすべて削除しますか？", ["clearMarketsDone"]="市場一覧を削除しました。", ["clearRealmsAsk"]="保存した王国を削除しますか？", ["clearRealmsDone"]="王国一覧を削除しました。", ["jumping"]="{0} へ移動中…", ["jumpDone"]="マップを {0} へ移動しました", ["jumpErrorTitle"]="市場へ移動", ["jumpError"]="{0} へ移動できませんでした。", ["linkCopied"]="リンクをコピー: {0}", ["copied"]="コピー: {0}", ["copiedAll"]="すべてコピー: {0}", ["bindTitle"]="管理者を連携", ["bindLabel"]="torvelia.today 管理者アカウントの連携コード/トークン:", ["bind"]="連携", ["bindFailed"]="管理者アクセスを確認できませんでした。", ["adminDebug"]="DEBUG build: administrator tools are enabled automatically.", ["initError"]="ブラウザー初期化エラー: {0}", ["loadError"]="Market Finder — 読み込みエラー: {0}", ["gameLoaded"]="Market Finder — ゲーム読み込み完了", ["browserFailure"]="Market Finder — ブラウザーエラー: {0}", ["browserNotReady"]="ブラウザーはまだ準備できていません。", ["noAuthData"]="認証データが見つかりません。", ["authSaved"]="認証データを保存しました。", ["authMissing"]="保存済み認証データが見つかりません。", ["authRestored"]="認証データを復元しました。", ["authError"]="認証エラー: {0}", ["updateAvailableTitle"]="プログラムの更新", ["updateAvailable"]="バージョン {0} を利用できます。今すぐダウンロードしてインストールしますか？", ["updateDownloading"]="更新 {0} をダウンロードしています...", ["updateError"]="更新をインストールできませんでした: {0}"
            },
            ["zh-CN"] = new(StringComparer.OrdinalIgnoreCase) { ["title"]="Market Finder — Markets", ["marketsMenu"]="市场", ["refresh"]="刷新", ["tokensRemaining"]="剩余代币：{0}", ["copy"]="复制坐标", ["copyAll"]="全部复制", ["clearMarkets"]="清除市场", ["clearRealms"]="清除王国", ["admin"]="管理员访问", ["adminOk"]="Admin ✓", ["language"]="语言:", ["lastKingdom"]="最后K: {0}  •  可用: {1}", ["noKingdoms"]="王国: —  •  请在游戏中打开一个王国", ["kingdom"]="王国:", ["searchSpeed"]="搜索速度:", ["delay"]="延迟:", ["scan"]="扫描", ["stop"]="停止", ["backupMode"]="备用慢速模式:", ["columns"]="列", ["rows"]="行", ["step"]="步长 px", ["slowScan"]="慢速搜索", ["testMarket"]="测试市场:", ["addTest"]="添加测试市场", ["testOnly"]="→ 仅用于测试", ["colKingdom"]="王国", ["colCoordinates"]="坐标", ["colStatus"]="状态", ["colAction"]="操作", ["go"]="前往", ["link"]="链接", ["statusTest"]="测试", ["statusReference"]="参考 ✓", ["statusMarket"]="市场 ✓", ["found"]="找到: {0}", ["searching"]="正在搜索 K{0}…", ["progress"]="搜索: {0}/{1}，找到: {2}", ["done"]="完成。K{0} 市场: {1}", ["stopped"]="搜索已停止。找到: {0}", ["searchErrorTitle"]="市场搜索", ["searchError"]="无法完成搜索。", ["selectKingdom"]="请选择王国。", ["prepareKingdom"]="K{0} 尚未准备好。请在游戏中打开该王国一次。", ["testAdded"]="已添加测试市场: K:{0} X:{1} Y:{2}", ["clearMarketsAsk"]="清除所有已找到和测试市场？", ["clearMarketsDone"]="市场列表已清除。", ["clearRealmsAsk"]="清除已保存王国？", ["clearRealmsDone"]="王国列表已清除。", ["jumping"]="正在前往 {0}…", ["jumpDone"]="地图已移动到 {0}", ["jumpErrorTitle"]="前往市场", ["jumpError"]="无法前往 {0}。", ["linkCopied"]="链接已复制: {0}", ["copied"]="已复制: {0}", ["copiedAll"]="已全部复制: {0}", ["bindTitle"]="绑定管理员", ["bindLabel"]="torvelia.today 管理员账户绑定代码/令牌:", ["bind"]="绑定", ["bindFailed"]="无法验证管理员访问权限。", ["adminDebug"]="DEBUG build: administrator tools are enabled automatically.", ["initError"]="浏览器初始化错误: {0}", ["loadError"]="Market Finder — 加载错误: {0}", ["gameLoaded"]="Market Finder — 游戏已加载", ["browserFailure"]="Market Finder — 浏览器错误: {0}", ["browserNotReady"]="浏览器尚未准备好。", ["noAuthData"]="未找到授权数据。", ["authSaved"]="授权数据已保存。", ["authMissing"]="未找到已保存的授权数据。", ["authRestored"]="授权数据已恢复。", ["authError"]="授权错误: {0}", ["updateAvailableTitle"]="程序更新", ["updateAvailable"]="版本 {0} 可用。是否立即下载并安装？", ["updateDownloading"]="正在下载更新 {0}...", ["updateError"]="无法安装更新：{0}"
            },
            ["zh-TW"] = new(StringComparer.OrdinalIgnoreCase) { ["title"]="Market Finder — Markets", ["marketsMenu"]="市場", ["refresh"]="重新整理", ["tokensRemaining"]="剩餘代幣：{0}", ["copy"]="複製座標", ["copyAll"]="全部複製", ["clearMarkets"]="清除市場", ["clearRealms"]="清除王國", ["admin"]="管理員存取", ["adminOk"]="Admin ✓", ["language"]="語言:", ["lastKingdom"]="最後K: {0}  •  可用: {1}", ["noKingdoms"]="王國: —  •  請在遊戲中開啟一個王國", ["kingdom"]="王國:", ["searchSpeed"]="搜尋速度:", ["delay"]="延遲:", ["scan"]="掃描", ["stop"]="停止", ["backupMode"]="備用慢速模式:", ["columns"]="欄", ["rows"]="列", ["step"]="步長 px", ["slowScan"]="慢速搜尋", ["testMarket"]="測試市場:", ["addTest"]="新增測試市場", ["testOnly"]="→ 僅供測試", ["colKingdom"]="王國", ["colCoordinates"]="座標", ["colStatus"]="狀態", ["colAction"]="操作", ["go"]="前往", ["link"]="連結", ["statusTest"]="測試", ["statusReference"]="參考 ✓", ["statusMarket"]="市場 ✓", ["found"]="找到: {0}", ["searching"]="正在搜尋 K{0}…", ["progress"]="搜尋: {0}/{1}，找到: {2}", ["done"]="完成。K{0} 市場: {1}", ["stopped"]="搜尋已停止。找到: {0}", ["searchErrorTitle"]="市場搜尋", ["searchError"]="無法完成搜尋。", ["selectKingdom"]="請選擇王國。", ["prepareKingdom"]="K{0} 尚未準備。請在遊戲中開啟該王國一次。", ["testAdded"]="已新增測試市場: K:{0} X:{1} Y:{2}", ["clearMarketsAsk"]="清除所有已找到及測試市場？", ["clearMarketsDone"]="市場清單已清除。", ["clearRealmsAsk"]="清除已儲存王國？", ["clearRealmsDone"]="王國清單已清除。", ["jumping"]="正在前往 {0}…", ["jumpDone"]="地圖已移動到 {0}", ["jumpErrorTitle"]="前往市場", ["jumpError"]="無法前往 {0}。", ["linkCopied"]="連結已複製: {0}", ["copied"]="已複製: {0}", ["copiedAll"]="已全部複製: {0}", ["bindTitle"]="綁定管理員", ["bindLabel"]="torvelia.today 管理員帳戶綁定代碼/權杖:", ["bind"]="綁定", ["bindFailed"]="無法驗證管理員存取權限。", ["adminDebug"]="DEBUG build: administrator tools are enabled automatically.", ["initError"]="瀏覽器初始化錯誤: {0}", ["loadError"]="Market Finder — 載入錯誤: {0}", ["gameLoaded"]="Market Finder — 遊戲已載入", ["browserFailure"]="Market Finder — 瀏覽器錯誤: {0}", ["browserNotReady"]="瀏覽器尚未準備好。", ["noAuthData"]="找不到授權資料。", ["authSaved"]="授權資料已儲存。", ["authMissing"]="找不到已儲存的授權資料。", ["authRestored"]="授權資料已還原。", ["authError"]="授權錯誤: {0}", ["updateAvailableTitle"]="程式更新", ["updateAvailable"]="版本 {0} 可用。是否立即下載並安裝？", ["updateDownloading"]="正在下載更新 {0}...", ["updateError"]="無法安裝更新：{0}"
            },
            ["ko"] = new(StringComparer.OrdinalIgnoreCase) { ["title"]="Market Finder — Markets", ["marketsMenu"]="시장", ["refresh"]="새로 고침", ["tokensRemaining"]="남은 토큰: {0}", ["copy"]="좌표 복사", ["copyAll"]="모두 복사", ["clearMarkets"]="시장 지우기", ["clearRealms"]="왕국 지우기", ["admin"]="관리자 접근", ["adminOk"]="Admin ✓", ["language"]="언어:", ["lastKingdom"]="마지막 K: {0}  •  사용 가능: {1}", ["noKingdoms"]="왕국: —  •  게임에서 왕국을 열어 주세요", ["kingdom"]="왕국:", ["searchSpeed"]="검색 속도:", ["delay"]="지연:", ["scan"]="스캔", ["stop"]="중지", ["backupMode"]="예비 느린 모드:", ["columns"]="열", ["rows"]="행", ["step"]="간격 px", ["slowScan"]="느린 검색", ["testMarket"]="테스트 시장:", ["addTest"]="테스트 시장 추가", ["testOnly"]="→ 테스트 전용", ["colKingdom"]="왕국", ["colCoordinates"]="좌표", ["colStatus"]="상태", ["colAction"]="작업", ["go"]="이동", ["link"]="링크", ["statusTest"]="테스트", ["statusReference"]="기준 ✓", ["statusMarket"]="시장 ✓", ["found"]="발견: {0}", ["searching"]="K{0} 검색 중…", ["progress"]="검색: {0}/{1}, 발견: {2}", ["done"]="완료. K{0} 시장: {1}", ["stopped"]="검색 중지. 발견: {0}", ["searchErrorTitle"]="시장 검색", ["searchError"]="검색을 완료할 수 없습니다.", ["selectKingdom"]="왕국을 선택하세요.", ["prepareKingdom"]="K{0} 준비가 안 됐습니다. 게임에서 한 번 열어 주세요.", ["testAdded"]="테스트 시장 추가: K:{0} X:{1} Y:{2}", ["clearMarketsAsk"]="발견된 시장과 테스트 시장을 모두 지울까요?", ["clearMarketsDone"]="시장 목록을 지웠습니다.", ["clearRealmsAsk"]="저장된 왕국을 지울까요?", ["clearRealmsDone"]="왕국 목록을 지웠습니다.", ["jumping"]="{0}(으)로 이동 중…", ["jumpDone"]="지도를 {0}(으)로 이동했습니다", ["jumpErrorTitle"]="시장으로 이동", ["jumpError"]="{0}(으)로 이동할 수 없습니다.", ["linkCopied"]="링크 복사됨: {0}", ["copied"]="복사됨: {0}", ["copiedAll"]="모두 복사됨: {0}", ["bindTitle"]="관리자 연결", ["bindLabel"]="torvelia.today 관리자 계정 연결 코드/토큰:", ["bind"]="연결", ["bindFailed"]="관리자 접근 권한을 확인할 수 없습니다.", ["adminDebug"]="DEBUG build: administrator tools are enabled automatically.", ["initError"]="브라우저 초기화 오류: {0}", ["loadError"]="Market Finder — 로딩 오류: {0}", ["gameLoaded"]="Market Finder — 게임 로드 완료", ["browserFailure"]="Market Finder — 브라우저 오류: {0}", ["browserNotReady"]="브라우저가 아직 준비되지 않았습니다.", ["noAuthData"]="인증 데이터를 찾을 수 없습니다.", ["authSaved"]="인증 데이터를 저장했습니다.", ["authMissing"]="저장된 인증 데이터를 찾을 수 없습니다.", ["authRestored"]="인증 데이터를 복원했습니다.", ["authError"]="인증 오류: {0}", ["updateAvailableTitle"]="프로그램 업데이트", ["updateAvailable"]="버전 {0}을(를) 사용할 수 있습니다. 지금 다운로드하여 설치할까요?", ["updateDownloading"]="업데이트 {0} 다운로드 중...", ["updateError"]="업데이트를 설치할 수 없습니다: {0}"
            }
        };

        /// <summary>
        /// Path of the JSON file that every settings method of this instance reads and writes. The
        /// constructor fixes it, and unlike the language code it can differ between instances.
        /// </summary>
        private readonly string settingsPath;
        /// <summary>
        /// Shared active language. It starts null and is set once by the first constructor call.
        /// After that only SetLanguage changes it, and SetLanguage always stores a key present in
        /// data, possibly in the caller's letter case.
        /// </summary>
        private static string currentLanguageCode;

        /// <summary>
        /// Static, argument-less event raised by SetLanguage only when the language really changes,
        /// after the save attempt. Handlers receive no code, so they read LanguageCode or call T
        /// again to rebuild their text. Because the event is static, subscribers stay attached for
        /// the life of the process unless they unsubscribe.
        /// </summary>
        public static event Action LanguageChanged;
        /// <summary>
        /// Returns the shared static list; every instance returns the same object in the same
        /// picker order.
        /// </summary>
        public IReadOnlyList<UiLanguage> Languages => languages;
        /// <summary>
        /// Returns the shared code in the letter case it was stored with. After
        /// SetLanguage("zh-cn") this stays "zh-cn", even though it selects the zh-CN table.
        /// </summary>
        public string LanguageCode => currentLanguageCode;

        /// <summary>
        /// All default instances share one file: it has a fixed name and sits in the application
        /// base directory.
        /// </summary>
        public UiLocalizer()
            : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MarketFinder.settings.json"))
        {
        }

        /// <summary>
        /// Stores the path and, only if no language has been chosen yet in this process,
        /// initializes the shared language. A later instance given a different path still reads and
        /// writes its settings there, but its saved language is ignored because the static code is
        /// already set.
        /// </summary>
        internal UiLocalizer(string customSettingsPath)
        {
            // Must be assigned before the language block, because LoadSavedLanguage reads the file
            // through this path.
            settingsPath = customSettingsPath;

            // True only before the first initialization. Afterwards the code is always a non-blank
            // table key, so this block sets the language once and later constructions skip it.
            if (string.IsNullOrWhiteSpace(currentLanguageCode))
            {
                // A saved "language" value wins over the OS culture; only a missing or JSON-null
                // value falls through to DetectLanguage. A saved empty string is not null, so it
                // skips detection and becomes "en" through the check below.
                currentLanguageCode = LoadSavedLanguage() ?? DetectLanguage();

                // Replaces saved codes that are blank or unknown, so a saved "xx" becomes "en".
                // Detected codes always pass, since DetectLanguage only returns keys of data.
                if (!data.ContainsKey(currentLanguageCode))
                    currentLanguageCode = "en";
            }
        }

        /// <summary>
        /// Looks up key in the active table, then in English, then falls back to the key itself, so
        /// a non-null key never yields null; a null key makes the dictionary lookup throw
        /// ArgumentNullException. With German active, T("found", 3) gives "Gefunden: 3", and
        /// T("noSuchKey") gives "noSuchKey". Placeholders are filled only when arguments are
        /// passed.
        /// </summary>
        public string T(string key, params object[] args)
        {
            // Stays null unless a table holds the key; TryGetValue sets its out argument to null
            // on a miss, so the null check below reliably means not found.
            string text = null;

            // Once any constructor has run, the code names a table, so this lookup normally finds
            // one; a key missing from that table leaves text null.
            if (data.TryGetValue(currentLanguageCode, out var language))
                language.TryGetValue(key, out text);

            // English fallback for keys missing from the active table. When English is already
            // active, this repeats the same lookup and finds nothing new.
            if (text == null && data.TryGetValue("en", out var fallback))
                fallback.TryGetValue(key, out text);

            // Last resort: a missing translation shows as the key, e.g. "clearMarkets", rather
            // than as an empty label or an exception.
            text ??= key;

            // Without arguments the text is returned untouched, so braces such as "{0}" stay
            // literal and formatting cannot fail; a single null argument also arrives as args ==
            // null. With arguments, string.Format uses the current culture for numbers. In
            // English, T("progress", 4, 10, 1) gives "Searching: 4/10, found: 1", while
            // T("progress", 1, 2) throws FormatException because the template needs three values.
            return args == null || args.Length == 0 ? text : string.Format(text, args);
        }

        /// <summary>
        /// Switches the shared language for all instances. Blank or unknown codes become "en", and
        /// a code equal to the current one (ignoring case) does nothing: no save, no event.
        /// Otherwise the code is stored, written to this instance's file when save is true, and
        /// LanguageChanged fires. From "en", SetLanguage("fr") saves and notifies, a later
        /// SetLanguage("FR") returns at once, and SetLanguage("xx") switches back to English.
        /// </summary>
        public void SetLanguage(string code, bool save = true)
        {
            // ContainsKey ignores case, so "DE" is accepted here and keeps that casing.
            if (string.IsNullOrWhiteSpace(code) || !data.ContainsKey(code))
                code = "en";

            // Repeated calls with the same language neither rewrite the file nor raise the event
            // again. A LanguageChanged handler that calls SetLanguage with the current code
            // therefore ends here instead of recursing.
            if (string.Equals(currentLanguageCode, code, StringComparison.OrdinalIgnoreCase))
                return;

            // Assigned before saving and before the event, because SaveLanguage writes this field
            // and handlers read it through LanguageCode or T.
            currentLanguageCode = code;

            // With save false only the in-memory language changes; the file keeps the previous
            // value until SaveLanguage or SaveSearchSettings writes it.
            if (save)
                SaveLanguage();

            // Raised synchronously on the calling thread, even if the save above failed silently;
            // an exception thrown by a handler propagates out of SetLanguage.
            LanguageChanged?.Invoke();
        }

        /// <summary>
        /// Reads the settings file as a JSON object for a single call; nothing is cached, so each
        /// caller sees the file as it is now. A missing file, an unreadable file, invalid JSON or a
        /// root that is not an object all produce an empty JObject instead of an exception.
        /// </summary>
        private JObject LoadSettings()
        {
            // The broad catch covers I/O errors, such as a locked file, as well as parse errors
            // from Json.NET.
            try
            {
                // A missing settings file is the normal first-run case, so it returns an empty
                // object without going through the exception path.
                if (!File.Exists(settingsPath))
                    return new JObject();

                // JObject.Parse also rejects valid JSON whose root is an array or a plain value;
                // that case ends in the catch below.
                return JObject.Parse(File.ReadAllText(settingsPath, Encoding.UTF8));
            }
            catch
            {
                // Callers that save after loading start from this empty object. A file that could
                // not be read or parsed is therefore overwritten with only the keys they set.
                return new JObject();
            }
        }

        /// <summary>
        /// Writes the whole object back as indented UTF-8 JSON. It catches nothing;
        /// SaveSearchSettings and SaveLanguage wrap it, so a failed write is ignored there.
        /// </summary>
        private void SaveSettings(JObject root)
        {
            // File.WriteAllText creates the file if it is absent and truncates it otherwise, so
            // the file ends up holding exactly the serialized root. A missing directory for a
            // custom path makes it throw.
            File.WriteAllText(settingsPath, root.ToString(Newtonsoft.Json.Formatting.Indented), Encoding.UTF8);
        }

        /// <summary>
        /// Returns the saved "language" value, or null when the file or the key is missing; that
        /// null lets the constructor's ?? fall through to DetectLanguage.
        /// </summary>
        private string LoadSavedLanguage()
        {
            // Because LoadSettings does not throw, an unreadable file behaves here like an absent
            // one.
            var root = LoadSettings();
            // Casting a missing token or a JSON null to string yields null. A numeric value
            // converts to its text, e.g. 5 becomes "5", which the constructor then rejects as
            // unknown and replaces with "en".
            return (string)root["language"];
        }

        /// <summary>
        /// Reads one string setting. It returns fallback when the key is missing, null, empty or
        /// whitespace, or when the value cannot be cast to a string, such as a nested object. Every
        /// call re-reads and re-parses the file.
        /// </summary>
        internal string LoadSetting(string key, string fallback)
        {
            // LoadSettings only guards the read, so this try is what catches a failing cast below
            // for arrays or objects.
            try
            {
                // Indexing a JObject with an absent key returns null rather than throwing, and the
                // string cast keeps that null.
                var value = (string)LoadSettings()[key];
                // Whitespace-only values count as absent, so "  " gives the fallback. Any other
                // value is returned as stored, without trimming.
                return string.IsNullOrWhiteSpace(value) ? fallback : value;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Reads an integer setting and clamps it into the range from minimum to maximum. Missing
        /// or JSON-null values return fallback unclamped, and values that cannot convert to int
        /// also return fallback. With minimum 1 and maximum 10, a stored 25 gives 10, -3 gives 1
        /// and 7 gives 7.
        /// </summary>
        internal int LoadSetting(string key, int fallback, int minimum, int maximum)
        {
            // Catches cast failures, such as an object or non-numeric text stored under the key.
            try
            {
                // A missing key gives a null token, which the nullable cast turns into null; a
                // plain int cast would throw instead.
                var value = (int?)LoadSettings()[key];
                // The caller's fallback is returned as is, even if it lies outside minimum and
                // maximum.
                if (!value.HasValue) return fallback;
                // Min is applied before Max, so when minimum exceeds maximum the result is always
                // minimum. With minimum 5, maximum 2 and a stored 3, Min gives 2 and Max then
                // gives 5.
                return Math.Max(minimum, Math.Min(maximum, value.Value));
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Saves the search choices together with the current language in one read-modify-write,
        /// keeping any other keys already in the file. Failures are swallowed, so the caller gets
        /// no sign that nothing was saved.
        /// </summary>
        internal void SaveSearchSettings(string kingdom, int searchSpeed, int searchDelay)
        {
            // Catches write errors from SaveSettings; LoadSettings itself does not throw.
            try
            {
                // Loading first keeps keys this method does not set, as long as the file parses;
                // if it does not, they are lost as described for LoadSettings.
                var root = LoadSettings();
                // Writing the language here too means a language set with save false is persisted
                // the next time search settings are saved.
                root["language"] = currentLanguageCode;
                // A null kingdom is stored as an empty string, which the string LoadSetting later
                // treats as absent, returning its fallback.
                root["marketKingdom"] = kingdom ?? string.Empty;
                // Stored as a JSON number without clamping; the int overload of LoadSetting
                // applies the caller's range when reading it back.
                root["marketSearchSpeed"] = searchSpeed;
                // Like the speed, the delay is saved raw and clamped only when loaded.
                root["marketSearchDelay"] = searchDelay;
                // All four keys go out in a single write of the whole object.
                SaveSettings(root);
            }
            catch { }
        }

        /// <summary>
        /// Writes only the language key into the existing settings and leaves search settings
        /// untouched. Any failure is ignored, so SetLanguage still switches the language in memory
        /// and raises its event.
        /// </summary>
        private void SaveLanguage()
        {
            // A failed write here leaves the previously saved language on disk, while the
            // in-memory code has already changed.
            try
            {
                // Uses the same read-modify-write pattern as SaveSearchSettings, so the two
                // methods can run in either order without erasing each other's keys.
                var root = LoadSettings();
                // Stores whatever casing SetLanguage kept; the table lookup ignores case, so the
                // value is accepted on the next start.
                root["language"] = currentLanguageCode;
                // A write failure here, such as a missing directory for a custom path, lands in
                // the empty catch below.
                SaveSettings(root);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps the OS UI culture to a table code when no choice is saved. It matches most
        /// languages by their two-letter ISO code and uses the full culture name only to split
        /// Chinese. Each possible return value is a key of data, and every language without its own
        /// table, English included, yields "en".
        /// </summary>
        private static string DetectLanguage()
        {
            // Name is the culture tag, such as "pt-PT" or "zh-Hant-TW"; for the invariant culture
            // it is empty.
            var culture = CultureInfo.CurrentUICulture.Name ?? "";

            // Lower-cased once so that the Chinese region and script checks below can use plain
            // substring matches.
            string lower = culture.ToLowerInvariant();
            // Two-letter language code, e.g. "de" for de-AT. The invariant culture reports "iv",
            // which matches nothing here and ends at "en".
            string iso = (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName ?? "").ToLowerInvariant();

            // Each check maps one language code to its table regardless of region, so de-CH and
            // de-AT both get the German table.
            if (iso == "id") return "id";
            if (iso == "de") return "de";
            if (iso == "es") return "es";
            if (iso == "fr") return "fr";
            if (iso == "it") return "it";
            if (iso == "nl") return "nl";
            // All three Norwegian codes share the single "no" table: "nb" for Bokmål, "nn" for
            // Nynorsk, and "no" itself.
            if (iso == "no" || iso == "nb" || iso == "nn") return "no";
            if (iso == "pl") return "pl";
            // Every Portuguese culture, including pt-PT, gets the Brazilian table, since it is the
            // only Portuguese one.
            if (iso == "pt") return "pt-BR";
            if (iso == "sv") return "sv";
            if (iso == "tr") return "tr";
            if (iso == "ru") return "ru";
            if (iso == "ar") return "ar";
            if (iso == "ja") return "ja";
            if (iso == "ko") return "ko";

            // Chinese needs the full culture name because both Chinese tables share the language
            // code "zh".
            if (iso == "zh")
            {
                // The region tags tw, hk and mo, or the script tag hant, select Traditional
                // Chinese: "zh-TW", "zh-HK" and "zh-Hant-SG" give zh-TW, while "zh-CN", "zh-SG"
                // and "zh-Hans" give zh-CN.
                if (lower.Contains("tw") || lower.Contains("hk") || lower.Contains("mo") || lower.Contains("hant"))
                    return "zh-TW";

                // Simplified Chinese is the default for any other Chinese culture, including plain
                // "zh".
                return "zh-CN";
            }

            // Reached by English cultures and by every language without a table of its own, such
            // as "fi" or "cs".
            return "en";
        }
    }

    /// <summary>
    /// One entry of the language list; the language ComboBox shows its name.
    /// </summary>
    internal sealed record UiLanguage(string Code, string Name)
    {
        /// <summary>
        /// Makes controls that display items through ToString show the native name, e.g. "Deutsch",
        /// while Code still holds the value to pass to SetLanguage. Record equality compares both
        /// Code and Name.
        /// </summary>
        public override string ToString() => Name;
    }
}
