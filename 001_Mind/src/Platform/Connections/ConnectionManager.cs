using System.Net;
using System.Text;
using Mind.Core.Connections;
using Mind.Data.Ai;
using Mind.Data.Connections;

namespace Mind.Platform;

/// <summary>
/// Conecta y desconecta los servicios como los reparte <c>ToggleConnectionAsync</c>: OAuth por dispositivo
/// (GitHub) o con código y PKCE en la dirección local de los textos de <see cref="ConnectionService.Setup"/>,
/// una clave de API probada con una llamada al modelo, o un token pegado. Lo conseguido se guarda en el
/// <see cref="ConnectionStore"/>.
/// </summary>
public sealed class ConnectionManager(ConnectionStore store, OAuthConnector oauth, AiClient ai, TimeProvider clock)
{
    /// <summary>The loopback address the authorization-code services' Setup texts ask to register.</summary>
    public static readonly Uri Redirect = new("http://127.0.0.1:47821/conexiones/");

    /// <summary>Where GitHub's OAuth pages are; from the environment unless given.</summary>
    public GitHubAddresses GitHub { get; init; } = GitHubAddresses.FromEnvironment();

    /// <summary>Si al servicio le falta el client id de su aplicación (la tarjeta lo pide entonces).</summary>
    public bool NeedsClientId(ConnectionService service) => !store.Clients.IsConfigured(service);

    /// <summary>Pide el código que la tarjeta enseña (<see cref="DeviceCodePrompt.UserCode"/>).</summary>
    public Task<DeviceCodePrompt> StartDeviceFlowAsync(ConnectionService service, CancellationToken ct = default) =>
        oauth.StartDeviceFlowAsync(GitHub.Apply(service), ct);

    /// <summary>Espera a que el código se apruebe en el navegador y guarda el acceso.</summary>
    public async Task<ConnectionCredential> FinishDeviceFlowAsync(ConnectionService service, DeviceCodePrompt prompt, CancellationToken ct = default) =>
        await KeepAsync(service, await oauth.AwaitDeviceApprovalAsync(GitHub.Apply(service), prompt, ct));

    /// <summary>Authorization code with PKCE on the loopback address of the services' Setup texts.</summary>
    public async Task<ConnectionCredential> ConnectAuthorizationCodeAsync(ConnectionService service, Action<string>? openBrowser = null, CancellationToken ct = default)
    {
        var moved = GitHub.Apply(service);
        var (verifier, challenge) = OAuthConnector.CreatePkcePair();
        var state = OAuthConnector.CreateState();
        // Built before listening, so a missing client id fails without opening anything.
        var authorize = oauth.BuildAuthorizeUrl(moved, Redirect, challenge, state);
        using var listener = new HttpListener();
        listener.Prefixes.Add(Redirect.AbsoluteUri);
        listener.Start();
        (openBrowser ?? UrlLauncher.Open)(authorize.AbsoluteUri);

        var context = await listener.GetContextAsync().WaitAsync(ct);
        var query = context.Request.QueryString;
        var page = Encoding.UTF8.GetBytes("<!DOCTYPE html><meta charset=\"utf-8\"><p>Listo. Ya puedes volver a Mind.</p>");
        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(page, ct);
        context.Response.Close();

        if (query["state"] != state)
            throw new ConnectionException($"La respuesta de {service.Name} no es de esta conexión. Vuelve a intentarlo.");
        if (query["code"] is not { Length: > 0 } code)
            throw new ConnectionException($"{service.Name} no dio acceso ({query["error"] ?? "sin código"}).");
        return await KeepAsync(service, await oauth.ExchangeCodeAsync(moved, code, verifier, Redirect, ct));
    }

    /// <summary>Prueba la clave con una llamada al modelo y, si vale, la guarda.</summary>
    public async Task<ConnectionCredential> ConnectApiKeyAsync(ConnectionService service, string apiKey, CancellationToken ct = default)
    {
        var key = Pasted(apiKey, "la clave");
        try
        {
            await ai.CheckKeyAsync(key, ct);
        }
        catch (AiException ex)
        {
            throw new ConnectionException(ex.Message, ex);
        }

        var credential = Entry(service);
        credential.ApiKey = key;
        credential.Label = service.Name;
        return await SaveAsync(credential);
    }

    /// <summary>Guarda un token pegado tal cual.</summary>
    public async Task<ConnectionCredential> ConnectBearerAsync(ConnectionService service, string token)
    {
        var credential = Entry(service);
        credential.AccessToken = Pasted(token, "el token");
        credential.Label = service.Name;
        return await SaveAsync(credential);
    }

    /// <summary>Olvida la cuenta, el token o la clave; el client id de la aplicación se queda para volver a conectar.</summary>
    public async Task DisconnectAsync(ConnectionService service)
    {
        if (store.Get(service.Id) is not { } credential) return;
        if (credential.ClientId is null && credential.ClientSecret is null)
        {
            await store.RemoveAsync(service.Id);
            return;
        }

        credential.AccessToken = credential.RefreshToken = credential.ApiKey = credential.Label = null;
        credential.ExpiresAt = null;
        await SaveAsync(credential);
    }

    /// <summary>The card's message for a failure.</summary>
    public static string ErrorMessage(Exception ex) =>
        ex is ConnectionException ? ex.Message : "No se pudo conectar. Inténtalo de nuevo dentro de un rato.";

    private ConnectionCredential Entry(ConnectionService service) =>
        store.Get(service.Id) ?? new ConnectionCredential { ServiceId = service.Id };

    private Task<ConnectionCredential> KeepAsync(ConnectionService service, ConnectionAccount account)
    {
        var credential = Entry(service);
        credential.AccessToken = account.AccessToken;
        credential.RefreshToken = account.RefreshToken;
        credential.ExpiresAt = account.ExpiresAt;
        credential.Label = account.Label;
        return SaveAsync(credential);
    }

    private async Task<ConnectionCredential> SaveAsync(ConnectionCredential credential)
    {
        credential.Updated = clock.GetUtcNow().ToUnixTimeMilliseconds();
        await store.UpdateAsync(credential);
        return credential;
    }

    private static string Pasted(string text, string what) =>
        text.Trim() is { Length: > 0 } trimmed ? trimmed : throw new ConnectionException($"Pega {what} primero.");
}
