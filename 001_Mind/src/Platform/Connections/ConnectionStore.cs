using Mind.Core.Connections;

namespace Mind.Platform;

// CONTRACT (issue 9): one entry per service, kept in the data folder (AppPaths.ConnectionsPath).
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

public sealed class ConnectionStore(string path)
{
    /// <summary>The client ids kept here, as OAuthConnector reads them; kept in step with the store.</summary>
    public ConnectionClients Clients => throw new NotImplementedException();

    public ConnectionCredential? Get(string serviceId) => throw new NotImplementedException();

    public Task UpdateAsync(ConnectionCredential credential) => throw new NotImplementedException();

    public Task RemoveAsync(string serviceId) => throw new NotImplementedException();

    /// <summary>The key of the cx.claude connection, or null.</summary>
    public string? ClaudeKey() => throw new NotImplementedException();
}
