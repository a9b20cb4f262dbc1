using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using Mind.Data.Cloud;

namespace Mind.Data.Ai;

/// <summary>Un turno de la conversación con la IA: quién habla (user o assistant) y qué dice.</summary>
public sealed record AiTurn(string Role, string Text)
{
    public const string User = "user";
    public const string Assistant = "assistant";
}

/// <summary>Una llamada a la IA rechazada o fallida, con un mensaje que el panel puede enseñar.</summary>
public sealed class AiException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// El cliente del modelo. Sin clave propia, o si la llamada es cloudOnly, va a /api/ai de la web con la sesión abierta
/// y después apunta en la Nube los tokens gastados. Con la clave de Claude del usuario (ownKey) va a la API de mensajes
/// del proveedor (modelApiUrl) y no gasta cupo. Las dos rutas hablan la misma forma: la petición de mensajes y la
/// respuesta en eventos de servidor (SSE), de la que salen los trozos de texto.
/// </summary>
public sealed class AiClient(HttpClient http, Uri siteUrl, Uri modelApiUrl, SessionManager sessions, SupabaseSyncRemote remote, Func<string?> ownKey)
{
    /// <summary>El modelo que se pide con la clave propia; /api/ai elige el suyo.</summary>
    public const string Model = "claude-sonnet-4-5";

    private const string ApiVersion = "2023-06-01";
    private const int MaxTokens = 8192;

    /// <summary>
    /// La respuesta a trozos según llega. Cancelar el token la corta; si la llamada se rechaza o falla, AiException.
    /// Por la Nube, los tokens se apuntan solo cuando la respuesta termina entera.
    /// </summary>
    public async IAsyncEnumerable<string> StreamAsync(string system, IReadOnlyList<AiTurn> turns, bool cloudOnly,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        string? key = cloudOnly ? null : ownKey();
        bool own = !string.IsNullOrWhiteSpace(key);
        using HttpResponseMessage response = own
            ? Checked(await SendAsync(OwnKeyRequest(key!, system, turns, MaxTokens), true, ct), true)
            : await OpenCloudAsync(system, turns, ct);
        using StreamReader reader = new(await response.Content.ReadAsStreamAsync(ct));
        int tokens = 0;
        while (await ReadLineAsync(reader, own, ct) is { } line)
        {
            ct.ThrowIfCancellationRequested();
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            JsonNode? data = JsonNode.Parse(line[5..]);
            switch ((string?)data?["type"])
            {
                case "message_start":
                    tokens += (int?)data!["message"]?["usage"]?["input_tokens"] ?? 0;
                    break;
                case "content_block_delta":
                    if ((string?)data!["delta"]?["text"] is { Length: > 0 } text)
                    {
                        yield return text;
                    }

                    break;
                case "message_delta":
                    tokens += (int?)data!["usage"]?["output_tokens"] ?? 0;
                    break;
                case "error":
                    throw new AiException("La IA no pudo terminar la respuesta. Prueba en un momento.");
            }
        }

        if (!own)
        {
            try
            {
                await remote.RecordAiTokensAsync(tokens, ct);
            }
            catch (CloudException ex)
            {
                throw new AiException(ex.Message, ex);
            }
        }
    }

    /// <summary>El cupo de IA del mes en la Nube.</summary>
    public async Task<AiQuota> GetQuotaAsync(CancellationToken ct = default)
    {
        try
        {
            return await remote.GetAiQuotaAsync(ct);
        }
        catch (CloudException ex)
        {
            throw new AiException(ex.Message, ex);
        }
    }

    /// <summary>Una llamada mínima a la API del modelo con esta clave; AiException si la rechaza.</summary>
    public async Task CheckKeyAsync(string apiKey, CancellationToken ct = default)
    {
        using HttpResponseMessage _ = Checked(
            await SendAsync(OwnKeyRequest(apiKey.Trim(), "", [new AiTurn(AiTurn.User, "Hola")], 1), true, ct), true);
    }

    /// <summary>/api/ai con la sesión; un 401 se reintenta una vez con la sesión renovada, como en SupabaseSyncRemote.</summary>
    private async Task<HttpResponseMessage> OpenCloudAsync(string system, IReadOnlyList<AiTurn> turns, CancellationToken ct)
    {
        for (int attempt = 0; ; attempt++)
        {
            AuthSession session;
            try
            {
                session = await sessions.GetValidSessionAsync(attempt > 0, ct);
            }
            catch (CloudException ex)
            {
                throw new AiException(ex.Message, ex);
            }

            HttpRequestMessage request = Request(Under(siteUrl, "api/ai"), system, turns, MaxTokens);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            HttpResponseMessage response = await SendAsync(request, false, ct);
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                response.Dispose();
                continue;
            }

            return Checked(response, false);
        }
    }

    private HttpRequestMessage OwnKeyRequest(string key, string system, IReadOnlyList<AiTurn> turns, int maxTokens)
    {
        HttpRequestMessage request = Request(Under(modelApiUrl, "v1/messages"), system, turns, maxTokens);
        request.Headers.Add("x-api-key", key);
        request.Headers.Add("anthropic-version", ApiVersion);
        return request;
    }

    private static HttpRequestMessage Request(Uri url, string system, IReadOnlyList<AiTurn> turns, int maxTokens)
    {
        JsonObject body = new()
        {
            ["model"] = Model,
            ["max_tokens"] = maxTokens,
            ["stream"] = true,
            ["messages"] = new JsonArray([.. turns.Select(t => new JsonObject { ["role"] = t.Role, ["content"] = t.Text })])
        };
        if (system.Length > 0)
        {
            body["system"] = system;
        }

        return new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
    }

    /// <summary>Envía y devuelve en cuanto llegan las cabeceras; sin red, o si no contesta a tiempo, AiException.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, bool own, CancellationToken ct)
    {
        using (request)
        {
            try
            {
                return await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            }
            catch (HttpRequestException ex)
            {
                throw new AiException(Unreachable(own), ex);
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
            {
                throw new AiException("La IA tardó demasiado en contestar. Prueba en un momento.", ex);
            }
        }
    }

    private static async Task<string?> ReadLineAsync(StreamReader reader, bool own, CancellationToken ct)
    {
        try
        {
            return await reader.ReadLineAsync(ct);
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException)
        {
            throw new AiException(Unreachable(own), ex);
        }
    }

    /// <summary>La respuesta si es un éxito; si no, se suelta y se lanza el mensaje de su estado.</summary>
    private static HttpResponseMessage Checked(HttpResponseMessage response, bool own)
    {
        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        response.Dispose();
        throw new AiException(((int)response.StatusCode, own) switch
        {
            (401 or 403, true) => "Anthropic no acepta esta clave. Revísala en Conexiones.",
            (401, false) => "Tu sesión caducó. Vuelve a iniciar sesión.",
            (429, true) => "Tu clave de Anthropic llegó a su límite de uso. Prueba en un momento.",
            (429, false) => "Ya gastaste el cupo de IA de este mes.",
            (>= 500, _) => "La IA no responde ahora mismo. Prueba en un momento.",
            var (status, _) => $"La IA rechazó la petición ({status})."
        });
    }

    private static string Unreachable(bool own) => own
        ? "No se pudo conectar con Anthropic. Revisa tu conexión."
        : "Sin conexión con la Nube. La IA necesita Internet.";

    /// <summary>Una ruta bajo una dirección base, tenga o no barra final.</summary>
    private static Uri Under(Uri root, string path) => new(root.AbsoluteUri.TrimEnd('/') + "/" + path);
}
