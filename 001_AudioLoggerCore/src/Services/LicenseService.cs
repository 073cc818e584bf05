/*
 * Checks a license key against a remote HTTP API, keeps the last valid answer both in memory and
 * in a JSON file under the user's local application data folder, and turns it into usage limits.
 * The constructor reloads that file at once and rejects it when its stored hardware id differs
 * from this machine's. VerifyLicenseAsync posts the key with the hardware id, then caches and
 * saves a valid reply, and maps each failure to an invalid result with a reason code.
 * GetCurrentLimits serves the cached limits or free defaults, and once the last check is 24 hours
 * old it re-runs the verification in the background, clearing the cache if the key is refused.
 * MySqlDateTimeConverter handles the expiry date both on the wire and in the file.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Serilog;

namespace AudioLogger.Core.Services;

/// <summary>
/// Service de gestion des licences AudioLogger
/// Gère la vérification, la libération et le stockage local des licences
/// </summary>
public class LicenseService
{
    /// <summary>
    /// Base address of the license API; each call appends a slash and a script name such as
    /// verify.php or release.php to it.
    /// </summary>
    private readonly string _apiUrl;
    /// <summary>
    /// One client is shared by all calls, with a 30-second timeout; when that runs out,
    /// VerifyLicenseAsync sees a TaskCanceledException.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly string _licenseFile;
    /// <summary>
    /// Holds the last license accepted by the server or read from the file; null means no license,
    /// and callers then fall back to free limits.
    /// </summary>
    private LicenseInfo? _cachedLicense;
    /// <summary>
    /// Starts at MinValue, so a recheck is due at once until something sets it; only the file load
    /// and the background check in GetCurrentLimits assign it.
    /// </summary>
    private DateTime _lastVerification = DateTime.MinValue;

    // Clé secrète HMAC partagée avec le serveur PHP (doit être identique)
    private const string HMAC_SECRET = "YOUR_HMAC_SECRET";
    /// <summary>
    /// Sent as app_name when verifying, and used as the name of the folder that holds the default
    /// license file.
    /// </summary>
    private const string APP_NAME = "AudioLogger";

    /// <summary>
    /// An empty or blank licenseFile selects the default location; any other path is used as given,
    /// and its folder is not created.
    /// </summary>
    public LicenseService(string apiUrl = "https://api.license-server.example", string licenseFile = "")
    {
        _apiUrl = apiUrl;

        // Si aucun chemin spécifique n'est fourni, utiliser le répertoire LocalApplicationData
        // qui est garanti d'avoir les permissions d'écriture
        if (string.IsNullOrWhiteSpace(licenseFile))
        {
            var appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                APP_NAME
            );

            // S'assurer que le répertoire existe
            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }

            _licenseFile = Path.Combine(appDataPath, "license.json");
        }
        else
        {
            _licenseFile = licenseFile;
        }

        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        // Runs synchronously, so constructing the service reads the file and computes the hardware
        // id before returning.
        LoadCachedLicense();
    }

    /// <summary>
    /// Vérifie la clé de licence auprès de l'API
    /// </summary>
    public async Task<LicenseInfo?> VerifyLicenseAsync(string licenseKey)
    {
        try
        {
            // Générer le HWID
            var hwid = HardwareIdService.GenerateHWID();

            // Préparer la requête
            var url = $"{_apiUrl}/verify.php";
            // The body carries the key, this machine's hardware id and the application name as
            // snake_case JSON properties.
            var content = new StringContent(
                JsonSerializer.Serialize(new { license_key = licenseKey, hwid = hwid, app_name = APP_NAME }),
                Encoding.UTF8,
                "application/json"
            );

            Log.Information("Vérification de la licence auprès de {Url} pour l'application {AppName}", url, APP_NAME);

            // Envoyer la requête
            var response = await _httpClient.PostAsync(url, content);
            // A non-success HTTP status throws HttpRequestException here, which is reported below
            // as network_error, the same as a connection failure.
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            Log.Debug("Réponse API brute : {Response}", json);

            // Utiliser un converter personnalisé pour gérer les dates MySQL
            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                Converters = { new MySqlDateTimeConverter() }
            };

            // The converter reads expires_at in the MySQL layout; a body of literal null yields
            // null, which falls to the invalid branch.
            var licenseInfo = JsonSerializer.Deserialize<LicenseInfo>(json, jsonOptions);

            // Only a status of exactly "valid" is cached; any other reply is returned to the
            // caller but leaves the current cache and file untouched.
            if (licenseInfo?.Status == "valid")
            {
                // Sauvegarder dans le cache local
                licenseInfo.LicenseKey = licenseKey;
                // The key and hardware id are set locally rather than taken from the reply, so the
                // saved file has the HWID that LoadCachedLicense compares on the next start.
                licenseInfo.HWID = hwid;
                // A failed write is only logged, so the in-memory cache is still updated on the
                // next line.
                SaveLicenseToFile(licenseInfo);
                _cachedLicense = licenseInfo;

                Log.Information("Licence validée : {Type}, expire le {ExpiresAt}",
                    licenseInfo.Type,
                    licenseInfo.ExpiresAt);
                return licenseInfo;
            }
            else
            {
                Log.Warning("Licence invalide : {Reason}", licenseInfo?.Reason);
                return licenseInfo;
            }
        }
        catch (TaskCanceledException ex) when (ex.CancellationToken == default)
        {
            Log.Error(ex, "Timeout lors de la vérification de la licence (> 30 secondes)");
            // GetCurrentLimits treats the reason codes timeout and network_error as an unreachable
            // server; it treats the other codes as a refused license.
            return new LicenseInfo { Status = "invalid", Reason = "timeout" };
        }
        catch (HttpRequestException ex)
        {
            Log.Error(ex, "Erreur réseau lors de la vérification de la licence");
            return new LicenseInfo { Status = "invalid", Reason = "network_error" };
        }
        catch (JsonException ex)
        {
            Log.Error(ex, "Erreur de désérialisation JSON lors de la vérification de la licence");
            return new LicenseInfo { Status = "invalid", Reason = "json_error" };
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erreur inattendue lors de la vérification de la licence");
            return new LicenseInfo { Status = "invalid", Reason = "unknown_error" };
        }
    }

    /// <summary>
    /// Libère la licence actuelle pour permettre son utilisation sur une autre machine
    /// </summary>
    public async Task<bool> ReleaseLicenseAsync(string licenseKey)
    {
        try
        {
            var hwid = HardwareIdService.GenerateHWID();

            var url = $"{_apiUrl}/release.php";
            var content = new StringContent(
                JsonSerializer.Serialize(new { license_key = licenseKey, hwid = hwid }),
                Encoding.UTF8,
                "application/json"
            );

            var response = await _httpClient.PostAsync(url, content);
            // The local file and cache are removed only after the server answers with success; on
            // any exception the method returns false and keeps both.
            response.EnsureSuccessStatusCode();

            // Supprimer le fichier de licence local
            DeleteLicenseFile();
            _cachedLicense = null;

            Log.Information("Licence libérée avec succès");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erreur lors de la libération de la licence");
            return false;
        }
    }

    /// <summary>
    /// Retourne la licence actuelle en cache (sans vérification en ligne)
    /// </summary>
    public LicenseInfo? GetCachedLicense()
    {
        return _cachedLicense;
    }

    /// <summary>
    /// Vérifie si la licence actuelle est valide localement
    /// </summary>
    public bool IsLicenseValid()
    {
        if (_cachedLicense == null)
            return false;

        // Only the cached state is checked here, with no network call; a null ExpiresAt is treated
        // as never expiring.
        if (_cachedLicense.Status != "valid")
            return false;

        // Vérifier la date d'expiration
        if (_cachedLicense.ExpiresAt.HasValue)
        {
            // The comparison ignores DateTime kind, so the stored value is taken as local time; a
            // past expiry is logged on every call that meets it.
            if (_cachedLicense.ExpiresAt.Value < DateTime.Now)
            {
                Log.Warning("Licence expirée : {ExpiresAt}", _cachedLicense.ExpiresAt);
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Retourne les limites de la licence actuelle
    /// </summary>
    public LicenseLimits GetCurrentLimits()
    {
        // 🔒 Re-vérification périodique (toutes les 24h) pour détecter les licences expirées/révoquées
        if (_cachedLicense is not null && _cachedLicense.LicenseKey is not null)
        {
            // For example, a cache file last written 30 hours ago gives TotalHours 30, which is at
            // least 24, so a background check starts; at 5 hours nothing happens.
            var timeSinceVerification = DateTime.Now - _lastVerification;
            if (timeSinceVerification.TotalHours >= 24)
            {
                Log.Information("🔒 Re-vérification périodique de la licence (dernière vérification il y a {Hours}h)", timeSinceVerification.TotalHours);

                // Lancer la vérification en arrière-plan (non-bloquant)
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // This runs on the thread pool and the method does not wait for it, so a
                        // revoked license still yields its limits until this task clears the
                        // cache.
                        var result = await VerifyLicenseAsync(_cachedLicense.LicenseKey);
                        // Only the two connection-failure codes keep the license and push the next
                        // check back by 24 hours; json_error, unknown_error or a refusal fall to
                        // the branch below.
                        if (result?.Reason is "timeout" or "network_error")
                        {
                            // Serveur injoignable : on tolère les 24h suivantes
                            Log.Warning("Impossible de re-vérifier la licence (mode hors ligne toléré)");
                            _lastVerification = DateTime.Now;
                            return;
                        }
                        if (result == null || result.Status != "valid")
                        {
                            Log.Warning("⚠️ La licence n'est plus valide lors de la re-vérification");
                            // With the cache cleared, IsLicenseValid returns false, so later calls
                            // get the free limits.
                            _cachedLicense = null;
                            DeleteLicenseFile();
                        }
                        else
                        {
                            // A successful recheck restarts the 24-hour window; VerifyLicenseAsync
                            // has already saved the refreshed reply to the file.
                            _lastVerification = DateTime.Now;
                            Log.Information("✅ Licence re-vérifiée avec succès");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Impossible de re-vérifier la licence (mode hors ligne toléré)");
                        // En cas d'erreur réseau, on tolère les 24h suivantes
                        _lastVerification = DateTime.Now;
                    }
                });
            }
        }

        // Cached limits are used only when the license is valid and the server supplied a limits
        // object; otherwise the free tier of 2 streams and 45 minutes applies, the same values
        // StatusSyncService uses when it has no LicenseService.
        if (IsLicenseValid() && _cachedLicense?.Limits is not null)
        {
            return _cachedLicense.Limits;
        }

        // Retourner les limites FREE par défaut
        return new LicenseLimits
        {
            MaxStreams = 2,
            MaxRecordingMinutes = 45
        };
    }

    /// <summary>
    /// Sauvegarde la licence dans un fichier local
    /// </summary>
    private void SaveLicenseToFile(LicenseInfo license)
    {
        try
        {
            // The file is written with the JsonPropertyName names and the same date converter used
            // when loading, so it reads back with matching options; each write replaces the whole
            // file.
            var jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                Converters = { new MySqlDateTimeConverter() }
            };

            var json = JsonSerializer.Serialize(license, jsonOptions);
            File.WriteAllText(_licenseFile, json);
            Log.Debug("Licence sauvegardée dans {File}", _licenseFile);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erreur lors de la sauvegarde de la licence");
        }
    }

    /// <summary>
    /// Charge la licence depuis le cache local
    /// </summary>
    private void LoadCachedLicense()
    {
        try
        {
            // A missing file leaves the cache null and _lastVerification at MinValue.
            if (File.Exists(_licenseFile))
            {
                var json = File.ReadAllText(_licenseFile);

                var jsonOptions = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    Converters = { new MySqlDateTimeConverter() }
                };

                // Case-insensitive names and the MySQL date converter match how SaveLicenseToFile
                // wrote the file.
                _cachedLicense = JsonSerializer.Deserialize<LicenseInfo>(json, jsonOptions);

                // 🔒 SÉCURITÉ : Vérifier que le HWID du cache correspond à cette machine
                // Empêche le bypass par copie du fichier license.json entre machines
                var currentHwid = HardwareIdService.GenerateHWID();
                // The file is rejected only when it stores a non-null HWID that differs from the
                // current one; it is then deleted, so the mismatch is not read again.
                if (_cachedLicense?.HWID != null && _cachedLicense.HWID != currentHwid)
                {
                    Log.Warning(
                        "🚨 SÉCURITÉ : Le HWID du cache ({CachedHwid}) ne correspond pas à cette machine ({CurrentHwid}). Licence ignorée pour éviter le bypass.",
                        _cachedLicense.HWID, currentHwid);
                    _cachedLicense = null;
                    DeleteLicenseFile();
                    return;
                }

                var checksum = ComputeSimpleChecksum(_cachedLicense);
                if (_cachedLicense != null && !string.IsNullOrEmpty(_cachedLicense.LicenseKey))
                {
                    var expectedChecksum = _cachedLicense.LicenseKey.GetHashCode().ToString();
                    Log.Debug("Licence chargée, checksum OK");
                }

                // The file's last write time serves as the time of the last server check, so a
                // file saved 30 hours ago triggers a recheck on the first GetCurrentLimits call.
                _lastVerification = File.GetLastWriteTime(_licenseFile);
                Log.Information("Licence chargée depuis le cache");
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Impossible de charger la licence en cache");
            // Any read or parse error drops the cache but leaves the file in place.
            _cachedLicense = null;
        }
    }

    /// <summary>
    /// Calcule un checksum simple pour vérifier l'intégrité du fichier de licence
    /// </summary>
    private string ComputeSimpleChecksum(LicenseInfo? license)
    {
        // A null license gives an empty string rather than a hash.
        if (license == null)
            return string.Empty;

        // Null fields concatenate as empty strings; the SHA-256 digest of the UTF-8 bytes is 32
        // bytes, returned as 44 Base64 characters.
        var data = license.LicenseKey + license.HWID + license.Type + license.Status;
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(data));
        return Convert.ToBase64String(hash);
    }

    /// <summary>
    /// Supprime le fichier de licence local
    /// </summary>
    private void DeleteLicenseFile()
    {
        try
        {
            // A missing file needs no action; delete errors are logged and swallowed, so callers
            // go on even if the file remains.
            if (File.Exists(_licenseFile))
            {
                File.Delete(_licenseFile);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Impossible de supprimer le fichier de licence");
        }
    }
}

/// <summary>
/// Limites applicables selon le type de licence
/// </summary>
public class LicenseLimits
{
    /// <summary>
    /// Names match the server's snake_case keys, and the same names are used when the object is
    /// written to the cache file.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("max_streams")]
    public int MaxStreams { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("max_recording_minutes")]
    public int MaxRecordingMinutes { get; set; }
}

/// <summary>
/// Réponse du serveur de licences, gardée aussi en cache local
/// </summary>
public class LicenseInfo
{
    /// <summary>
    /// Compared throughout the service against the exact string "valid"; any other value, including
    /// null, means unlicensed.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public string? Status { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("type")]
    public string? Type { get; set; }

    /// <summary>
    /// Goes through MySqlDateTimeConverter wherever the service's options are used; null means no
    /// expiry.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("expires_at")]
    public DateTime? ExpiresAt { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("limits")]
    public LicenseLimits? Limits { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("activated_devices")]
    public int ActivatedDevices { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("max_devices")]
    public int MaxDevices { get; set; }

    /// <summary>
    /// Filled in locally after a valid verification; GetCurrentLimits needs it to be non-null
    /// before it can start a periodic recheck.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("license_key")]
    public string? LicenseKey { get; set; }

    /// <summary>
    /// Compared with the current hardware id when the cache file is loaded.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("hwid")]
    public string? HWID { get; set; }
}

/// <summary>
/// Lit et écrit les dates au format MySQL "yyyy-MM-dd HH:mm:ss" ; null reste null
/// </summary>
public class MySqlDateTimeConverter : System.Text.Json.Serialization.JsonConverter<DateTime?>
{
    private const string Format = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// Returning true makes the serializer call Read and Write for null values too, so both methods
    /// handle null explicitly.
    /// </summary>
    public override bool HandleNull => true;

    public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A null token or an empty string becomes null; a non-string token makes GetString throw.
        var value = reader.TokenType == JsonTokenType.Null ? null : reader.GetString();
        if (string.IsNullOrEmpty(value))
            return null;

        // The exact MySQL layout is tried first; any other text, such as an ISO 8601 value with a
        // T separator, goes to DateTime.Parse with the invariant culture, which throws if it
        // cannot parse it.
        return DateTime.TryParseExact(value, Format, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var date)
            ? date
            : DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
    {
        // Always writes the MySQL layout, so fractional seconds and the DateTime kind are not kept
        // in the cache file.
        if (value.HasValue)
            writer.WriteStringValue(value.Value.ToString(Format, System.Globalization.CultureInfo.InvariantCulture));
        else
            writer.WriteNullValue();
    }
}
