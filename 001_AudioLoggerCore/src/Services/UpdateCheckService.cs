/*
 * Asks the update server whether a newer release exists for a given version and returns its parsed
 * answer. CheckForUpdateAsync sends a GET with the version in the query string, deserializes the
 * body into UpdateInfo and logs the outcome. Every failure path returns null instead of throwing.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Serilog;

namespace AudioLogger.Core.Services;

/// <summary>
/// Service de vérification des mises à jour AudioLogger
/// </summary>
public class UpdateCheckService
{
    private readonly string _apiUrl;
    private readonly HttpClient _httpClient;

    public UpdateCheckService(string apiUrl = "https://api.license-server.example")
    {
        _apiUrl = apiUrl;
        // A request that takes over 10 seconds ends in a TaskCanceledException, which is handled
        // below as a timeout.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>
    /// Vérifie les mises à jour disponibles sur le serveur
    /// </summary>
    /// <param name="currentVersion">Version actuelle de l'application</param>
    /// <returns>Informations de mise à jour ou null en cas d'erreur</returns>
    public async Task<UpdateInfo?> CheckForUpdateAsync(string currentVersion)
    {
        try
        {
            // currentVersion is placed in the query string exactly as given.
            var url = $"{_apiUrl}/update-check.php?version={currentVersion}";
            
            Log.Information("Vérification des mises à jour : {Url}", url);

            var response = await _httpClient.GetAsync(url);
            // A non-success status throws HttpRequestException, so server errors return null just
            // like network failures.
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            Log.Debug("Réponse API: {Json}", json);

            // With default options, fields are matched only through UpdateInfo's JsonPropertyName
            // attributes, case-sensitively.
            var updateInfo = JsonSerializer.Deserialize<UpdateInfo>(json);

            if (updateInfo?.Success == true)
            {
                Log.Information("Vérification réussie - Version actuelle: {Current}, Dernière version: {Latest}, Mise à jour disponible: {Available}",
                    updateInfo.CurrentVersion,
                    updateInfo.LatestVersion,
                    updateInfo.UpdateAvailable);
            }

            // The parsed object is returned even when Success is false, so callers must check
            // Success before using the other fields; a body of literal null returns null.
            return updateInfo;
        }
        catch (HttpRequestException ex)
        {
            Log.Warning(ex, "Erreur réseau lors de la vérification des mises à jour");
            return null;
        }
        catch (TaskCanceledException ex)
        {
            Log.Warning(ex, "Timeout lors de la vérification des mises à jour");
            return null;
        }
        catch (Exception ex)
        {
            // Any other error, including malformed JSON, is logged at error level and also returns
            // null.
            Log.Error(ex, "Erreur lors de la vérification des mises à jour");
            return null;
        }
    }
}

/// <summary>
/// Réponse du serveur de mises à jour
/// </summary>
public class UpdateInfo
{
    [System.Text.Json.Serialization.JsonPropertyName("success")]
    public bool Success { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("current_version")]
    public string? CurrentVersion { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("latest_version")]
    public string? LatestVersion { get; set; }

    /// <summary>
    /// Taken from the server's reply; this class makes no version comparison of its own.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("update_available")]
    public bool UpdateAvailable { get; set; }

    /// <summary>
    /// Null when the server leaves the field out.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("release_notes")]
    public string[]? ReleaseNotes { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("download_url")]
    public string? DownloadUrl { get; set; }
}
