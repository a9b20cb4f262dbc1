namespace Mind.Core.Connections;

/// <summary>
/// The client credentials configured per service, keyed by service id.
/// </summary>
public sealed class ConnectionClients
{
    private readonly Dictionary<string, ConnectionClient> _clients;

    public ConnectionClients(IReadOnlyDictionary<string, ConnectionClient> clients)
    {
        // Copied into a private dictionary, so a later change to the caller's dictionary does not
        // reach these credentials. Keys are compared ordinally, which matches the exact id
        // comparison in ConnectionCatalog.Find.
        _clients = new Dictionary<string, ConnectionClient>(clients, StringComparer.Ordinal);
    }

    public static ConnectionClients Empty => new(new Dictionary<string, ConnectionClient>());

    /// <summary>
    /// An id with no entry gives the default value rather than throwing.
    /// </summary>
    public ConnectionClient For(string serviceId) => _clients.GetValueOrDefault(serviceId);

    /// <summary>
    /// Any service with an empty or missing ClientId counts as not configured unless it uses an API
    /// key.
    /// </summary>
    public bool IsConfigured(ConnectionService service) =>
        service.Auth == ConnectionAuth.ApiKey || !string.IsNullOrEmpty(For(service.Id)?.ClientId);

    /// <summary>Replaces the credential for a service at runtime.</summary>
    public void Set(string serviceId, ConnectionClient client) => _clients[serviceId] = client;

    public IReadOnlyDictionary<string, ConnectionClient> All => _clients;
}
