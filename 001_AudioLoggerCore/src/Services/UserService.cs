/*
 * Keeps user accounts in a JSON file that is read into memory at construction and read again
 * whenever a file watcher sees the file change on disk. Each change finds the account in the
 * in-memory list under the shared lock, edits it and rewrites the whole file, so a reload cannot
 * land between the edit and the save. Passwords are stored only as BCrypt hashes, and deleting an
 * account marks it inactive instead of removing it. Saves made here also change the file, so they
 * raise the watcher and cause a reload of the content just written.
 */
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Serilog;
using AudioLogger.Core.Models;

namespace AudioLogger.Core.Services;

/// <summary>
/// Dispose stops the file watcher; until then, outside edits to the file keep being reloaded.
/// </summary>
public class UserService : IDisposable
{
    private readonly string _usersFilePath;
    /// <summary>
    /// Stays null when the path has no directory part or the watcher could not be created, and the
    /// service then runs without live reload.
    /// </summary>
    private FileSystemWatcher? _fileWatcher;
    /// <summary>
    /// LoadUsers replaces this list as a whole rather than editing it.
    /// </summary>
    private List<User> _users = new();
    /// <summary>
    /// Held by reloads, saves and every change from its lookup to its save, so a reload cannot
    /// replace the list in between and drop the change.
    /// </summary>
    private readonly object _lock = new();

    public UserService(string? usersFilePath = null)
    {
        // Without an explicit path, users.json in the application's base directory is used.
        _usersFilePath = usersFilePath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.json");
        var loaded = LoadUsers();
        
        // Créer les utilisateurs par défaut (admin et user) si aucun utilisateur n'existe
        if (loaded && !_users.Any())
        {
            // Runs only for a missing file or an empty list. A file that failed to read or parse
            // is left as it is, so its accounts are not overwritten by the defaults.
            CreateDefaultUsers();
        }

        // Surveiller les changements du fichier
        SetupFileWatcher();
    }

    private void SetupFileWatcher()
    {
        try
        {
            var directory = Path.GetDirectoryName(_usersFilePath);
            var filename = Path.GetFileName(_usersFilePath);
            
            if (directory != null && filename != null)
            {
                _fileWatcher = new FileSystemWatcher(directory, filename);
                _fileWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size;
                // FileSystemWatcher raises Changed on a thread-pool thread, so the handler can run
                // at the same time as a request; the lock in ReloadUsers covers that.
                _fileWatcher.Changed += OnUsersFileChanged;
                _fileWatcher.EnableRaisingEvents = true;
                
                Log.Information("Surveillance du fichier utilisateurs activée : {FilePath}", _usersFilePath);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Impossible de configurer la surveillance du fichier utilisateurs");
        }
    }

    private void OnUsersFileChanged(object sender, FileSystemEventArgs e)
    {
        // This blocks the watcher's callback thread for 100 ms; if the writer is still busy after
        // that, parsing can fail and LoadUsers keeps the previous list.
        System.Threading.Thread.Sleep(100); // Attendre que l'écriture soit terminée
        Log.Information("Fichier utilisateurs modifié, rechargement...");
        ReloadUsers();
    }

    public void ReloadUsers()
    {
        lock (_lock)
        {
            LoadUsers();
        }
    }

    /// <summary>
    /// On any read or parse error the previous users are kept and false is returned.
    /// </summary>
    private bool LoadUsers()
    {
        try
        {
            // A missing file counts as a successful load of zero users, which lets the constructor
            // write the default accounts.
            if (File.Exists(_usersFilePath))
            {
                var json = File.ReadAllText(_usersFilePath);
                // A file holding the JSON literal null yields an empty list and still returns
                // true, so at construction it is replaced by the defaults.
                _users = JsonConvert.DeserializeObject<List<User>>(json) ?? new List<User>();
                Log.Information("Utilisateurs chargés depuis {FilePath} ({Count} utilisateurs)", 
                    _usersFilePath, _users.Count);
            }
            else
            {
                Log.Information("Aucun fichier utilisateurs trouvé, création d'un nouveau fichier");
                _users = new List<User>();
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erreur lors du chargement des utilisateurs");
            return false;
        }
    }

    private bool SaveUsers()
    {
        try
        {
            // Callers already hold _lock; C# locks are reentrant on the same thread, so taking it
            // again here does not block.
            lock (_lock)
            {
                var json = JsonConvert.SerializeObject(_users, Formatting.Indented);
                // Overwrites the whole file; a failure is logged and returned, so a change that
                // was not written is reported as failed (it stays in memory only).
                File.WriteAllText(_usersFilePath, json);
                Log.Information("Utilisateurs sauvegardés dans {FilePath}", _usersFilePath);
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erreur lors de la sauvegarde des utilisateurs");
            return false;
        }
    }

    /// <summary>
    /// Adds one Admin and one User account with fixed passwords and saves them. The result of
    /// SaveUsers is ignored, so the accounts exist in memory even if the file could not be written.
    /// </summary>
    private void CreateDefaultUsers()
    {
        var adminUser = new User
        {
            Username = "admin",
            PasswordHash = BCrypt.Net.BCrypt.HashPassword("admin123"),
            Role = UserRole.Admin,
            IsActive = true
        };
        
        _users.Add(adminUser);
        
        // Créer aussi un utilisateur standard par défaut
        var normalUser = new User
        {
            Username = "user",
            PasswordHash = BCrypt.Net.BCrypt.HashPassword("user123"),
            Role = UserRole.User,
            IsActive = true
        };
        
        _users.Add(normalUser);
        
        SaveUsers();
        
        Log.Warning("Utilisateurs par défaut créés :");
        Log.Warning("  - Admin: admin / admin123 (Accès complet)");
        Log.Warning("  - User: user / user123 (Lecture seule)");
        Log.Warning("CHANGEZ CES MOTS DE PASSE !");
    }

    /// <summary>
    /// Matches the name without regard to case among active accounts only, then checks the password
    /// against the stored hash. On success LastLogin is set and the file saved; a failed save does
    /// not fail the login. The stored object itself is returned, not a copy.
    /// </summary>
    public User? Authenticate(string username, string password)
    {
        try
        {
            lock (_lock)
            {
                // CreateUser refuses names that differ only in case, but a loaded file is not
                // checked, so with such entries the first one in the list is used.
                var user = _users.FirstOrDefault(u => 
                    u.Username.Equals(username, StringComparison.OrdinalIgnoreCase) && u.IsActive);
            
                if (user == null)
                {
                    Log.Warning("Tentative de connexion avec un utilisateur inexistant : {Username}", username);
                    return null;
                }

                // Vérifier le mot de passe avec BCrypt
                if (!BCrypt.Net.BCrypt.Verify(password, user.PasswordHash))
                {
                    Log.Warning("Mot de passe incorrect pour l'utilisateur : {Username}", username);
                    return null;
                }

                // Mettre à jour la date de dernière connexion
                user.LastLogin = DateTime.Now;
                SaveUsers();

                Log.Information("Utilisateur authentifié avec succès : {Username} (Rôle: {Role})", 
                    username, user.Role);
            
                return user;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erreur lors de l'authentification de l'utilisateur {Username}", username);
            return null;
        }
    }

    /// <summary>
    /// Unlike GetAllUsers, this returns the stored object, hash included, and finds inactive
    /// accounts too.
    /// </summary>
    public User? GetUserById(string userId)
    {
        return _users.FirstOrDefault(u => u.Id == userId);
    }

    /// <summary>
    /// Also finds inactive accounts, with the same case-insensitive match as Authenticate.
    /// </summary>
    public User? GetUserByUsername(string username)
    {
        return _users.FirstOrDefault(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
    }

    public List<User> GetAllUsers()
    {
        // Builds new objects with active accounts only and leaves out PasswordHash, so changing
        // the result does not touch the stored users.
        return _users.Where(u => u.IsActive).Select(u => new User
        {
            Id = u.Id,
            Username = u.Username,
            Role = u.Role,
            IsActive = u.IsActive,
            CreatedAt = u.CreatedAt,
            LastLogin = u.LastLogin
        }).ToList();
    }

    public bool CreateUser(string username, string password, UserRole role)
    {
        try
        {
            lock (_lock)
            {
                // Inactive accounts are checked too, so a deactivated name cannot be reused;
                // "Admin" is refused when "admin" exists.
                if (_users.Any(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase)))
                {
                    Log.Warning("Tentative de création d'un utilisateur existant : {Username}", username);
                    return false;
                }

                var user = new User
                {
                    Username = username,
                    PasswordHash = BCrypt.Net.BCrypt.HashPassword(password),
                    Role = role,
                    IsActive = true
                };

                _users.Add(user);
                // On a failed save the account stays in the in-memory list, yet false is returned.
                if (!SaveUsers()) return false;

                Log.Information("Utilisateur créé : {Username} (Rôle: {Role})", username, role);
                return true;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erreur lors de la création de l'utilisateur {Username}", username);
            return false;
        }
    }

    /// <summary>
    /// Works on inactive accounts as well; the new password is hashed with a fresh BCrypt salt
    /// before it is stored.
    /// </summary>
    public bool ChangePassword(string userId, string newPassword)
    {
        try
        {
            lock (_lock)
            {
                var user = _users.FirstOrDefault(u => u.Id == userId);
                if (user == null)
                {
                    Log.Warning("Utilisateur introuvable pour changement de mot de passe : {UserId}", userId);
                    return false;
                }

                user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(newPassword);
                if (!SaveUsers()) return false;

                Log.Information("Mot de passe changé pour l'utilisateur : {Username}", user.Username);
                return true;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erreur lors du changement de mot de passe pour l'utilisateur {UserId}", userId);
            return false;
        }
    }

    /// <summary>
    /// A soft delete: the account keeps its Id and hash. Calling this again for the same Id
    /// succeeds again, because the lookup ignores IsActive.
    /// </summary>
    public bool DeleteUser(string userId)
    {
        try
        {
            lock (_lock)
            {
                var user = _users.FirstOrDefault(u => u.Id == userId);
                if (user == null)
                {
                    Log.Warning("Utilisateur introuvable pour suppression : {UserId}", userId);
                    return false;
                }

                // Marquer comme inactif au lieu de supprimer (pour l'audit)
                user.IsActive = false;
                if (!SaveUsers()) return false;

                Log.Information("Utilisateur désactivé : {Username}", user.Username);
                return true;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erreur lors de la suppression de l'utilisateur {UserId}", userId);
            return false;
        }
    }

    /// <summary>
    /// Applies to inactive accounts too; the new role is seen by later Authenticate calls, since
    /// they return the stored object.
    /// </summary>
    public bool UpdateUserRole(string userId, UserRole newRole)
    {
        try
        {
            lock (_lock)
            {
                var user = _users.FirstOrDefault(u => u.Id == userId);
                if (user == null)
                {
                    Log.Warning("Utilisateur introuvable pour changement de rôle : {UserId}", userId);
                    return false;
                }

                user.Role = newRole;
                if (!SaveUsers()) return false;

                Log.Information("Rôle changé pour l'utilisateur {Username} : {NewRole}", user.Username, newRole);
                return true;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erreur lors du changement de rôle pour l'utilisateur {UserId}", userId);
            return false;
        }
    }

    public void Dispose()
    {
        // Only the watcher holds resources; the in-memory list needs no cleanup.
        _fileWatcher?.Dispose();
    }
}
