/*
 * Supplies the GUI's translated strings for three built-in languages, keyed by dotted names such
 * as "menu.file". The constructor picks French and loads it. SetLanguage loads another table
 * first, then records the code and raises LanguageChanged, so handlers already see the new
 * strings. LoadLanguage reads one JSON file per language from a folder under the local application
 * data directory. When that file is missing, CreateDefaultTranslations takes the matching
 * hard-coded table, makes it current and writes it out, so later loads read it from disk.
 * Translate and the indexer look keys up in the one current table and fall back to a default or to
 * the key itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Serilog;

namespace AudioLogger.GUI.Services
{
    public class LocalizationService
    {
        /// <summary>
        /// Folder that holds one "&lt;code&gt;.json" file per language, fixed at construction;
        /// LoadLanguage and CreateDefaultTranslations both build their file paths from it.
        /// </summary>
        private readonly string _localizationPath;
        /// <summary>
        /// The only table Translate reads. It is replaced as a whole and never merged, so keys
        /// missing from a loaded file are not filled in from the built-in tables.
        /// </summary>
        private Dictionary<string, string> _currentTranslations;
        /// <summary>
        /// Code of the last table requested through SetLanguage, starting at "fr". LoadLanguage
        /// catches its own errors, so the code is recorded even when the table came back empty.
        /// </summary>
        private string _currentLanguage;

        /// <summary>
        /// Raised with no arguments after a language change; subscribers read CurrentLanguage or
        /// call Translate to refresh their text. It is not raised when SetLanguage gets the code
        /// already in use.
        /// </summary>
        public event Action? LanguageChanged;

        /// <summary>
        /// Builds the folder path, makes sure the folder exists and loads the French table, so
        /// Translate works as soon as the object exists.
        /// </summary>
        public LocalizationService()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // With the usual Windows profile layout this resolves to
            // %LOCALAPPDATA%\AudioLogger\Localization, a per-user folder.
            _localizationPath = Path.Combine(appData, "AudioLogger", "Localization");
            _currentTranslations = new Dictionary<string, string>();
            _currentLanguage = "fr";

            // Creating the folder here lets CreateDefaultTranslations write its first file without
            // creating directories itself.
            if (!Directory.Exists(_localizationPath))
            {
                Directory.CreateDirectory(_localizationPath);
            }

            // On a first run there is no fr.json, so the French table is taken from the code and
            // written to that folder.
            LoadLanguage(_currentLanguage);
        }

        public string CurrentLanguage => _currentLanguage;

        /// <summary>
        /// A new array is returned on each call, so a caller that changes it does not affect later
        /// callers. The codes match the cases CreateDefaultTranslations knows; SetLanguage does not
        /// check against this list.
        /// </summary>
        public string[] AvailableLanguages => new[] { "fr", "en", "de" };

        public void SetLanguage(string languageCode)
        {
            // Asking for the current code does nothing: there is no reload, no event and no log
            // entry.
            if (_currentLanguage == languageCode)
                return;

            // Loading comes before the code is stored and before the event is raised, so a handler
            // that calls Translate already gets the new table.
            LoadLanguage(languageCode);
            _currentLanguage = languageCode;
            // The null-conditional call means nothing runs when there are no subscribers.
            LanguageChanged?.Invoke();
            Log.Information("Langue changée: {Language}", languageCode);
        }

        /// <summary>
        /// Replaces the current table from "&lt;code&gt;.json", or from the built-in table when the
        /// file is missing. Every failure is caught, logged and leaves an empty table, so callers
        /// never see an exception.
        /// </summary>
        private void LoadLanguage(string languageCode)
        {
            try
            {
                // For example, "de" gives ...\Localization\de.json.
                var filePath = Path.Combine(_localizationPath, $"{languageCode}.json");
                if (File.Exists(filePath))
                {
                    var json = File.ReadAllText(filePath);
                    // A file whose content is the literal null deserializes to null and yields an
                    // empty table instead. A file that is not a flat object of string values
                    // throws and ends in the catch below.
                    _currentTranslations = JsonSerializer.Deserialize<Dictionary<string, string>>(json) 
                        ?? new Dictionary<string, string>();
                }
                else
                {
                    // Only a missing file brings in the built-in table; an existing file is used
                    // as it is, even if it lacks keys.
                    CreateDefaultTranslations(languageCode);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erreur lors du chargement de la langue {Language}", languageCode);
                // With an empty table every Translate call returns its default value or the key
                // itself, so the UI shows raw keys such as "menu.file" instead of failing.
                _currentTranslations = new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Looks the key up in the current table. With French loaded, "menu.file" gives "Fichier".
        /// A missing "x.y" with default "Z" gives "Z", and without a default it gives "x.y".
        /// </summary>
        public string Translate(string key, string? defaultValue = null)
        {
            return _currentTranslations.TryGetValue(key, out var value) ? value : (defaultValue ?? key);
        }

        /// <summary>
        /// Same lookup with no default, so a missing key comes back as itself.
        /// </summary>
        public string this[string key] => Translate(key);

        /// <summary>
        /// Picks the hard-coded table for the code, makes it current, then tries to save it as
        /// "&lt;code&gt;.json" for later loads.
        /// </summary>
        private void CreateDefaultTranslations(string languageCode)
        {
            // Any code without its own case, for example "it", gets the French table. That table
            // is written to it.json, so later loads of "it" read French from disk.
            var translations = languageCode switch
            {
                "fr" => GetFrenchTranslations(),
                "en" => GetEnglishTranslations(),
                "de" => GetGermanTranslations(),
                _ => GetFrenchTranslations()
            };

            // The built-in table is used even if the file cannot be written.
            _currentTranslations = translations;
            try
            {
                var filePath = Path.Combine(_localizationPath, $"{languageCode}.json");
                var json = JsonSerializer.Serialize(translations, new JsonSerializerOptions
                { 
                    WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                });
                // Overwrites any file at that path; this runs only when LoadLanguage found no file
                // there.
                File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                // A failed write is only logged; the in-memory table set above stays current.
                Log.Error(ex, "Erreur lors de la création des traductions par défaut");
            }
        }

        /// <summary>
        /// Returns a fresh dictionary on each call, so the service owns it outright and shares it
        /// with no other holder. Keys are grouped by screen prefix: menu, tab, streams, recordings,
        /// config, web, edit, status, msg and lang.
        /// </summary>
        private Dictionary<string, string> GetFrenchTranslations()
        {
            return new Dictionary<string, string>
            {
                // Menus
                { "menu.file", "Fichier" },
                { "menu.settings", "Paramètres" },
                { "menu.help", "Aide" },
                { "menu.quit", "Quitter" },
                
                // Tabs
                { "tab.streams", "Flux Audio" },
                { "tab.recordings", "Enregistrements" },
                { "tab.config", "Configuration" },
                
                // Streams Tab
                { "streams.title", "Gestion des flux audio" },
                { "streams.add", "Ajouter un flux" },
                { "streams.edit", "Éditer" },
                { "streams.delete", "Supprimer" },
                { "streams.start", "Démarrer" },
                { "streams.stop", "Arrêter" },
                { "streams.start_all", "Démarrer tous" },
                { "streams.stop_all", "Arrêter tous" },
                { "streams.name", "Nom" },
                { "streams.type", "Type" },
                { "streams.status", "État" },
                { "streams.file", "Fichier actuel" },
                { "streams.confirm_delete", "Êtes-vous sûr de vouloir supprimer ce flux ?" },
                
                // Recordings Tab
                { "recordings.title", "Enregistrements" },
                { "recordings.date", "Date" },
                { "recordings.duration", "Durée" },
                { "recordings.size", "Taille" },
                { "recordings.play", "Lire" },
                { "recordings.open_folder", "Ouvrir le dossier" },
                { "recordings.delete", "Supprimer" },
                
                // Config Tab
                { "config.title", "Configuration générale" },
                { "config.base_folder", "Dossier de base" },
                { "config.browse", "Parcourir..." },
                { "config.cleanup", "Nettoyage automatique" },
                { "config.cleanup_days", "Conserver (jours)" },
                { "config.auto_start", "Démarrer automatiquement au lancement" },
                { "config.auto_start_web", "Démarrer le serveur web automatiquement" },
                { "config.web_port", "Port du serveur web" },
                { "config.websocket_port", "Port WebSocket" },
                { "config.save", "Enregistrer" },
                { "config.language", "Langue" },
                { "config.passwords", "Mots de passe" },
                { "config.admin_password", "Mot de passe admin" },
                { "config.user_password", "Mot de passe utilisateur" },
                { "config.change_password", "Changer les mots de passe" },
                
                // Web Server
                { "web.title", "Serveur Web / Dashboard" },
                { "web.status", "État du serveur" },
                { "web.start", "Démarrer le serveur" },
                { "web.stop", "Arrêter le serveur" },
                { "web.open_dashboard", "Ouvrir le Dashboard" },
                { "web.running", "En cours d'exécution" },
                { "web.stopped", "Arrêté" },
                
                // Stream Editor
                { "edit.title", "Édition de flux audio" },
                { "edit.name", "Nom du flux" },
                { "edit.source_type", "Type de source" },
                { "edit.sound_card", "Carte son" },
                { "edit.http_stream", "Flux HTTP/Icecast" },
                { "edit.device", "Périphérique" },
                { "edit.url", "URL du flux" },
                { "edit.format", "Format" },
                { "edit.bitrate", "Bitrate (kbps)" },
                { "edit.duration", "Durée d'enregistrement (minutes)" },
                { "edit.output_dir", "Dossier de sortie (optionnel)" },
                { "edit.enabled", "Flux activé" },
                { "edit.auto_reconnect", "Reconnexion automatique" },
                { "edit.save", "Enregistrer" },
                { "edit.cancel", "Annuler" },
                
                // Status
                { "status.recording", "En cours" },
                { "status.stopped", "Arrêté" },
                { "status.error", "Erreur" },
                { "status.starting", "Démarrage..." },
                { "status.stopping", "Arrêt..." },
                
                // Messages
                { "msg.saved", "Configuration sauvegardée" },
                { "msg.error", "Erreur" },
                { "msg.confirm", "Confirmer" },
                { "msg.cancel", "Annuler" },
                { "msg.yes", "Oui" },
                { "msg.no", "Non" },
                { "msg.ok", "OK" },
                { "msg.restart_required", "Veuillez redémarrer l'application pour appliquer la nouvelle langue." },
                
                // Languages
                { "lang.french", "Français" },
                { "lang.english", "English" },
                { "lang.german", "Deutsch" }
            };
        }

        /// <summary>
        /// English values for the same keys as the French table. A key present in one table but
        /// missing from another would show as the raw key in that language.
        /// </summary>
        private Dictionary<string, string> GetEnglishTranslations()
        {
            return new Dictionary<string, string>
            {
                // Menus
                { "menu.file", "File" },
                { "menu.settings", "Settings" },
                { "menu.help", "Help" },
                { "menu.quit", "Quit" },
                
                // Tabs
                { "tab.streams", "Audio Streams" },
                { "tab.recordings", "Recordings" },
                { "tab.config", "Configuration" },
                
                // Streams Tab
                { "streams.title", "Audio Streams Management" },
                { "streams.add", "Add Stream" },
                { "streams.edit", "Edit" },
                { "streams.delete", "Delete" },
                { "streams.start", "Start" },
                { "streams.stop", "Stop" },
                { "streams.start_all", "Start All" },
                { "streams.stop_all", "Stop All" },
                { "streams.name", "Name" },
                { "streams.type", "Type" },
                { "streams.status", "Status" },
                { "streams.file", "Current File" },
                { "streams.confirm_delete", "Are you sure you want to delete this stream?" },
                
                // Recordings Tab
                { "recordings.title", "Recordings" },
                { "recordings.date", "Date" },
                { "recordings.duration", "Duration" },
                { "recordings.size", "Size" },
                { "recordings.play", "Play" },
                { "recordings.open_folder", "Open Folder" },
                { "recordings.delete", "Delete" },
                
                // Config Tab
                { "config.title", "General Configuration" },
                { "config.base_folder", "Base Folder" },
                { "config.browse", "Browse..." },
                { "config.cleanup", "Automatic Cleanup" },
                { "config.cleanup_days", "Keep (days)" },
                { "config.auto_start", "Start automatically on launch" },
                { "config.auto_start_web", "Start web server automatically" },
                { "config.web_port", "Web Server Port" },
                { "config.websocket_port", "WebSocket Port" },
                { "config.save", "Save" },
                { "config.language", "Language" },
                { "config.passwords", "Passwords" },
                { "config.admin_password", "Admin Password" },
                { "config.user_password", "User Password" },
                { "config.change_password", "Change Passwords" },
                
                // Web Server
                { "web.title", "Web Server / Dashboard" },
                { "web.status", "Server Status" },
                { "web.start", "Start Server" },
                { "web.stop", "Stop Server" },
                { "web.open_dashboard", "Open Dashboard" },
                { "web.running", "Running" },
                { "web.stopped", "Stopped" },
                
                // Stream Editor
                { "edit.title", "Audio Stream Editor" },
                { "edit.name", "Stream Name" },
                { "edit.source_type", "Source Type" },
                { "edit.sound_card", "Sound Card" },
                { "edit.http_stream", "HTTP/Icecast Stream" },
                { "edit.device", "Device" },
                { "edit.url", "Stream URL" },
                { "edit.format", "Format" },
                { "edit.bitrate", "Bitrate (kbps)" },
                { "edit.duration", "Recording Duration (minutes)" },
                { "edit.output_dir", "Output Directory (optional)" },
                { "edit.enabled", "Stream Enabled" },
                { "edit.auto_reconnect", "Auto Reconnect" },
                { "edit.save", "Save" },
                { "edit.cancel", "Cancel" },
                
                // Status
                { "status.recording", "Recording" },
                { "status.stopped", "Stopped" },
                { "status.error", "Error" },
                { "status.starting", "Starting..." },
                { "status.stopping", "Stopping..." },
                
                // Messages
                { "msg.saved", "Configuration saved" },
                { "msg.error", "Error" },
                { "msg.confirm", "Confirm" },
                { "msg.cancel", "Cancel" },
                { "msg.yes", "Yes" },
                { "msg.no", "No" },
                { "msg.ok", "OK" },
                { "msg.restart_required", "Please restart the application to apply the new language." },
                
                // Languages
                { "lang.french", "Français" },
                { "lang.english", "English" },
                { "lang.german", "Deutsch" }
            };
        }

        /// <summary>
        /// German values for the same keys. Letters such as "ö" and "ß" are written literally to
        /// de.json because of the relaxed encoder.
        /// </summary>
        private Dictionary<string, string> GetGermanTranslations()
        {
            return new Dictionary<string, string>
            {
                // Menus
                { "menu.file", "Datei" },
                { "menu.settings", "Einstellungen" },
                { "menu.help", "Hilfe" },
                { "menu.quit", "Beenden" },
                
                // Tabs
                { "tab.streams", "Audio-Streams" },
                { "tab.recordings", "Aufnahmen" },
                { "tab.config", "Konfiguration" },
                
                // Streams Tab
                { "streams.title", "Audio-Stream-Verwaltung" },
                { "streams.add", "Stream hinzufügen" },
                { "streams.edit", "Bearbeiten" },
                { "streams.delete", "Löschen" },
                { "streams.start", "Starten" },
                { "streams.stop", "Stoppen" },
                { "streams.start_all", "Alle starten" },
                { "streams.stop_all", "Alle stoppen" },
                { "streams.name", "Name" },
                { "streams.type", "Typ" },
                { "streams.status", "Status" },
                { "streams.file", "Aktuelle Datei" },
                { "streams.confirm_delete", "Möchten Sie diesen Stream wirklich löschen?" },
                
                // Recordings Tab
                { "recordings.title", "Aufnahmen" },
                { "recordings.date", "Datum" },
                { "recordings.duration", "Dauer" },
                { "recordings.size", "Größe" },
                { "recordings.play", "Abspielen" },
                { "recordings.open_folder", "Ordner öffnen" },
                { "recordings.delete", "Löschen" },
                
                // Config Tab
                { "config.title", "Allgemeine Konfiguration" },
                { "config.base_folder", "Basisordner" },
                { "config.browse", "Durchsuchen..." },
                { "config.cleanup", "Automatische Bereinigung" },
                { "config.cleanup_days", "Aufbewahren (Tage)" },
                { "config.auto_start", "Automatisch beim Start starten" },
                { "config.auto_start_web", "Webserver automatisch starten" },
                { "config.web_port", "Webserver-Port" },
                { "config.websocket_port", "WebSocket-Port" },
                { "config.save", "Speichern" },
                { "config.language", "Sprache" },
                { "config.passwords", "Passwörter" },
                { "config.admin_password", "Admin-Passwort" },
                { "config.user_password", "Benutzerpasswort" },
                { "config.change_password", "Passwörter ändern" },
                
                // Web Server
                { "web.title", "Webserver / Dashboard" },
                { "web.status", "Serverstatus" },
                { "web.start", "Server starten" },
                { "web.stop", "Server stoppen" },
                { "web.open_dashboard", "Dashboard öffnen" },
                { "web.running", "Läuft" },
                { "web.stopped", "Gestoppt" },
                
                // Stream Editor
                { "edit.title", "Audio-Stream-Editor" },
                { "edit.name", "Stream-Name" },
                { "edit.source_type", "Quellentyp" },
                { "edit.sound_card", "Soundkarte" },
                { "edit.http_stream", "HTTP/Icecast-Stream" },
                { "edit.device", "Gerät" },
                { "edit.url", "Stream-URL" },
                { "edit.format", "Format" },
                { "edit.bitrate", "Bitrate (kbps)" },
                { "edit.duration", "Aufnahmedauer (Minuten)" },
                { "edit.output_dir", "Ausgabeverzeichnis (optional)" },
                { "edit.enabled", "Stream aktiviert" },
                { "edit.auto_reconnect", "Automatisch wiederverbinden" },
                { "edit.save", "Speichern" },
                { "edit.cancel", "Abbrechen" },
                
                // Status
                { "status.recording", "Aufnahme" },
                { "status.stopped", "Gestoppt" },
                { "status.error", "Fehler" },
                { "status.starting", "Startet..." },
                { "status.stopping", "Stoppt..." },
                
                // Messages
                { "msg.saved", "Konfiguration gespeichert" },
                { "msg.error", "Fehler" },
                { "msg.confirm", "Bestätigen" },
                { "msg.cancel", "Abbrechen" },
                { "msg.yes", "Ja" },
                { "msg.no", "Nein" },
                { "msg.ok", "OK" },
                { "msg.restart_required", "Bitte starten Sie die Anwendung neu, um die neue Sprache anzuwenden." },
                
                // Languages
                { "lang.french", "Français" },
                { "lang.english", "English" },
                { "lang.german", "Deutsch" }
            };
        }
    }
}
