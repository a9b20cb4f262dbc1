using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.DataProtection;
using Mind.Core.Connections;

namespace Mind.Platform;

/// <summary>Lo guardado de un servicio: su aplicación (client id), su acceso, su clave y cuándo cambió.</summary>
public sealed class ConnectionCredential
{
    public string ServiceId { get; set; } = "";
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public string? ApiKey { get; set; }
    public string? Label { get; set; }
    /// <summary>Unix milliseconds of the last change.</summary>
    public long Updated { get; set; }
}

/// <summary>
/// Las conexiones, una entrada por servicio, en un fichero JSON de la carpeta de datos
/// (<see cref="Mind.Core.Persistence.AppPaths.ConnectionsPath"/>). La clave de API se guarda cifrada, como
/// promete el texto de Claude, con las claves de cifrado en la carpeta <c>keys</c> de al lado.
/// </summary>
public sealed class ConnectionStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _path;
    private readonly IDataProtector _protector;
    private readonly Dictionary<string, ConnectionCredential> _entries;
    private readonly SemaphoreSlim _writing = new(1, 1);

    public ConnectionStore(string path)
    {
        _path = path;
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        _protector = DataProtectionProvider.Create(new DirectoryInfo(Path.Combine(folder, "keys"))).CreateProtector("Mind.Connections");
        _entries = File.Exists(path)
            ? JsonSerializer.Deserialize<List<ConnectionCredential>>(File.ReadAllText(path), Json)!.ToDictionary(c => c.ServiceId)
            : [];
        foreach (var entry in _entries.Values) entry.ApiKey = Unprotect(entry.ApiKey);
        Clients = new ConnectionClients(_entries.Values.ToDictionary(c => c.ServiceId, c => new ConnectionClient(c.ClientId, c.ClientSecret)));
    }

    /// <summary>The client ids kept here, as OAuthConnector reads them; kept in step with the store.</summary>
    public ConnectionClients Clients { get; }

    /// <summary>Lo guardado de un servicio, o null.</summary>
    public ConnectionCredential? Get(string serviceId)
    {
        lock (_entries) return _entries.GetValueOrDefault(serviceId);
    }

    /// <summary>Guarda la entrada de su servicio, en lugar de la que hubiera.</summary>
    public Task UpdateAsync(ConnectionCredential credential)
    {
        lock (_entries)
        {
            _entries[credential.ServiceId] = credential;
            Clients.Set(credential.ServiceId, new ConnectionClient(credential.ClientId, credential.ClientSecret));
        }

        return SaveAsync();
    }

    /// <summary>Olvida todo lo de un servicio, también su client id.</summary>
    public Task RemoveAsync(string serviceId)
    {
        lock (_entries)
        {
            _entries.Remove(serviceId);
            Clients.Set(serviceId, new ConnectionClient(null, null));
        }

        return SaveAsync();
    }

    /// <summary>The key of the cx.claude connection, or null.</summary>
    public string? ClaudeKey() => Get(ConnectionCatalog.Claude.Id)?.ApiKey is { Length: > 0 } key ? key : null;

    private async Task SaveAsync()
    {
        await _writing.WaitAsync();
        try
        {
            JsonArray entries;
            lock (_entries)
            {
                entries = [.. _entries.Values.Select(entry =>
                {
                    var node = JsonSerializer.SerializeToNode(entry, Json)!;
                    if (entry.ApiKey is { } key) node[nameof(entry.ApiKey)] = _protector.Protect(key);
                    return node;
                })];
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            // Written beside and moved over, so a crash mid-write never leaves half a file.
            var temporary = _path + ".tmp";
            await File.WriteAllTextAsync(temporary, entries.ToJsonString(Json));
            File.Move(temporary, _path, overwrite: true);
        }
        finally
        {
            _writing.Release();
        }
    }

    /// <summary>A key that can no longer be read (its encryption keys were lost) counts as no key.</summary>
    private string? Unprotect(string? value)
    {
        if (value is null) return null;
        try { return _protector.Unprotect(value); }
        catch (CryptographicException) { return null; }
    }
}
