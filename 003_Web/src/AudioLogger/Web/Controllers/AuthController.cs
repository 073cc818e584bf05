/*
 * Manages user accounts over HTTP and issues the signed bearer tokens that the rest of the API
 * checks. Storage and password checks are left to UserService. Login validates the credentials,
 * then GenerateToken puts the user's id, name and role into a token signed with the Jwt:Key value,
 * which Program adds to configuration before this controller is built. The other endpoints depend
 * on the authentication middleware turning that token back into User claims: role checks read the
 * role claim, while ChangePassword and GetCurrentUser read the id claim. Failures come back as
 * JSON objects with an error field and a 400, 401, 403 or 404 status.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using AudioLogger.Core.Services;
using AudioLogger.Core.Models;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;
using System.Text;

namespace AudioLogger.Web.Controllers;

[ApiController]
[Route("api/[controller]")]
public class AuthController : ControllerBase
{
    private readonly UserService _userService;
    private readonly string _jwtKey;

    public AuthController(UserService userService, IConfiguration configuration)
    {
        _userService = userService;
        // La clé tirée par Program.cs au démarrage, qui sert aussi à valider les jetons
        _jwtKey = configuration["Jwt:Key"]!;
    }

    [HttpPost("login")]
    [AllowAnonymous]
    public IActionResult Login([FromBody] LoginRequest request)
    {
        // Any null result from Authenticate gives the same 401 with the same message, whatever
        // made the check fail.
        var user = _userService.Authenticate(request.Username, request.Password);
        if (user == null)
        {
            return Unauthorized(new { error = "Identifiants invalides" });
        }

        var token = GenerateToken(user);
        // Role is sent as the enum name, the same string GenerateToken writes into the role claim,
        // so a client can compare it with the role names used in the Authorize attributes.
        return Ok(new
        {
            token = token,
            username = user.Username,
            role = user.Role.ToString(),
            userId = user.Id
        });
    }

    [HttpGet("users")]
    [Authorize(Roles = "Admin")]
    public IActionResult GetUsers()
    {
        var users = _userService.GetAllUsers();
        return Ok(users);
    }

    [HttpPost("users")]
    [Authorize(Roles = "Admin")]
    public IActionResult CreateUser([FromBody] CreateUserRequest request)
    {
        // The parse ignores case, so "admin" and "Admin" give the same value. A body without a
        // Role field arrives as "User" because of the default in CreateUserRequest.
        if (!Enum.TryParse<UserRole>(request.Role, true, out var role))
        {
            return BadRequest(new { error = "Rôle invalide" });
        }

        // Every false result from the service is reported as an existing username; this method has
        // no other failure reason.
        var success = _userService.CreateUser(request.Username, request.Password, role);
        if (!success)
        {
            return BadRequest(new { error = "L'utilisateur existe déjà" });
        }

        return Ok(new { message = "Utilisateur créé avec succès" });
    }

    [HttpPut("users/{userId}/password")]
    [Authorize]
    public IActionResult ChangePassword(string userId, [FromBody] ChangePasswordRequest request)
    {
        // This is the NameIdentifier claim that GenerateToken fills with user.Id. It is null when
        // the token has no such claim, and null never equals a route value, so in that case only
        // an admin gets past the check below.
        var currentUserId = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        var isAdmin = User.IsInRole("Admin");

        // Les non-admins ne peuvent changer que leur propre mot de passe
        if (userId != currentUserId && !isAdmin)
        {
            // An admin passes the check for any userId, including ids that match no account; those
            // then reach the 404 below.
            return Forbid();
        }

        var success = _userService.ChangePassword(userId, request.NewPassword);
        if (!success)
        {
            return NotFound(new { error = "Utilisateur introuvable" });
        }

        return Ok(new { message = "Mot de passe changé avec succès" });
    }

    [HttpDelete("users/{userId}")]
    [Authorize(Roles = "Admin")]
    public IActionResult DeleteUser(string userId)
    {
        // No check on which id is deleted is made here. The service's false result becomes a 404.
        var success = _userService.DeleteUser(userId);
        if (!success)
        {
            return NotFound(new { error = "Utilisateur introuvable" });
        }

        return Ok(new { message = "Utilisateur supprimé avec succès" });
    }

    [HttpPut("users/{userId}/role")]
    [Authorize(Roles = "Admin")]
    public IActionResult UpdateRole(string userId, [FromBody] UpdateRoleRequest request)
    {
        if (!Enum.TryParse<UserRole>(request.Role, true, out var role))
        {
            return BadRequest(new { error = "Rôle invalide" });
        }

        var success = _userService.UpdateUserRole(userId, role);
        if (!success)
        {
            return NotFound(new { error = "Utilisateur introuvable" });
        }

        return Ok(new { message = "Rôle mis à jour avec succès" });
    }

    [HttpGet("me")]
    [Authorize]
    public IActionResult GetCurrentUser()
    {
        // The id comes from the token, but the user is loaded again from the service, so a deleted
        // account gets a 404 even while its token has not expired.
        var userId = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        if (userId == null)
        {
            return Unauthorized();
        }

        var user = _userService.GetUserById(userId);
        if (user == null)
        {
            return NotFound();
        }

        // The role returned is the stored one, which can differ from the role claim in the
        // caller's token if UpdateRole ran after that token was issued.
        return Ok(new
        {
            id = user.Id,
            username = user.Username,
            role = user.Role.ToString(),
            lastLogin = user.LastLogin
        });
    }

    /// <summary>
    /// Builds a compact JWT whose issuer, audience and key must match the validation parameters set
    /// in Program, or every request carrying it is rejected. The key is the UTF-8 bytes of the
    /// Base64 text in Jwt:Key, encoded exactly as Program encodes it for validation. The role claim
    /// holds user.Role.ToString(), so a role change only reaches tokens issued at the next login.
    /// With Expires set to now plus 7 days, a token issued at 10:00 UTC is rejected from 10:00 UTC
    /// seven days later, apart from the small clock skew the validator allows.
    /// </summary>
    private string GenerateToken(User user)
    {
        var tokenHandler = new JwtSecurityTokenHandler();
        var key = Encoding.UTF8.GetBytes(_jwtKey);

        var tokenDescriptor = new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.Name, user.Username),
                new Claim(ClaimTypes.NameIdentifier, user.Id),
                new Claim(ClaimTypes.Role, user.Role.ToString())
            }),
            Expires = DateTime.UtcNow.AddDays(7),
            Issuer = "AudioLogger",
            Audience = "AudioLoggerClient",
            SigningCredentials = new SigningCredentials(
                new SymmetricSecurityKey(key),
                SecurityAlgorithms.HmacSha256Signature)
        };

        var token = tokenHandler.CreateToken(tokenDescriptor);
        return tokenHandler.WriteToken(token);
    }
}

/// <summary>
/// These request bodies are bound from JSON. Their strings default to empty, so a missing field
/// arrives as an empty string rather than null.
/// </summary>
public class LoginRequest
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

/// <summary>
/// Role defaults to "User" when the body leaves it out. That value then goes through the same
/// case-insensitive parse as any value sent.
/// </summary>
public class CreateUserRequest
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Role { get; set; } = "User";
}

public class ChangePasswordRequest
{
    public string NewPassword { get; set; } = string.Empty;
}

public class UpdateRoleRequest
{
    public string Role { get; set; } = string.Empty;
}
