/*
 * A dialog that creates or edits the settings of one audio stream. The constructor fills the
 * device list from several Windows audio APIs, then fills the form from the given stream or from
 * defaults. Choosing a source type shows either the device list or the URL box. Save writes the
 * form back into the given object, or into a new one, and passes it to the configuration service's
 * UpdateAudioStream or AddAudioStream. DialogResult tells the caller whether anything was saved.
 */
using System;
using System.Linq;
using System.Windows;
using AudioLogger.Core.Models;
using AudioLogger.Core.Services;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using Serilog;

namespace AudioLogger.GUI
{
    public partial class StreamEditorWindow : Window
    {
        /// <summary>
        /// Used on save, both to store the stream and to read BasePath when no output folder is
        /// given.
        /// </summary>
        private readonly ConfigurationService _configService;
        /// <summary>
        /// Null when creating a stream; otherwise it is the object being edited, which Save_Click
        /// changes in place.
        /// </summary>
        private readonly AudioStreamConfig? _existingStream;

        /// <summary>
        /// Devices are listed before LoadStreamData runs, so the device list is already filled when
        /// the form is populated and the saved DeviceName can be selected in it.
        /// </summary>
        public StreamEditorWindow(ConfigurationService configService, AudioStreamConfig? stream = null)
        {
            InitializeComponent();
            _configService = configService;
            _existingStream = stream;

            LoadAudioDevices();

            if (_existingStream != null)
            {
                LoadStreamData(_existingStream);
            }
            else
            {
                // Defaults for a new stream are the first source type, the first format, 128 kbps
                // and 60 minutes. Save_Click falls back to the same two numbers when its parsing
                // fails.
                CmbSourceType.SelectedIndex = 0;
                CmbFormat.SelectedIndex = 0;
                TxtBitrate.Text = "128";
                TxtDuration.Text = "60";
            }
        }

        /// <summary>
        /// Each API family sits in its own try block, and each device in another, so one failing
        /// driver or device loses only its own entries. Entries are display strings tagged with
        /// their source.
        /// </summary>
        private void LoadAudioDevices()
        {
            try
            {
                // Clearing first stops a repeated call from listing the devices twice.
                CmbDeviceName.Items.Clear();
                // Counts only real device entries, not the placeholder lines that may be added at
                // the end.
                int deviceCount = 0;

                // === Enregistrement via MME (WaveIn) ===
                try
                {
                    int waveInDeviceCount = WaveIn.DeviceCount;
                    Log.Information("Périphériques WaveIn/MME détectés : {Count}", waveInDeviceCount);

                    for (int i = 0; i < waveInDeviceCount; i++)
                    {
                        try
                        {
                            var caps = WaveIn.GetCapabilities(i);
                            // For example, device 2 named "Mic" becomes "[MME] Mic (Device 2)".
                            CmbDeviceName.Items.Add($"[MME] {caps.ProductName} (Device {i})");
                            Log.Information("  [MME] {Index}: {Name}", i, caps.ProductName);
                            deviceCount++;
                        }
                        catch (Exception subEx)
                        {
                            Log.Warning(subEx, "Impossible de lire le périphérique MME {Index}", i);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Erreur lors de la détection MME");
                }

                // === WASAPI Shared Mode ===
                try
                {
                    using var enumerator = new MMDeviceEnumerator();
                    var wasapiDevices = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
                    // The active-only list feeds just the logged count; the loop below lists
                    // endpoints in every state.
                    var wasapiAllDevices = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.All);

                    Log.Information("Périphériques WASAPI détectés : {Active} actifs, {Total} au total",
                        wasapiDevices.Count, wasapiAllDevices.Count);

                    foreach (var device in wasapiAllDevices)
                    {
                        try
                        {
                            // Endpoints that are not active get their state appended, for example
                            // " [Unplugged]", so they stay selectable but are marked.
                            string stateInfo = device.State == DeviceState.Active ? "" : $" [{device.State}]";
                            CmbDeviceName.Items.Add($"[WASAPI] {device.FriendlyName}{stateInfo}");
                            Log.Information("  [WASAPI] {Name} - State: {State} (ID: {Id})",
                                device.FriendlyName, device.State, device.ID);
                            deviceCount++;
                        }
                        catch (Exception subEx)
                        {
                            Log.Warning(subEx, "Impossible de lire le périphérique WASAPI");
                        }
                        finally
                        {
                            // Each endpoint is disposed after its name is read, even when reading
                            // it failed.
                            device.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Erreur lors de la détection WASAPI");
                }

                // === WaveOut (OUTPUT) ===
                try
                {
                    int waveOutDeviceCount = WaveOut.DeviceCount;
                    Log.Information("Périphériques WaveOut (sortie) détectés : {Count}", waveOutDeviceCount);

                    // Output devices found here are only logged; nothing is added to the list or
                    // counted.
                    for (int i = 0; i < waveOutDeviceCount; i++)
                    {
                        try
                        {
                            var caps = WaveOut.GetCapabilities(i);
                            // Note: WaveOut est pour la sortie, pas ajouté ici, mais loggé pour info
                            Log.Information("  [WaveOut/Sortie] {Index}: {Name}", i, caps.ProductName);
                        }
                        catch (Exception subEx)
                        {
                            Log.Warning(subEx, "Impossible de lire le périphérique WaveOut {Index}", i);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Erreur lors de la détection WaveOut");
                }

                // === WASAPI Loopback (OUTPUT) - Pour capturer le son du PC ===
                try
                {
                    using var enumerator = new MMDeviceEnumerator();
                    var wasapiRenderDevices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.All);

                    Log.Information("Périphériques WASAPI (sortie/loopback) détectés : {Count}", wasapiRenderDevices.Count);

                    foreach (var device in wasapiRenderDevices)
                    {
                        try
                        {
                            string stateInfo = device.State == DeviceState.Active ? "" : $" [{device.State}]";
                            // Render endpoints are offered as capture choices, with their own tag
                            // and a " (Sortie)" suffix.
                            CmbDeviceName.Items.Add($"[WASAPI-LOOPBACK] {device.FriendlyName}{stateInfo} (Sortie)");
                            Log.Information("  [WASAPI/Sortie-Loopback] {Name} - State: {State} (ID: {Id})",
                                device.FriendlyName, device.State, device.ID);
                            deviceCount++;
                        }
                        catch (Exception subEx)
                        {
                            Log.Warning(subEx, "Impossible de lire le périphérique WASAPI sortie");
                        }
                        finally
                        {
                            device.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Erreur lors de la détection WASAPI sortie");
                }

                // === ASIO (if available) ===
                try
                {
                    // On machines without ASIO this call may fail; the catch only logs it, and the
                    // entries found earlier stay in the list.
                    var asioDrivers = AsioOut.GetDriverNames();
                    Log.Information("Périphériques ASIO détectés : {Count}", asioDrivers.Length);

                    foreach (var driver in asioDrivers)
                    {
                        try
                        {
                            CmbDeviceName.Items.Add($"[ASIO] {driver}");
                            Log.Information("  [ASIO] {Name}", driver);
                            deviceCount++;
                        }
                        catch (Exception subEx)
                        {
                            Log.Warning(subEx, "Impossible de lire le périphérique ASIO");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Erreur lors de la détection ASIO (ASIO peut ne pas être installé)");
                }

                Log.Information("📊 TOTAL : {Total} périphériques audio détectés sur ce système", deviceCount);

                // Sélectionner le premier périphérique par défaut
                if (CmbDeviceName.Items.Count > 0)
                {
                    // The first entry is selected by default; LoadStreamData may change the
                    // selection afterwards.
                    CmbDeviceName.SelectedIndex = 0;
                }
                else
                {
                    Log.Warning("⚠️ AUCUN périphérique audio détecté sur ce système !");
                    // The placeholder is added but not selected.
                    CmbDeviceName.Items.Add("⚠️ Aucun périphérique détecté");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "❌ Erreur critique lors du chargement des périphériques audio");
                // Only failures outside the inner try blocks reach this catch. The marker is
                // appended after any entries already added.
                CmbDeviceName.Items.Add("❌ Erreur de détection");
            }
        }

        /// <summary>
        /// Copies a saved stream into the form controls. Only the source type, format and device
        /// need mapping; the other fields are plain text or check states.
        /// </summary>
        private void LoadStreamData(AudioStreamConfig stream)
        {
            TxtName.Text = stream.Name;
            // Item 0 is the sound card; item 1 (HTTP) serves both Icecast and DirectUrl.
            CmbSourceType.SelectedIndex = stream.SourceType == AudioSourceType.SoundCard ? 0 : 1;
            TxtSourceUrl.Text = stream.SourceUrl;
            // A saved device missing from this machine's list is added, so saving keeps it.
            if (!string.IsNullOrEmpty(stream.DeviceName))
            {
                if (!CmbDeviceName.Items.Contains(stream.DeviceName))
                {
                    CmbDeviceName.Items.Add(stream.DeviceName);
                }
                // Items are strings, so the selection must match the saved name exactly.
                CmbDeviceName.SelectedItem = stream.DeviceName;
            }
            // The items are MP3 and WAV; another format (AAC, set through the API) selects none
            // and is kept on save.
            CmbFormat.SelectedIndex = stream.Format switch { AudioFormat.MP3 => 0, AudioFormat.WAV => 1, _ => -1 };
            TxtBitrate.Text = stream.Bitrate.ToString();
            TxtDuration.Text = stream.RecordingDurationMinutes.ToString();
            TxtOutputDir.Text = stream.OutputDirectory;
            ChkEnabled.IsChecked = stream.Enabled;
            ChkAutoReconnect.IsChecked = stream.AutoReconnect;
        }

        /// <summary>
        /// Tag "SoundCard" shows the device picker; any other tag, or no tag, shows the URL box. A
        /// selection that is not a ComboBoxItem changes nothing.
        /// </summary>
        private void SourceType_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (CmbSourceType.SelectedItem is System.Windows.Controls.ComboBoxItem item)
            {
                if (item.Tag?.ToString() == "SoundCard")
                {
                    LblDeviceName.Visibility = Visibility.Visible;
                    CmbDeviceName.Visibility = Visibility.Visible;
                    LblSourceUrl.Visibility = Visibility.Collapsed;
                    TxtSourceUrl.Visibility = Visibility.Collapsed;
                }
                else
                {
                    LblDeviceName.Visibility = Visibility.Collapsed;
                    CmbDeviceName.Visibility = Visibility.Collapsed;
                    LblSourceUrl.Visibility = Visibility.Visible;
                    TxtSourceUrl.Visibility = Visibility.Visible;
                }
            }
        }

        private void BrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog();

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Cancelling the folder dialog leaves the text box unchanged.
                TxtOutputDir.Text = dialog.SelectedPath;
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Only the name is validated. A blank or whitespace-only name stops the save with a
            // warning, and the window stays open.
            if (string.IsNullOrWhiteSpace(TxtName.Text))
            {
                MessageBox.Show("Le nom du flux est requis", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // When editing, the caller's own object is modified before UpdateAudioStream is
            // called.
            var stream = _existingStream ?? new AudioStreamConfig();
            stream.Name = TxtName.Text;
            // The HTTP item keeps a DirectUrl stream as it was; any other network stream is Icecast.
            stream.SourceType = CmbSourceType.SelectedIndex == 0 ? AudioSourceType.SoundCard
                : stream.SourceType == AudioSourceType.DirectUrl ? AudioSourceType.DirectUrl : AudioSourceType.Icecast;
            // The URL and the device are both stored whatever source type is chosen, so the hidden
            // field keeps its value.
            stream.SourceUrl = TxtSourceUrl.Text;
            // This is null when nothing is selected.
            stream.DeviceName = CmbDeviceName.SelectedItem?.ToString();
            stream.Format = CmbFormat.SelectedIndex switch { 0 => AudioFormat.MP3, 1 => AudioFormat.WAV, _ => stream.Format };
            // Text that does not parse falls back, so "abc" or an empty box gives 128.
            stream.Bitrate = int.TryParse(TxtBitrate.Text, out int bitrate) ? bitrate : 128;
            // Text that does not parse falls back in the same way, so "abc" gives 60 minutes.
            stream.RecordingDurationMinutes = int.TryParse(TxtDuration.Text, out int duration) ? duration : 60;
            
            // Si le dossier est vide, construire le chemin par défaut
            if (string.IsNullOrWhiteSpace(TxtOutputDir.Text))
            {
                // Construire le chemin par défaut: BasePath\NomDuFlux
                var config = _configService.GetConfiguration();
                // Splitting on invalid file-name characters and joining with "_" replaces each
                // such character, so "Radio/FM" becomes "Radio_FM".
                var safeName = string.Join("_", stream.Name.Split(System.IO.Path.GetInvalidFileNameChars()));
                // With BasePath "D:\Rec" the folder becomes "D:\Rec\Radio_FM". The full path is
                // stored, so a later change to BasePath does not move it.
                stream.OutputDirectory = System.IO.Path.Combine(config.AppSettings.BasePath, safeName);
            }
            else
            {
                stream.OutputDirectory = TxtOutputDir.Text;
            }
            
            // An indeterminate check box counts as checked.
            stream.Enabled = ChkEnabled.IsChecked ?? true;
            stream.AutoReconnect = ChkAutoReconnect.IsChecked ?? true;

            // Whether the stream is added or updated depends only on whether a stream was passed
            // to the constructor.
            if (_existingStream == null)
            {
                _configService.AddAudioStream(stream);
            }
            else
            {
                _configService.UpdateAudioStream(stream);
            }

            // The caller's ShowDialog returns true only on this path; Cancel_Click gives false.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
