/*
 * Holds one web-interface account: a GUID Id generated at creation, a name, a password hash, a
 * role, an active flag, a creation time and a last login that starts null.
 */
namespace AudioLogger.Core.Models;

/// <summary>
/// Utilisateur de l'interface Web
/// </summary>
public class User
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Username { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public UserRole Role { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? LastLogin { get; set; }
}
