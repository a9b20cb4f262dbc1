using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Mind.Platform.Auth;

/// <summary>La sesión que da la web tras entrar con Google: el acceso, cuándo caduca y quién es.</summary>
public sealed record GoogleToken(string AccessToken, DateTimeOffset ExpiresAtUtc, string UserId, string Email, string Name, string Role);

/// <summary>
/// Entrar con Google a través de la web (<c>{web}/api/auth</c>): escucha en una dirección local de este equipo, abre el
/// navegador en la web con esa dirección de vuelta, recoge el código de un solo uso y lo cambia por la sesión.
/// </summary>
/// <param name="cloudUrl">La dirección de entrada de la web, <c>{web}/api/auth</c>.</param>
/// <param name="openBrowser">Quién abre el navegador; sin él, <see cref="UrlLauncher.Open"/>.</param>
public sealed class GoogleSignInFlow(string cloudUrl, Action<string>? openBrowser = null)
{
    /// <summary>How long the browser has to come back before the sign-in counts as cancelled.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>Throws OperationCanceledException when cancelled or timed out.</summary>
    public async Task<GoogleToken> SignInAsync(CancellationToken ct = default)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(Timeout);
        var redirect = $"http://127.0.0.1:{FreePort()}/";
        var state = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        listener.Start();
        (openBrowser ?? UrlLauncher.Open)($"{cloudUrl}?redirect_uri={Uri.EscapeDataString(redirect)}&state={state}");
        var code = await WaitForCodeAsync(listener, state, limit.Token);
        return await ExchangeAsync(code, redirect, limit.Token);
    }

    /// <summary>Answers the browser's requests to the loopback address until one brings this sign-in's code or its refusal.</summary>
    private static async Task<string> WaitForCodeAsync(HttpListener listener, string state, CancellationToken ct)
    {
        while (true)
        {
            var context = await listener.GetContextAsync().WaitAsync(ct);
            var query = context.Request.QueryString;
            if (query["state"] != state)
            {
                Answer(context, 404, "Not found.");
                continue;
            }

            if (query["code"] is { Length: > 0 } code)
            {
                Answer(context, 200, "Signed in. You can close this window and go back to Mind.");
                return code;
            }

            Answer(context, 200, "Sign in was cancelled. You can close this window.");
            throw new OperationCanceledException($"The sign-in was refused: {query["error"]}");
        }
    }

    private async Task<GoogleToken> ExchangeAsync(string code, string redirect, CancellationToken ct)
    {
        using var http = new HttpClient();
        using var response = await http.PostAsJsonAsync(cloudUrl, new { code, redirect_uri = redirect }, ct);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<JsonObject>(ct) ?? [];
        return new GoogleToken(
            (string?)body["access_token"] ?? throw new InvalidOperationException("The sign-in gave no access token."),
            DateTimeOffset.Parse((string?)body["expires_at"] ?? "", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal),
            (string?)body["user_id"] ?? "", (string?)body["email"] ?? "", (string?)body["name"] ?? "", (string?)body["role"] ?? "");
    }

    private static void Answer(HttpListenerContext context, int status, string text)
    {
        var html = Encoding.UTF8.GetBytes($"<!doctype html><meta charset=\"utf-8\"><title>Mind</title><p>{WebUtility.HtmlEncode(text)}</p>");
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.OutputStream.Write(html);
        context.Response.Close();
    }

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}
