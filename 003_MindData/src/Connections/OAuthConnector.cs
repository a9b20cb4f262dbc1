/*
 * Runs the OAuth 2 flows for external services and turns their token replies into
 * ConnectionAccount values. For the browser flow, CreatePkcePair and CreateState come first,
 * BuildAuthorizeUrl uses the challenge and state, and ExchangeCodeAsync must later get the same
 * verifier and redirect. For the device flow, StartDeviceFlowAsync returns a prompt that
 * AwaitDeviceApprovalAsync polls until it expires. Every token request goes through PostFormAsync,
 * then Read, then usually Account. Network, parse and server errors all surface as
 * ConnectionException.
 */
namespace Mind.Data.Connections;

using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Mind.Core.Connections;

/// <summary>
/// Obtiene y renueva los acceso a servicios externos con OAuth 2.
/// Admite el flujo de escritorio con navegador y con dispositivo.
/// </summary>
/// <param name="http">Cliente utilizado para hablar con los servicios.</param>
/// <param name="clients">Claves propias de cada aplicación.</param>
/// <param name="clock">Reloj desde el que se cuentan los acceso y las esperas.</param>
public sealed class OAuthConnector(
    HttpClient http, ConnectionClients clients, TimeProvider clock)
{
    /// <summary>
    /// Default poll interval of 5 seconds, used when a device-code reply has no "interval" field.
    /// </summary>
    private static readonly TimeSpan DefaultPoll = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Web defaults make property matching case-insensitive, but the JsonPropertyName attributes on
    /// the reply records already map the snake_case names.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web);

    /// <summary>Crea un código de verificación para PKCE.</summary>
    /// <returns>El código y el que se identifica en el navegador.</returns>
    public static (string Verifier, string Challenge) CreatePkcePair()
    {
        // 32 random bytes encode to 44 base64 characters, including one '='. Trimming the padding
        // leaves a 43-character verifier. The challenge is the SHA-256 of that text, which matches
        // the "S256" method sent in BuildAuthorizeUrl.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        return (verifier, challenge);
    }

    /// <summary>Crea un valor aleatoria para regresar a la aplicación.</summary>
    public static string CreateState() =>
        Base64Url(RandomNumberGenerator.GetBytes(16));

    /// <summary>
    /// Base64url encoding: drops the padding and swaps '+' and '/' so the value can sit in a URL
    /// unescaped. For example, 16 bytes give 24 characters ending in "==", which become 22.
    /// </summary>
    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data)
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Throws when there is no client entry or the id is empty, adding the service's setup text to
    /// the message. Every request builder calls this, so a missing id fails before any network
    /// call.
    /// </summary>
    private string ClientId(ConnectionService service) =>
        clients.For(service.Id)?.ClientId is { Length: > 0 } id
            ? id
            : throw new ConnectionException(
                $"Falta el identificador de aplicación de {service.Name}. {service.Setup}", null);

    /// <summary>
    /// Pide el código de acceso por dispositivo.
    /// Después hay que mostrarselo al usuario para que lo acepte en el navegador.
    /// </summary>
    public async Task<DeviceCodePrompt> StartDeviceFlowAsync(
        ConnectionService service, CancellationToken ct = default)
    {
        // The device flow is offered only for services that define a DeviceUrl.
        if (service.DeviceUrl is null)
            throw new ConnectionException(
                $"{service.Name} no admite el flujo de dispositivo.", null);

        var response = Read<DeviceCodeResponse>(await PostFormAsync(
            service.DeviceUrl,
            new Dictionary<string, string>
            {
                ["client_id"] = ClientId(service),
                ["scope"] = service.Scopes,
            }, ct), service);

        // All three codes are required. The interval is raised to at least 1 second: a reply of 0
        // polls every 1 s, and a missing field polls every 5 s. An expires_in of 0 or less counts
        // as 900 seconds from now.
        return response.DeviceCode is null
            || response.UserCode is null || response.VerificationUri is null
            ? throw new ConnectionException($"{service.Name} no devolvió el código de acceso.", null)
            : new DeviceCodePrompt(
                response.UserCode,
                response.VerificationUri,
                response.DeviceCode,
                TimeSpan.FromSeconds(Math.Max(response.Interval, 1)),
                clock.GetUtcNow().AddSeconds(response.ExpiresIn > 0
                    ? response.ExpiresIn : 900));
    }

    /// <summary>
    /// Espera hasta que el usuario apruebe o se caduque el código.
    /// Se tarda tanto como tarde el usuario en entrar al enlace.
    /// </summary>
    public async Task<ConnectionAccount> AwaitDeviceApprovalAsync(
        ConnectionService service, DeviceCodePrompt prompt,
        CancellationToken ct = default)
    {
        // The wait comes before each request, so the first poll happens one interval after
        // starting. Expiry is checked only before the wait, so the last poll may land just after
        // ExpiresAt.
        var wait = prompt.Interval;
        while (clock.GetUtcNow() < prompt.ExpiresAt)
        {
            // Waiting through the TimeProvider lets a fake clock drive the loop; cancelling the
            // token ends the wait with an exception.
            await Task.Delay(wait, clock, ct);

            var response = Read<TokenResponse>(await PostFormAsync(service.TokenUrl,
                new Dictionary<string, string>
                {
                    ["client_id"] = ClientId(service),
                    ["device_code"] = prompt.DeviceCode,
                    ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                }, ct), service);

            // A null error means approval was given and the switch falls through to Account.
            switch (response.Error)
            {
                case "authorization_pending":
                    continue;
                case "slow_down":
                    // The slowdown lasts for the rest of the loop. Starting from 5 s, two
                    // "slow_down" replies leave a 15 s wait.
                    wait += TimeSpan.FromSeconds(5);
                    continue;
                case "access_denied":
                    throw new ConnectionException(
                        $"Cancelaste la conexión con {service.Name}.", null);
                case not null:
                    throw new ConnectionException(
                        $"{service.Name} rechazó la conexión: {response.ErrorDescription ?? response.Error}.", null);
            }

            return Account(service, response);
        }

        // Reached only when the code expires without approval or a final error.
        throw new ConnectionException(
            $"El código de {service.Name} caducó. Vuelve a intentarlo.", null);
    }

    /// <summary>Dirección del navegador con la que abrir una conexión de escritorio.</summary>
    public Uri BuildAuthorizeUrl(
        ConnectionService service, Uri redirect, string challenge, string state)
    {
        if (service.AuthorizeUrl is null)
            throw new ConnectionException(
                $"{service.Name} no admite este tipo de conexión.", null);

        // "access_type" and "prompt" are sent to every service, whatever its provider.
        var values = new Dictionary<string, string>
        {
            ["client_id"] = ClientId(service),
            ["redirect_uri"] = redirect.AbsoluteUri,
            ["response_type"] = "code",
            ["state"] = state,
            ["code_challenge"] = challenge,
            ["code_challenge_method"] = "S256",
            ["access_type"] = "offline",
            ["prompt"] = "consent",
        };
        // Scope is left out entirely when the service has none.
        if (service.Scopes.Length > 0) values["scope"] = service.Scopes;

        // Keys and values are escaped one by one. Setting Query on UriBuilder replaces any query
        // already in AuthorizeUrl.
        var query = string.Join('&', values.Select(pair =>
            $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}"));
        return new UriBuilder(service.AuthorizeUrl) { Query = query }.Uri;
    }

    /// <summary>Cambia el código recibido al regresar por el acceso.</summary>
    public async Task<ConnectionAccount> ExchangeCodeAsync(
        ConnectionService service, string code, string verifier, Uri redirect,
        CancellationToken ct = default)
    {
        // The verifier and redirect must match the pair used to build the authorize URL, or the
        // service can reject the code.
        var fields = new Dictionary<string, string>
        {
            ["client_id"] = ClientId(service),
            ["code"] = code,
            ["code_verifier"] = verifier,
            ["redirect_uri"] = redirect.AbsoluteUri,
            ["grant_type"] = "authorization_code",
        };
        // A client secret is sent only when one is configured and non-empty.
        var secret = clients.For(service.Id)?.ClientSecret;
        if (secret is { Length: > 0 }) fields["client_secret"] = secret;

        var response = Read<TokenResponse>(
            await PostFormAsync(service.TokenUrl, fields, ct), service);
        // Errors are checked before Account, so the server's description reaches the user instead
        // of a "no access" message.
        if (response.Error is not null)
            throw new ConnectionException(
                $"{service.Name} rechazó la conexión: {response.ErrorDescription ?? response.Error}.", null);

        return Account(service, response);
    }

    /// <summary>Cambia un acceso caducado por uno nuevo.</summary>
    public async Task<ConnectionAccount> RefreshAsync(
        ConnectionService service, ConnectionAccount account,
        CancellationToken ct = default)
    {
        // Without a refresh token, no request is made and the user is asked to reconnect.
        if (account.RefreshToken is not { Length: > 0 })
            throw new ConnectionException(
                $"La conexión con {service.Name} caducó. Vuelve a conectarla.", null);

        var fields = new Dictionary<string, string>
        {
            ["client_id"] = ClientId(service),
            ["refresh_token"] = account.RefreshToken,
            ["grant_type"] = "refresh_token",
        };
        var secret = clients.For(service.Id)?.ClientSecret;
        if (secret is { Length: > 0 }) fields["client_secret"] = secret;

        var response = Read<TokenResponse>(
            await PostFormAsync(service.TokenUrl, fields, ct), service);
        // Any error reply, whatever its kind, is reported as an expired connection.
        if (response.Error is not null)
            throw new ConnectionException(
                $"La conexión con {service.Name} caducó. Vuelve a conectarla.", null);

        // Keeps the account's existing label. If the reply has no new refresh token, the old one
        // stays usable.
        return Account(service, response, account.Label) with
        {
            RefreshToken = response.RefreshToken ?? account.RefreshToken,
        };
    }

    private async Task<string> PostFormAsync(
        string url, Dictionary<string, string> form, CancellationToken ct)
    {
        // Disposing the request also disposes its form content after the send.
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new FormUrlEncodedContent(form),
        };
        // GitHub devuelve el código en formato urlencoded salvo que se indique lo contrario.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        try
        {
            // The status code is not checked, so an error reply's JSON body is still parsed and
            // its "error" field reaches the caller.
            using var response = await http.SendAsync(request, ct);
            return await response.Content.ReadAsStringAsync(ct);

        }
        catch (HttpRequestException exception)
        {
            // Only transport failures are wrapped here; cancellation propagates unchanged.
            throw new ConnectionException(
                "No se pudo contactar con el servicio. Comprueba tu conexión.", exception);
        }
    }

    private static T Read<T>(string body, ConnectionService service) where T : class
    {
        try
        {
            // A body of "null" deserializes to null and gets the empty-reply message. This
            // ConnectionException is not caught below, because that handler takes only
            // JsonException.
            return JsonSerializer.Deserialize<T>(body, Json) is { } value
                ? value
                : throw new ConnectionException(
                    $"{service.Name} devolvió una respuesta vacía.", null);
        }
        catch (JsonException exception)
        {
            throw new ConnectionException(
                $"No se entendió la respuesta de {service.Name}.", exception);
        }
    }

    /// <summary>
    /// The label defaults to the service name. With expires_in of 3600, ExpiresAt is now plus one
    /// hour; with 0 or a missing field, it stays null. Scopes fall back to the requested ones when
    /// the reply has none.
    /// </summary>
    private ConnectionAccount Account(
        ConnectionService service, TokenResponse token, string? label = null)
    {
        if (token.AccessToken is not { Length: > 0 })
            throw new ConnectionException(
                $"{service.Name} no devolvió el acceso.", null);

        var now = clock.GetUtcNow();
        return new ConnectionAccount(service.Id, label ?? service.Name, token.AccessToken, now)
        {
            RefreshToken = token.RefreshToken,
            ExpiresAt = token.ExpiresIn > 0 ? now.AddSeconds(token.ExpiresIn) : null,
            Scopes = token.Scope ?? service.Scopes,
        };
    }

    /// <summary>
    /// Device-code reply; a missing "interval" field keeps the 5-second default.
    /// </summary>
    private sealed record DeviceCodeResponse
    {
        [JsonPropertyName("device_code")] public string? DeviceCode { get; init; }
        [JsonPropertyName("user_code")] public string? UserCode { get; init; }
        [JsonPropertyName("verification_uri")] public string? VerificationUri { get; init; }
        [JsonPropertyName("expires_in")] public int ExpiresIn { get; init; }
        [JsonPropertyName("interval")] public int Interval { get; init; } = (int)DefaultPoll.TotalSeconds;
    }

    /// <summary>
    /// Token reply that carries either the tokens or an error with an optional description.
    /// </summary>
    private sealed record TokenResponse
    {
        [JsonPropertyName("access_token")] public string? AccessToken { get; init; }
        [JsonPropertyName("refresh_token")] public string? RefreshToken { get; init; }
        [JsonPropertyName("expires_in")] public int ExpiresIn { get; init; }
        [JsonPropertyName("scope")] public string? Scope { get; init; }
        [JsonPropertyName("error")] public string? Error { get; init; }
        [JsonPropertyName("error_description")] public string? ErrorDescription { get; init; }
    }
}
