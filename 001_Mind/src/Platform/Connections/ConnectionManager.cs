using Mind.Core.Connections;
using Mind.Data.Ai;
using Mind.Data.Connections;

namespace Mind.Platform;

// CONTRACT (issue 9): connecting and disconnecting, as ToggleConnectionAsync dispatches it.
public sealed class ConnectionManager(ConnectionStore store, OAuthConnector oauth, AiClient ai, TimeProvider clock)
{
    public bool NeedsClientId(ConnectionService service) => throw new NotImplementedException();

    public Task<DeviceCodePrompt> StartDeviceFlowAsync(ConnectionService service, CancellationToken ct = default) => throw new NotImplementedException();

    public Task<ConnectionCredential> FinishDeviceFlowAsync(ConnectionService service, DeviceCodePrompt prompt, CancellationToken ct = default) => throw new NotImplementedException();

    /// <summary>Authorization code with PKCE on the loopback address of the services' Setup texts.</summary>
    public Task<ConnectionCredential> ConnectAuthorizationCodeAsync(ConnectionService service, Action<string>? openBrowser = null, CancellationToken ct = default) => throw new NotImplementedException();

    public Task<ConnectionCredential> ConnectApiKeyAsync(ConnectionService service, string apiKey, CancellationToken ct = default) => throw new NotImplementedException();

    public Task<ConnectionCredential> ConnectBearerAsync(ConnectionService service, string token) => throw new NotImplementedException();

    public Task DisconnectAsync(ConnectionService service) => throw new NotImplementedException();

    /// <summary>The card's message for a failure.</summary>
    public static string ErrorMessage(Exception ex) => throw new NotImplementedException();
}
