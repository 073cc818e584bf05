namespace AudioLogger.Core.Models;

/// <summary>
/// Rôles utilisateur
/// </summary>
public enum UserRole
{
    /// <summary>
    /// The order matters if roles are stored as numbers: 0 is User and 1 is Admin.
    /// </summary>
    User,   // Lecteur - peut consulter les logs
    Admin   // Administrateur - accès complet
}
