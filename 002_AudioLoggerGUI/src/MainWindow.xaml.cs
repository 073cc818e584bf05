/*
 * Runs the main window of a desktop audio-recording controller. InitializeServices builds the
 * configuration, recording, cleanup, status-sync, command-queue, config-watcher, user and license
 * services over JSON files in LocalApplicationData\AudioLogger; the same file paths are later
 * passed to a child web server process. The constructor must run InitializeServices first, because
 * the configuration load, license display and refresh timer all read the service fields. A
 * thread-pool timer and the recording and config-watcher events drive RefreshStreamsList, always
 * marshalled to the dispatcher. Closing the window only hides it while _exiting is false;
 * CleanupAndExit sets that flag, stops the server, the streams and the services, then shuts the
 * application down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AudioLogger.Core.Services;
using AudioLogger.Core.Models;
using AudioLogger.GUI.Services;
using Serilog;

namespace AudioLogger.GUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// InitializeServices assigns the service fields, and the constructor runs it before any
        /// other method, so handlers use them without null checks; CleanupAndExit disposes the ones
        /// that own background work.
        /// </summary>
        private ConfigurationService _configService;
        private AudioRecordingService _recordingService;
        private CleanupService _cleanupService;
        private StatusSyncService _statusSyncService;
        private CommandQueueService _commandQueueService;
        private ConfigWatcherService _configWatcherService;
        private UserService _userService;
        private LocalizationService _localizationService;
        private LicenseService _licenseService;
        /// <summary>
        /// A thread-pool timer whose callback only queues work on the dispatcher. It is created
        /// once in StartUpdateTimer and disposed in CleanupAndExit.
        /// </summary>
        private System.Threading.Timer? _updateTimer;
        /// <summary>
        /// Null while no server started from this window is running. StartServer_Click sets it;
        /// StopServer_Click and CleanupAndExit kill it, dispose it and clear it.
        /// </summary>
        private Process? _webServerProcess;
        /// <summary>
        /// Stays false until CleanupAndExit runs. OnClosing reads it to choose between hiding the
        /// window and letting it close.
        /// </summary>
        private bool _exiting;
        /// <summary>
        /// The per-user Run key. A value named AudioLogger under it means the program starts with
        /// Windows; LoadConfiguration reads it and SaveConfig_Click writes or deletes it.
        /// </summary>
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public MainWindow()
        {
            InitializeComponent();

            // Ensure window is visible and focusable when opened from tray
            this.Visibility = Visibility.Visible;
            this.ShowInTaskbar = true;
            this.WindowState = WindowState.Normal;
            // Setting Topmost to true and straight back to false raises the window above others
            // without leaving it pinned on top. Exceptions are swallowed, so a failed activation
            // never stops the window from loading.
            this.Loaded += (_, __) =>
            {
                try
                {
                    // Bring to front
                    this.Topmost = true;
                    this.Topmost = false;
                    this.Show();
                    this.Activate();
                    this.Focus();
                }
                catch { }
            };

            // The order matters: the three calls after InitializeServices dereference the fields
            // it assigns, and would throw if run before it.
            InitializeServices();
            LoadConfiguration();
            UpdateLicenseStatus();
            StartUpdateTimer();
            
            // Vérifier les mises à jour au démarrage
            CheckForUpdates();

            // CheckForUpdates above is async void, so it returns here at its first await and the
            // constructor never waits on the network. The web server start is only queued here,
            // not run.
            CheckAutoStartWebServer();
        }

        /// <summary>
        /// Creates the shared folder, installs the global Serilog logger and builds the services
        /// over the shared JSON files. It then subscribes this window to the recording and
        /// config-watcher events.
        /// </summary>
        private void InitializeServices()
        {
            // Créer le dossier de logs si nécessaire
            var appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AudioLogger");
            // The shared folder must exist before the logs subfolder and before the services that
            // use config.json, status.json, commands.json and users.json inside it.
            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }
            
            // Configurer Serilog pour la GUI avec TextBox
            var logsPath = Path.Combine(appDataPath, "logs");
            if (!Directory.Exists(logsPath))
            {
                Directory.CreateDirectory(logsPath);
            }
            
            // Log.Logger is static, so any code that logs through Log writes to the console, to a
            // daily file and to this window's sink. The file sink keeps 31 daily files, and each
            // is capped at 1024*1024*1024 = 1,073,741,824 bytes.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.File(
                    Path.Combine(logsPath, "gui.log"),
                    rollingInterval: RollingInterval.Day,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    retainedFileCountLimit: 31,
                    fileSizeLimitBytes: 1024 * 1024 * 1024) // 1 GB
                .WriteTo.Sink(new TextBoxLogSink(this))
                .CreateLogger();

            // Initialiser le service de localisation
            _localizationService = new LocalizationService();

            // Utiliser le même fichier de configuration que le service Windows et l'application Web
            // pour garantir la synchronisation des configurations
            var sharedConfigPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AudioLogger",
                "config.json");
            
            // Chemin partagé pour le fichier de statut (communication inter-processus)
            var sharedStatusPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AudioLogger",
                "status.json");

            // Chemin partagé pour le fichier de commandes (communication inter-processus)
            var sharedCommandsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AudioLogger",
                "commands.json");

            // The license service is created before the recording service, which receives it to
            // check limits when a stream starts.
            _configService = new ConfigurationService(sharedConfigPath);
            _licenseService = new LicenseService("https://api.licensing.example", ""); // N'utilise plus HWID
            // StatusSyncService and AudioRecordingService receive the one LicenseService instance
            // held in _licenseService, and the License tab also reads that instance.
            _recordingService = new AudioRecordingService(_configService, _licenseService);
            _cleanupService = new CleanupService(_configService);
            // The cleanup service starts at construction and runs until CleanupAndExit disposes
            // it.
            _cleanupService.Start();
            
            // Initialiser la synchronisation d'état (écriture seule - GUI)
            _statusSyncService = new StatusSyncService(_recordingService, sharedStatusPath, _licenseService);
            
            // Initialiser la file de commandes inter-processus (écoute seule - GUI)
            _commandQueueService = new CommandQueueService(_recordingService, sharedCommandsPath);
            
            // Initialiser la surveillance du fichier de configuration (pour changements externes)
            _configWatcherService = new ConfigWatcherService(_configService, sharedConfigPath);

            // Initialiser le service utilisateur
            var sharedUsersPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AudioLogger",
                "users.json");
            // This is the same users.json path that StartServer_Click passes to the web server as
            // --users-file. The password changes made in this window therefore go to the file the
            // server is pointed at.
            _userService = new UserService(sharedUsersPath);

            // Événements du service d'enregistrement
            _recordingService.StatusChanged += OnStatusChanged;
            // The handlers below that touch controls go through Dispatcher.Invoke, so these events
            // may be raised from any thread.
            _recordingService.RecordingCompleted += OnRecordingCompleted;
            _recordingService.ErrorOccurred += OnErrorOccurred;
            
            // Événements de surveillance config
            _configWatcherService.ConfigurationChanged += OnConfigurationChanged;

            Log.Information("Services initialisés (avec synchronisation d'état, file de commandes, surveillance config et licence)");
        }

        /// <summary>
        /// Copies the saved settings into the Settings tab controls once, at startup. The controls
        /// keep those values until the user edits them or SaveConfig_Click writes them back.
        /// </summary>
        private void LoadConfiguration()
        {
            var config = _configService.GetConfiguration();
            
            TxtBasePath.Text = config.AppSettings.BasePath;
            TxtRetentionDays.Text = config.AppSettings.RetentionDays.ToString();
            TxtWebPort.Text = config.WebServer.Port.ToString();
            TxtWsPort.Text = config.WebSocket.Port.ToString();
            ChkAutoCleanup.IsChecked = config.AppSettings.EnableAutoCleanup;
            ChkAutoStartWebServer.IsChecked = config.AppSettings.AutoStartWebServer;

            // « Démarrer avec Windows » : le programme est-il dans la clé Run de l'utilisateur ?
            using (var runKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKeyPath))
            {
                // OpenSubKey returns null when the key is missing, and the ?. then leaves the box
                // unchecked. Only the presence of the value is tested, not the path it holds.
                ChkAutoStart.IsChecked = runKey?.GetValue("AudioLogger") != null;
            }
            
            RefreshStreamsList();
        }

        /// <summary>
        /// Reads AutoStartWebServer from the saved configuration, not from the checkbox, so this
        /// only follows what was last saved.
        /// </summary>
        private void CheckAutoStartWebServer()
        {
            var config = _configService.GetConfiguration();
            if (config.AppSettings.AutoStartWebServer)
            {
                Log.Information("Démarrage automatique du serveur Web");
                // Démarrer le serveur après que la fenêtre soit chargée
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // ApplicationIdle defers this callback until the dispatcher has done its
                    // higher-priority work, such as loading and rendering the window. It then
                    // waits one more second before starting the server.
                    Thread.Sleep(1000); // Attendre 1 seconde que tout soit initialisé
                    // Calls the button handler directly, so the buttons, the status texts and the
                    // log end up the same as after a manual click.
                    StartServer_Click(this, new RoutedEventArgs());
                }), DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Joins the configured streams to the live statuses and shows the result in the grid and
        /// the active-stream counter. It runs from the timer, from events and from handlers, and
        /// always on the UI thread.
        /// </summary>
        private void RefreshStreamsList()
        {
            try
            {
                // Guards against a call made before InitializeServices has assigned the services;
                // in that case nothing is shown.
                if (_configService == null || _recordingService == null)
                {
                    return;
                }

                var streams = _configService.GetAllAudioStreams();
                // A null stream list or status list becomes an empty list, so the projection and
                // Count below still work. The grid is then empty and the counter reads 0.
                if (streams == null)
                {
                    streams = new List<AudioStreamConfig>();
                }
                
                // Each configured stream takes the State of the first status whose StreamId
                // matches it, and shows "Arrêté" when none matches. Example: streams A and B with
                // one status A=Recording give the rows Recording and Arrêté, and the counter reads
                // 1. The counter counts statuses, not grid rows.
                var statuses = _recordingService.GetAllStatuses();
                if (statuses == null)
                {
                    statuses = new List<AudioStreamStatus>();
                }
                
                // Créer une collection de données pour le DataGrid
                var streamsData = streams.Select(s => new
                {
                    Id = s.Id,
                    Name = s.Name,
                    SourceType = s.SourceType,
                    Format = s.Format,
                    Status = statuses.FirstOrDefault(st => st.StreamId == s.Id)?.State.ToString() ?? "Arrêté"
                }).ToList();
                
                // Charger les streams dans le DataGrid
                if (StreamsDataGrid != null)
                {
                    // Ne pas rafraîchir si l'utilisateur est en train de sélectionner/éditer
                    if (!StreamsDataGrid.IsKeyboardFocusWithin && !StreamsDataGrid.IsMouseOver)
                    {
                        // A new ItemsSource resets the selection and rebuilds the rows, so the
                        // refresh is skipped while the keyboard or mouse is in the grid. The next
                        // timer tick, up to 5 s later, applies it.
                        StreamsDataGrid.ItemsSource = streamsData;
                    }
                }
                
                // Mettre à jour le compteur de flux actifs
                var activeCount = statuses.Count(s => s.State == RecordingState.Recording);
                if (ActiveStreamsText != null)
                {
                    ActiveStreamsText.Text = $"Flux actifs: {activeCount}";
                }
            }
            catch (Exception ex)
            {
                // An error is only logged. The grid keeps its last contents, and the next tick or
                // event tries again.
                Log.Error(ex, "Erreur lors du rafraîchissement de la liste des flux");
            }
        }

        /// <summary>
        /// The first tick comes after 2 s and the next ones every 5 s, and they continue while the
        /// window is hidden. InvokeAsync at Background priority queues the refresh behind input and
        /// rendering, and the pool thread does not wait for it.
        /// </summary>
        private void StartUpdateTimer()
        {
            _updateTimer = new System.Threading.Timer(
                state => Dispatcher.InvokeAsync(() => RefreshStreamsList(), DispatcherPriority.Background),
                null,
                TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the raising thread until the grid and the status line are
        /// updated. The status line shows only the latest change, for example "Radio1: Recording".
        /// </summary>
        private void OnStatusChanged(object? sender, AudioStreamStatus status)
        {
            Dispatcher.Invoke(() =>
            {
                RefreshStreamsList();
                StatusText.Text = $"{status.StreamName}: {status.State}";
            });
        }

        /// <summary>
        /// Touches no control, so it needs no dispatcher call.
        /// </summary>
        private void OnRecordingCompleted(object? sender, RecordingSession session)
        {
            Log.Information("Enregistrement terminé : {FileName}", session.FileName);
        }

        /// <summary>
        /// Only the error text is shown; streamId is not used. MessageBox.Show is modal, and Invoke
        /// makes the raising thread wait until the user closes the box.
        /// </summary>
        private void OnErrorOccurred(object? sender, (string streamId, string error) error)
        {
            Dispatcher.Invoke(() =>
            {
                MessageBox.Show($"Erreur sur le flux : {error.error}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            });
        }
        
        /// <summary>
        /// Raised when config.json changes outside this process. Only the stream list is refreshed;
        /// the Settings tab controls keep their current values.
        /// </summary>
        private void OnConfigurationChanged(object? sender, EventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                Log.Information("Configuration rechargée suite à une modification externe");
                // Rafraîchir l'affichage des streams
                RefreshStreamsList();
            });
        }

        /// <summary>
        /// The check uses &gt;= because adding one more stream would pass the limit. Example: with
        /// MaxStreams = 2 and two streams configured, the editor is not opened.
        /// </summary>
        private void AddStream_Click(object sender, RoutedEventArgs e)
        {
            // Vérifier les limites de la licence
            var licenseLimits = _licenseService.GetCurrentLimits();
            var currentStreamsCount = _configService.GetAllAudioStreams().Count;

            if (currentStreamsCount >= licenseLimits.MaxStreams)
            {
                // Afficher un message de limitation et proposer l'activation de licence
                var result = MessageBox.Show(
                    $"⚠️ Limite atteinte\n\n" +
                    $"Vous avez atteint la limite de {licenseLimits.MaxStreams} flux en mode gratuit.\n\n" +
                    $"Activez une licence pour débloquer :\n" +
                    $"• Flux illimités\n" +
                    $"• Enregistrement illimité\n" +
                    $"• Support prioritaire\n\n" +
                    $"Voulez-vous activer une licence maintenant ?",
                    "Limitation - Mode gratuit",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    // The index follows the tab order in the XAML, so reordering the tabs changes
                    // which tab opens here.
                    MainTabControl.SelectedIndex = 3; // Onglet Licence
                }

                Log.Warning("Tentative d'ajout de flux bloquée : limite de {MaxStreams} atteinte", licenseLimits.MaxStreams);
                return;
            }

            // A null stream opens the editor for a new stream, while EditStream_Click passes an
            // existing one. The list is refreshed only when the dialog returns true.
            var editorWindow = new StreamEditorWindow(_configService, null);
            if (editorWindow.ShowDialog() == true)
            {
                RefreshStreamsList();
            }
        }

        private void StartStream_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            // Each row button carries its stream id in Tag. The pattern match runs the call only
            // when Tag is set. The grid then updates through StatusChanged or the timer.
            if (button?.Tag?.ToString() is string streamId)
            {
                _recordingService.StartStream(streamId);
            }
        }

        private void StopStream_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            if (button?.Tag?.ToString() is string streamId)
            {
                _recordingService.StopStream(streamId);
            }
        }

        private void EditStream_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            if (button?.Tag?.ToString() is string streamId)
            {
                var stream = _configService.GetAudioStream(streamId);
                if (stream != null)
                {
                    var editorWindow = new StreamEditorWindow(_configService, stream);
                    if (editorWindow.ShowDialog() == true)
                    {
                        RefreshStreamsList();
                    }
                }
            }
        }

        private void DeleteStream_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            if (button?.Tag?.ToString() is string streamId)
            {
                var result = MessageBox.Show(
                    "Êtes-vous sûr de vouloir supprimer ce flux ?",
                    "Confirmation",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // The stream is stopped before its configuration is removed, so no recording
                    // keeps running for a stream that is no longer in the list.
                    _recordingService.StopStream(streamId);
                    _configService.RemoveAudioStream(streamId);
                    RefreshStreamsList();
                }
            }
        }

        private void StartAll_Click(object sender, RoutedEventArgs e)
        {
            // StartAll runs on the thread pool and is not awaited, so the UI stays responsive.
            // Progress for each stream arrives through StatusChanged.
            Task.Run(() => _recordingService.StartAll());
            StatusText.Text = "Démarrage de tous les flux...";
            Log.Information("Démarrage de tous les flux demandé");
        }

        private async void StopAll_Click(object sender, RoutedEventArgs e)
        {
            StatusText.Text = "Arrêt de tous les flux...";
            Log.Information("Arrêt de tous les flux demandé");
            // The await resumes on the UI thread, so the final status text is set only after
            // StopAllAsync has completed.
            await Task.Run(async () => await _recordingService.StopAllAsync());
            StatusText.Text = "Tous les flux ont été arrêtés";
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshStreamsList();
            StatusText.Text = "Liste actualisée";
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            MainTabControl.SelectedIndex = 2; // Onglet Paramètres
        }

        private void OpenDashboard_Click(object sender, RoutedEventArgs e)
        {
            var config = _configService.GetConfiguration();
            // The port comes from the saved configuration, not from a running server process.
            // UseShellExecute = true is what makes Process.Start open a URL in the default browser
            // on .NET.
            var url = $"http://localhost:{config.WebServer.Port}";
            
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// A field that does not parse falls back to a default: "abc" for retention gives 30 days,
        /// and for the ports 5000 and 5001. A checkbox left in the null state counts as true for
        /// auto-cleanup and false for starting the web server. The new ports apply the next time
        /// StartServer_Click runs.
        /// </summary>
        private void SaveConfig_Click(object sender, RoutedEventArgs e)
        {
            _configService.UpdateConfiguration(config =>
            {
                config.AppSettings.BasePath = TxtBasePath.Text;
                config.AppSettings.RetentionDays = int.TryParse(TxtRetentionDays.Text, out var days) ? days : 30;
                config.WebServer.Port = int.TryParse(TxtWebPort.Text, out var port) ? port : 5000;
                config.WebSocket.Port = int.TryParse(TxtWsPort.Text, out var wsPort) ? wsPort : 5001;
                config.AppSettings.EnableAutoCleanup = ChkAutoCleanup.IsChecked ?? true;
                config.AppSettings.AutoStartWebServer = ChkAutoStartWebServer.IsChecked ?? false;
            });

            // CreateSubKey opens the key or creates it. The executable path is quoted so that a
            // path containing spaces stays one command. DeleteValue with false does not throw when
            // the value is already absent.
            using (var runKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                if (ChkAutoStart.IsChecked == true)
                {
                    runKey.SetValue("AudioLogger", $"\"{Environment.ProcessPath}\"");
                }
                else
                {
                    runKey.DeleteValue("AudioLogger", false);
                }
            }

            MessageBox.Show("Configuration sauvegardée", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
            StatusText.Text = "Configuration sauvegardée";
            Log.Information("Configuration mise à jour");
        }

        private void ClearLogs_Click(object sender, RoutedEventArgs e)
        {
            // Clears only the on-screen log; the log files on disk are untouched.
            LogsTextBox.Clear();
        }

        /// <summary>
        /// The checks run in this order: blank or whitespace-only, mismatch, then fewer than 6
        /// characters. The length counts every character, so "abc   " (six characters) passes. When
        /// no user named "admin" exists, the method ends without a message.
        /// </summary>
        private void ChangeAdminPassword_Click(object sender, RoutedEventArgs e)
        {
            var newPassword = TxtAdminPassword.Password;
            var confirmPassword = TxtAdminPasswordConfirm.Password;

            if (string.IsNullOrWhiteSpace(newPassword))
            {
                MessageBox.Show("Veuillez saisir un nouveau mot de passe", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (newPassword != confirmPassword)
            {
                MessageBox.Show("Les mots de passe ne correspondent pas", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (newPassword.Length < 6)
            {
                MessageBox.Show("Le mot de passe doit contenir au moins 6 caractères", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var adminUser = _userService.GetUserByUsername("admin");
                if (adminUser != null)
                {
                    if (_userService.ChangePassword(adminUser.Id, newPassword))
                    {
                        MessageBox.Show("Mot de passe administrateur changé avec succès", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                        TxtAdminPassword.Clear();
                        TxtAdminPasswordConfirm.Clear();
                        Log.Information("Mot de passe administrateur changé");
                    }
                    else
                    {
                        MessageBox.Show("Erreur lors du changement du mot de passe", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erreur lors du changement du mot de passe admin");
                MessageBox.Show($"Erreur : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same rules as ChangeAdminPassword_Click, applied to the account named "user".
        /// </summary>
        private void ChangeUserPassword_Click(object sender, RoutedEventArgs e)
        {
            var newPassword = TxtUserPassword.Password;
            var confirmPassword = TxtUserPasswordConfirm.Password;

            if (string.IsNullOrWhiteSpace(newPassword))
            {
                MessageBox.Show("Veuillez saisir un nouveau mot de passe", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (newPassword != confirmPassword)
            {
                MessageBox.Show("Les mots de passe ne correspondent pas", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (newPassword.Length < 6)
            {
                MessageBox.Show("Le mot de passe doit contenir au moins 6 caractères", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var standardUser = _userService.GetUserByUsername("user");
                if (standardUser != null)
                {
                    if (_userService.ChangePassword(standardUser.Id, newPassword))
                    {
                        MessageBox.Show("Mot de passe utilisateur changé avec succès", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                        TxtUserPassword.Clear();
                        TxtUserPasswordConfirm.Clear();
                        Log.Information("Mot de passe utilisateur changé");
                    }
                    else
                    {
                        MessageBox.Show("Erreur lors du changement du mot de passe", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erreur lors du changement du mot de passe user");
                MessageBox.Show($"Erreur : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BrowseBasePath_Click(object sender, RoutedEventArgs e)
        {
            // The WinForms dialog opens at the current text. Cancelling leaves the text unchanged,
            // and the choice is saved only by SaveConfig_Click.
            using var folderDialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Sélectionner le dossier de base pour les enregistrements",
                SelectedPath = TxtBasePath.Text
            };

            if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                TxtBasePath.Text = folderDialog.SelectedPath;
            }
        }

        /// <summary>
        /// Starts the web server as a hidden child process and passes it the shared file paths and
        /// ports as command-line arguments. When the WebServer or WebSocket section is null, the
        /// ports fall back to 5000 and 8080. The Start button is disabled afterwards, which
        /// prevents a second launch from the UI.
        /// </summary>
        private void StartServer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var sharedFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AudioLogger");
                
                var usersPath = Path.Combine(sharedFolder, "users.json");
                var configPath = Path.Combine(sharedFolder, "config.json");
                var statusPath = Path.Combine(sharedFolder, "status.json");
                var commandsPath = Path.Combine(sharedFolder, "commands.json");
                
                // Charger la config pour obtenir les ports
                var config = _configService.GetConfiguration();
                var webPort = config.WebServer?.Port ?? 5000;
                var wsPort = config.WebSocket?.Port ?? 8080;
                
                // Trouver l'exécutable Web dans le répertoire de la GUI
                var exeDir = AppDomain.CurrentDomain.BaseDirectory;
                var webExePath = Path.Combine(exeDir, "AudioLogger.Web.exe");
                
                // Si pas trouvé, chercher dans le projet de développement (fallback uniquement en dev)
                if (!File.Exists(webExePath))
                {
                    // This fallback climbs four folders above the GUI's base folder. Example:
                    // D:\work\Gui\bin\Release\net8.0\ resolves to
                    // D:\work\AudioLogger.Web\bin\Release\net8.0\AudioLogger.Web.exe. GetFullPath
                    // collapses the ".." parts, so the error message shows a readable path.
                    webExePath = Path.Combine(exeDir, "..", "..", "..", "..", 
                        "AudioLogger.Web", "bin", "Release", "net8.0", "AudioLogger.Web.exe");
                    
                    // Normaliser le chemin
                    webExePath = Path.GetFullPath(webExePath);
                    
                    if (!File.Exists(webExePath))
                    {
                        MessageBox.Show(
                            $"Serveur Web introuvable (AudioLogger.Web.exe).\n\nCherché dans:\n{webExePath}", 
                            "Erreur", 
                            MessageBoxButton.OK, 
                            MessageBoxImage.Error);
                        return;
                    }
                }
                
                // The working directory is the executable's own folder, so files the server opens
                // by relative path resolve next to it.
                var workingDirectory = Path.GetDirectoryName(webExePath);
                
                // Démarrer le serveur Web (AudioLogger.Web, ASP.NET Core) en processus enfant
                _webServerProcess = Process.Start(new ProcessStartInfo
                {
                    FileName = webExePath,
                    Arguments = $"--users-file \"{usersPath}\" --config-file \"{configPath}\" --status-file \"{statusPath}\" " +
                                $"--commands-file \"{commandsPath}\" --web-port {webPort} --ws-port {wsPort}",
                    WorkingDirectory = workingDirectory,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });

                BtnStartServer.IsEnabled = false;
                BtnStopServer.IsEnabled = true;
                ServerStatusText.Text = "Serveur: Démarré";
                StatusText.Text = $"Serveur Web démarré sur http://localhost:{webPort}";
                Log.Information("Serveur Web démarré sur le port {Port} (WebSocket: {WsPort})", webPort, wsPort);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erreur lors du démarrage du serveur : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                Log.Error(ex, "Erreur lors du démarrage du serveur Web");
            }
        }

        private void StopServer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Kill(true) also ends child processes. A process that already exited on its own
                // is not killed; either way its handle is released.
                if (_webServerProcess != null && !_webServerProcess.HasExited)
                {
                    _webServerProcess.Kill(true);
                }
                _webServerProcess?.Dispose();
                _webServerProcess = null;

                // The buttons and texts are reset even when no process was running or it had
                // already exited.
                BtnStartServer.IsEnabled = true;
                BtnStopServer.IsEnabled = false;
                ServerStatusText.Text = "Serveur: Arrêté";
                StatusText.Text = "Serveur Web arrêté";
                Log.Information("Serveur Web arrêté");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erreur lors de l'arrêt du serveur : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                Log.Error(ex, "Erreur lors de l'arrêt du serveur Web");
            }
        }

        private void ShowWindow_Click(object sender, RoutedEventArgs e)
        {
            // Show comes before restoring the state because the window may be hidden by OnClosing,
            // not just minimized.
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Log.Information("Fermeture de l'application demandée par l'utilisateur");
            CleanupAndExit();
        }

        /// <summary>
        /// _exiting is set first so that the window close caused by Shutdown is not cancelled by
        /// OnClosing. All steps share one try, so an exception ends the sequence at that step;
        /// Shutdown still runs from finally.
        /// </summary>
        private void CleanupAndExit()
        {
            _exiting = true;
            try
            {
                // Arrêter le serveur Web si actif
                if (_webServerProcess != null && !_webServerProcess.HasExited)
                {
                    Log.Information("Arrêt du serveur Web...");
                    _webServerProcess.Kill(true);
                    // Waits at most 3000 ms for the killed process tree to exit before its handle
                    // is disposed.
                    _webServerProcess.WaitForExit(3000);
                    _webServerProcess?.Dispose();
                    _webServerProcess = null;
                    Log.Information("Serveur Web arrêté");
                }

                // Arrêter tous les flux d'enregistrement en cours
                Log.Information("Arrêt de tous les flux d'enregistrement...");
                // The streams are stopped before the timer and the services are disposed.
                _recordingService?.StopAll();

                // Arrêter les minuteurs
                _updateTimer?.Dispose();
                
                // Arrêter les services
                _configWatcherService?.Dispose();
                // The watcher, the command queue and the status sync are disposed before the
                // recording service, which two of them received at construction.
                _commandQueueService?.Dispose();
                _statusSyncService?.Dispose();
                _recordingService?.Dispose();
                _cleanupService?.Dispose();
                
                Log.Information("Tous les services ont été arrêtés proprement");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erreur lors du nettoyage avant fermeture");
            }
            finally
            {
                // Fermer l'application
                System.Windows.Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Public so that code on any thread can append a line. Dispatcher.Invoke blocks the caller
        /// until the text is added. Each line gets a local HH:mm:ss prefix, and ScrollToEnd keeps
        /// the newest line visible.
        /// </summary>
        public void AppendLog(string message)
        {
            Dispatcher.Invoke(() =>
            {
                LogsTextBox.AppendText($"{DateTime.Now:HH:mm:ss} - {message}\n");
                LogsTextBox.ScrollToEnd();
            });
        }

        /// <summary>
        /// Closing the window hides it to the tray; "Afficher" in the tray menu brings it back.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Unless CleanupAndExit is running, the close is cancelled and the window is only
            // hidden. base.OnClosing runs afterwards, so other Closing handlers see the Cancel
            // flag.
            if (!_exiting)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Ne pas nettoyer à la fermeture car on peut vouloir minimiser dans la barre de tâches
            // Le nettoyage se fait maintenant via CleanupAndExit()
            base.OnClosed(e);
        }

        private void CmbLanguage_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The null check skips a SelectionChanged raised during InitializeComponent, which
            // happens before InitializeServices assigns the service. A ComboBoxItem without a Tag
            // falls back to "fr". The language takes effect only after a restart, so the user is
            // told.
            if (CmbLanguage.SelectedItem is System.Windows.Controls.ComboBoxItem item && _localizationService != null)
            {
                string? tag = item.Tag?.ToString() ?? "fr";
                _localizationService.SetLanguage(tag);
                
                // Note: Pour un vrai changement à chaud, il faudrait recharger toutes les ressources XAML,
                // ce qui est complexe dans WPF. Pour l'instant, on informe l'utilisateur.
                MessageBox.Show(
                    _localizationService.Translate("msg.restart_required", "Veuillez redémarrer l'application pour appliquer la nouvelle langue."),
                    "AudioLogger",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Called from the constructor on the UI thread. Its exceptions are caught here, because an
        /// async void method leaves the caller nothing to observe. A failed check (Success false or
        /// a null result) logs nothing.
        /// </summary>
        private async void CheckForUpdates()
        {
            try
            {
                var currentVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
                Log.Information("Vérification des mises à jour - Version actuelle: {Version}", currentVersion);

                var updateService = new UpdateCheckService("https://api.licensing.example");
                var updateInfo = await updateService.CheckForUpdateAsync(currentVersion);

                if (updateInfo?.Success == true && updateInfo.UpdateAvailable)
                {
                    // Afficher notification de mise à jour
                    Dispatcher.Invoke(() =>
                    {
                        // A null or empty notes array gives the empty string. ["A","B"] gives
                        // "\n\nNouveautés :\n• A\n• B".
                        var releaseNotes = updateInfo.ReleaseNotes?.Length > 0 
                            ? $"\n\nNouveautés :\n• " + string.Join("\n• ", updateInfo.ReleaseNotes)
                            : "";

                        var result = MessageBox.Show(
                            $"Une nouvelle version est disponible !\n\n" +
                            $"Version actuelle : {updateInfo.CurrentVersion}\n" +
                            $"Nouvelle version : {updateInfo.LatestVersion}" +
                            releaseNotes +
                            "\n\nVoulez-vous télécharger la mise à jour ?",
                            "Mise à jour disponible",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Information);

                        if (result == MessageBoxResult.Yes)
                        {
                            try
                            {
                                // UseShellExecute lets the system open the download address with
                                // its default handler. A failure is logged and the address is
                                // shown so the user can copy it.
                                Process.Start(new ProcessStartInfo
                                {
                                    FileName = updateInfo.DownloadUrl,
                                    UseShellExecute = true
                                });
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex, "Erreur lors de l'ouverture du lien de téléchargement");
                                MessageBox.Show(
                                    $"Impossible d'ouvrir le lien de téléchargement.\n\nURL: {updateInfo.DownloadUrl}",
                                    "Erreur",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error);
                            }
                        }
                    });

                    Log.Information("Mise à jour disponible : {Version}", updateInfo.LatestVersion);
                }
                else if (updateInfo?.Success == true)
                {
                    Log.Information("Application à jour (version {Version})", currentVersion);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Erreur lors de la vérification des mises à jour");
            }
        }

        /// <summary>
        /// The license counts as active only when IsLicenseValid is true and a cached license
        /// exists; any other case shows free mode and disables the release button. The limits are
        /// displayed in both cases. Exceptions are only logged, and the tab keeps its previous
        /// text.
        /// </summary>
        private void UpdateLicenseStatus()
        {
            try
            {
                var license = _licenseService.GetCachedLicense();
                var limits = _licenseService.GetCurrentLimits();
                var isValid = _licenseService.IsLicenseValid();

                // Mettre à jour le statut
                if (isValid && license != null)
                {
                    TxtLicenseStatus.Text = $"✅ Licence {license.Type} active";
                    TxtLicenseStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
                    
                    // A null ExpiresAt means a lifetime license; a set one is shown as
                    // day/month/year.
                    var expiry = license.ExpiresAt.HasValue 
                        ? $"Expire le {license.ExpiresAt:dd/MM/yyyy}" 
                        : "Licence à vie";
                    
                    TxtLicenseDetails.Text = $"Clé : {license.LicenseKey}\n" +
                                           $"{expiry}\n" +
                                           $"Activations : {license.ActivatedDevices}/{license.MaxDevices} appareils";
                    
                    // Activer le bouton de libération
                    BtnReleaseLicense.IsEnabled = true;
                }
                else
                {
                    TxtLicenseStatus.Text = "⚠️ Mode gratuit (Fonctionnalités limitées)";
                    TxtLicenseStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Orange);
                    TxtLicenseDetails.Text = "Activez une licence pour débloquer toutes les fonctionnalités";
                    
                    // Désactiver le bouton de libération
                    BtnReleaseLicense.IsEnabled = false;
                }

                // Mettre à jour les limites
                TxtMaxStreams.Text = limits.MaxStreams.ToString();
                // 999999 minutes or more is shown as unlimited. Example: 999999 gives "Illimité",
                // and 60 gives "60 minutes".
                TxtMaxDuration.Text = limits.MaxRecordingMinutes >= 999999 
                    ? "Illimité" 
                    : $"{limits.MaxRecordingMinutes} minutes";

                Log.Information("Statut licence : {Status}, Max flux: {MaxStreams}, Max durée: {MaxDuration}",
                    isValid ? "Activé" : "Gratuit", limits.MaxStreams, limits.MaxRecordingMinutes);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erreur lors de la mise à jour du statut de la licence");
            }
        }

        private async void ActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            // The key is trimmed first, so a key made only of spaces is rejected as empty.
            var key = TxtLicenseKey.Text.Trim();
            
            if (string.IsNullOrEmpty(key))
            {
                MessageBox.Show("Veuillez saisir une clé de licence valide",
                    "Clé requise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The button stays disabled while the verification is awaited, which blocks a second
            // submission. The finally block restores it whatever the outcome.
            BtnActivateLicense.IsEnabled = false;
            BtnActivateLicense.Content = "⏳ Vérification...";

            try
            {
                Log.Information("Tentative d'activation de la licence");
                
                var result = await _licenseService.VerifyLicenseAsync(key);

                // Only the exact status "valid" counts as success. After that, the license panel
                // and the stream list are refreshed, because the limits may have changed.
                if (result?.Status == "valid")
                {
                    MessageBox.Show(
                        $"✅ Licence activée avec succès !\n\n" +
                        $"Type : {result.Type}\n" +
                        $"Expire le : {result.ExpiresAt?.ToString("dd/MM/yyyy") ?? "Jamais"}\n" +
                        $"Activations : {result.ActivatedDevices}/{result.MaxDevices}",
                        "Licence activée",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    TxtLicenseKey.Clear();
                    UpdateLicenseStatus();
                    RefreshStreamsList();

                    Log.Information("Licence activée avec succès : {Type}", result.Type);
                }
                else
                {
                    // Maps the server's reason codes to messages. A null result or an unknown code
                    // falls to the default arm. The max_devices_reached arm can read
                    // result.MaxDevices because a matched Reason means result is not null.
                    var reason = result?.Reason switch
                    {
                        "not_found" => "Clé de licence introuvable",
                        "revoked" => "Cette licence a été révoquée",
                        "expired" => "Cette licence a expiré",
                        "max_devices_reached" => $"Nombre maximum d'activations atteint ({result.MaxDevices} appareils)",
                        "timeout" => "Timeout : Le serveur met trop de temps à répondre (> 30 secondes)",
                        "network_error" => "Erreur réseau : Impossible de contacter le serveur de licences",
                        "json_error" => "Erreur de communication avec le serveur (format invalide)",
                        "unknown_error" => "Erreur inconnue lors de la vérification",
                        _ => "Erreur inconnue"
                    };

                    MessageBox.Show(
                        $"❌ Impossible d'activer la licence\n\nRaison : {reason}",
                        "Activation échouée",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    Log.Warning("Échec de l'activation : {Reason}", result?.Reason);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erreur lors de l'activation de la licence");
                MessageBox.Show(
                    $"❌ Erreur lors de la vérification de la licence\n\n" +
                    $"Détails : {ex.Message}\n\n" +
                    $"Vérifiez votre connexion Internet et réessayez.",
                    "Erreur",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                BtnActivateLicense.IsEnabled = true;
                BtnActivateLicense.Content = "🔓 Activer la licence";
            }
        }

        private async void ReleaseLicense_Click(object sender, RoutedEventArgs e)
        {
            // The cached license supplies the key to release. Without one, nothing is sent to the
            // server.
            var license = _licenseService.GetCachedLicense();
            
            if (license == null)
            {
                MessageBox.Show("Aucune licence active à désactiver",
                    "Information",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var confirmResult = MessageBox.Show(
                "⚠️ Êtes-vous sûr de vouloir désactiver cette licence ?\n\n" +
                "Cela libérera une activation, vous permettant de réutiliser\n" +
                "cette licence sur un autre ordinateur.\n\n" +
                "L'application reviendra en mode gratuit.",
                "Confirmer la désactivation",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmResult != MessageBoxResult.Yes)
                return;

            BtnReleaseLicense.IsEnabled = false;
            BtnReleaseLicense.Content = "⏳ Libération...";

            try
            {
                Log.Information("Libération de la licence");
                
                // After a successful release, the license panel and the stream list are refreshed,
                // because the application returns to the free-mode limits.
                var success = await _licenseService.ReleaseLicenseAsync(license.LicenseKey);

                if (success)
                {
                    MessageBox.Show(
                        "✅ Licence désactivée avec succès\n\n" +
                        "Vous pouvez maintenant utiliser cette licence " +
                        "sur un autre ordinateur.",
                        "Licence désactivée",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    UpdateLicenseStatus();
                    RefreshStreamsList();

                    Log.Information("Licence libérée avec succès");
                }
                else
                {
                    MessageBox.Show(
                        "❌ Erreur lors de la désactivation de la licence\n\n" +
                        "Veuillez réessayer ou contacter le support.",
                        "Erreur",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erreur lors de la libération de la licence");
                MessageBox.Show(
                    $"❌ Erreur lors de la désactivation\n\n{ex.Message}",
                    "Erreur",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                BtnReleaseLicense.IsEnabled = true;
                BtnReleaseLicense.Content = "🔒 Désactiver cette licence";
            }
        }
    }
}
