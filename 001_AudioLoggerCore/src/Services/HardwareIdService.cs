/*
 * Builds a short machine identifier from hardware serials read through WMI. The processor id,
 * baseboard serial and disk serial are joined with "|", skipping empty ones, hashed with SHA-256,
 * and the first 10 hex characters are prefixed with "PC-". If a step throws outside the per-part
 * handlers, the machine name's hash code is used instead.
 */
namespace AudioLogger.Core.Services;

using System.Management;
using System.Security.Cryptography;
using System.Text;
using Serilog;

public class HardwareIdService
{
    public static string GenerateHWID()
    {
        try
        {
            var components = new List<string>
            {
                GetProcessorId(),
                GetMotherboardId(),
                GetDiskId()
            };

            // Example: with no disk serial only "cpu|board" is hashed, so a part that goes missing
            // changes the identifier.
            var combinedString = string.Join("|", components.Where(c => !string.IsNullOrEmpty(c)));
            var hash = ComputeSHA256(combinedString);
            
            // Prendre les 10 premiers caractères du hash et le prefixer
            var hwid = "PC-" + hash.Substring(0, 10).ToUpper();
            
            // Ten hex characters keep 40 of the hash's 256 bits, so every ID from this path is
            // "PC-" plus 10 characters.
            Log.Information("HWID généré : {HWID}", hwid);
            return hwid;
        }
        catch (Exception ex)
        {
            // The fallback is "PC-" plus the hex form of a 32-bit hash code, at most 8 characters,
            // so its shape differs from the hashed form.
            Log.Error(ex, "Erreur lors de la génération du HWID");
            // Fallback : utiliser le nom de la machine
            return "PC-" + Environment.MachineName.GetHashCode().ToString("X");
        }
    }

    private static string GetProcessorId()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            // Each query returns the first non-empty value; a failing query is logged and yields
            // an empty string, which the caller drops.
            foreach (var obj in searcher.Get())
            {
                var id = obj["ProcessorId"]?.ToString();
                if (!string.IsNullOrEmpty(id))
                    return id;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Impossible de récupérer l'ID du processeur");
        }
        return string.Empty;
    }

    private static string GetMotherboardId()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
            foreach (var obj in searcher.Get())
            {
                var serial = obj["SerialNumber"]?.ToString();
                if (!string.IsNullOrEmpty(serial))
                    return serial;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Impossible de récupérer l'ID de la carte mère");
        }
        return string.Empty;
    }

    private static string GetDiskId()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive");
            foreach (var obj in searcher.Get())
            {
                // Only the disk serial is trimmed, so spaces around it do not change the hash.
                var serial = obj["SerialNumber"]?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(serial))
                    return serial;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Impossible de récupérer l'ID du disque");
        }
        return string.Empty;
    }

    private static string ComputeSHA256(string input)
    {
        using var sha256 = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(input);
        var hash = sha256.ComputeHash(bytes);
        // The 32 hash bytes become 64 uppercase hex characters once BitConverter's dashes are
        // removed.
        return BitConverter.ToString(hash).Replace("-", "");
    }
}
