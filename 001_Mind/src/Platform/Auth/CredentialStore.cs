using System.Text.Json;
using Mind.Data.Cloud;

namespace Mind.Platform.Auth;

/// <summary>
/// El único fichero del inicio de sesión. También es el almacén de <see cref="SessionManager"/>: una sesión renovada
/// se escribe en el mismo inicio y conserva con qué se entró, así que la app nunca tiene dos ficheros que no coinciden.
/// </summary>
public sealed class CredentialStore(string path) : ISessionStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public Task SaveAsync(StoredCredential credential)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        return File.WriteAllTextAsync(path, JsonSerializer.Serialize(credential, Options));
    }

    /// <summary>El inicio guardado; null si no hay o el fichero no se puede leer.</summary>
    public StoredCredential? LoadCredential()
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<StoredCredential>(File.ReadAllText(path), Options) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public AuthSession? Load() => LoadCredential()?.ToSession();

    /// <summary>Writes a session into the login; the provider, cloud and role stay while the account is the same.</summary>
    public void Save(AuthSession? session)
    {
        if (session is null)
        {
            Clear();
            return;
        }

        var saved = LoadCredential();
        var credential = saved is not null && saved.UserId == session.UserId.ToString("D") ? saved : new StoredCredential();
        credential.AccessToken = session.AccessToken;
        credential.RefreshToken = session.RefreshToken;
        credential.ExpiresAtUtc = session.ExpiresAt;
        credential.UserId = session.UserId.ToString("D");
        credential.Email = session.Email;
        credential.Name = session.Name ?? "";
        SaveAsync(credential).GetAwaiter().GetResult();
    }

    public void Clear() => File.Delete(path);
}
