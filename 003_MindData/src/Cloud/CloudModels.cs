namespace Mind.Data.Cloud;

/// <summary>Dónde está la Nube: la dirección del proyecto (acabada en "/" si lleva ruta) y su clave pública.</summary>
public sealed record SupabaseConfig(Uri Url, string PublishableKey);

/// <summary>La sesión de una cuenta: el acceso, la clave para renovarlo y quién es.</summary>
public sealed record AuthSession(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset ExpiresAt,
    Guid UserId,
    string Email,
    string? Name);

/// <summary>Dónde se guarda la sesión entre arranques.</summary>
public interface ISessionStore
{
    AuthSession? Load();

    void Save(AuthSession? session);

    /// <summary>Borra la sesión guardada.</summary>
    void Clear();
}

/// <summary>Este equipo, tal como se apunta en la Nube.</summary>
public sealed record DeviceInfo(Guid Id, string DeviceName, string AppVersion, string OsVersion);

/// <summary>El uso de la IA en el mes: lo gastado, el tope y cuándo vuelve a cero.</summary>
public sealed record AiQuota(string Plan, int Used, int MonthlyLimit, DateTimeOffset? ResetsAt, string Scope);

/// <summary>El plan de la cuenta y cuándo caduca; "free" sin caducidad si no hay otro.</summary>
public sealed record PlanStatus(string Plan, DateTimeOffset? ExpiresAt);

/// <summary>Un fallo de la Nube con un mensaje para la persona y, si lo hubo, el estado HTTP.</summary>
public sealed class CloudException(string message, int? statusCode = null, Exception? inner = null)
    : Exception(message, inner)
{
    public int? StatusCode { get; } = statusCode;
}
