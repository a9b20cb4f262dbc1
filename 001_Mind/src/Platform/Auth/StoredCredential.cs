using Mind.Data.Cloud;

namespace Mind.Platform.Auth;

/// <summary>El inicio de sesión guardado: con qué se entró, en qué Nube, el acceso y quién es.</summary>
public sealed class StoredCredential
{
    public const string GoogleProvider = "google";

    public string Provider { get; set; } = "";
    public string CloudUrl { get; set; } = "";
    public string AccessToken { get; set; } = "";

    /// <summary>Vacía cuando la entrada no dio clave de renovación: al caducar el acceso hay que volver a entrar.</summary>
    public string RefreshToken { get; set; } = "";
    public DateTimeOffset ExpiresAtUtc { get; set; }
    public string UserId { get; set; } = "";
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";

    /// <summary>La sesión que este inicio da a <see cref="SessionManager"/>; null si no tiene acceso o cuenta válidos.</summary>
    public AuthSession? ToSession() =>
        AccessToken.Length > 0 && Guid.TryParse(UserId, out var user)
            ? new AuthSession(AccessToken, RefreshToken, ExpiresAtUtc, user, Email, Name.Length > 0 ? Name : null)
            : null;
}
