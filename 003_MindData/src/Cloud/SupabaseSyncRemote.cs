/*
 * Implements the sync worker's remote side as plain HTTP calls to a Supabase project: PostgREST
 * tables and RPCs for workspaces, pages, devices, AI quota and plan, and Storage for files. Every
 * request goes through SendAsync, which takes a session from SessionManager, adds the apikey and
 * bearer headers, and retries once with a forced refresh after a first 401. SendJsonAsync wraps
 * that for JSON calls and turns failed statuses into a CloudException via EnsureSuccessAsync.
 * Static readers and writers map rows to and from the Core types, and all dates go out as UTC ISO
 * 8601.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Mind.Core.Pages;
using Mind.Core.Sync;

namespace Mind.Data.Cloud;

/// <summary>
/// Implementación REST directa del servidor de Supabase para el worker de sincronización. Usa HttpClient contra la
/// API REST del backend (PostgREST + Auth + Storage + RPCs); la sesión y su refresco los gestiona SessionManager.
/// </summary>
public sealed partial class SupabaseSyncRemote : ISyncRemote
{
    /// <summary>
    /// Must list every column ReadPage reads, because ReadPage uses GetProperty, which throws when
    /// a column is absent from the row.
    /// </summary>
    private const string PageColumns = "id,workspace_id,parent_id,title,icon,content,content_text,sort_key,"
                                       + "is_favorite,deleted_at,version,created_at,updated_at,server_updated_at";
    /// <summary>
    /// Storage bucket shared by upload and download; object keys inside it come from
    /// ObjectPathAsync.
    /// </summary>
    private const string Bucket = "mind-files";

    private readonly HttpClient http;
    /// <summary>
    /// config.Url is the base that every relative path such as "rest/v1/..." or "storage/v1/..." is
    /// resolved against with new Uri(base, relative).
    /// </summary>
    private readonly SupabaseConfig config;
    private readonly SessionManager sessions;

    public SupabaseSyncRemote(HttpClient http, SupabaseConfig config, SessionManager sessions)
    {
        this.http = http;
        this.config = config;
        this.sessions = sessions;
    }

    // --- Workspaces ---

    public async Task<IReadOnlyList<RemoteWorkspace>> ListWorkspacesAsync(CancellationToken ct = default)
    {
        using JsonDocument doc = await SendJsonAsync(HttpMethod.Get,
            "rest/v1/mind_workspaces?select=id,name,deleted_at&order=created_at.asc", null, ct);
        // A null name becomes an empty string; a null or missing deleted_at becomes null through
        // ReadDate.
        return doc.RootElement.EnumerateArray().Select(w => new RemoteWorkspace(
            w.GetProperty("id").GetGuid(),
            w.GetProperty("name").GetString() ?? string.Empty,
            ReadDate(w, "deleted_at"))).ToList();
    }

    public async Task UpsertWorkspaceAsync(RemoteWorkspace workspace, CancellationToken ct = default)
    {
        // Sent as a one-row array with upsert, so an existing id is updated in place; a null
        // DeletedAt goes out as JSON null and clears the column.
        JsonObject row = new()
        {
            ["id"] = workspace.Id,
            ["name"] = workspace.Name,
            ["deleted_at"] = workspace.DeletedAt?.UtcDateTime.ToString("O", CultureInfo.InvariantCulture)
        };
        using JsonDocument _ = await SendJsonAsync(HttpMethod.Post,
            "rest/v1/mind_workspaces?on_conflict=id", new JsonArray(row), ct, upsert: true);
    }

    // --- Páginas ---

    public async Task<IReadOnlyList<RemotePage>> PullPagesAsync(
        Guid workspaceId, DateTimeOffset? since, int limit, CancellationToken ct = default)
    {
        // Ascending server_updated_at order plus the limit makes the batch a page of a cursor
        // walk; the last row's timestamp is the point to resume from.
        string url = $"rest/v1/mind_pages?select={PageColumns}&workspace_id=eq.{workspaceId}"
                     + $"&order=server_updated_at.asc&limit={limit}";
        // With no cursor the pull starts from the oldest row of the workspace.
        if (since is { } cursor)
        {
            // El cursor se envía siempre en UTC ISO 8601; todas las filas guardadas en la nube son UTC.
            url += "&server_updated_at=gt." + Uri.EscapeDataString(cursor.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        }

        using JsonDocument doc = await SendJsonAsync(HttpMethod.Get, url, null, ct);
        List<RemotePage> pages = doc.RootElement.EnumerateArray().Select(ReadPage).ToList();
        // A push stamps all its rows with one time, so a full batch may stop partway through its
        // last timestamp. The rest of that timestamp comes too, or the next pull, after it, would skip it.
        if (pages.Count > 0 && pages.Count == limit)
        {
            // Example: limit 3 returns rows at t1, t2, t2 while a fourth row also has t2. The
            // second query, without a limit, fetches every t2 row, so the result is t1 plus all
            // three t2 rows and may be longer than limit.
            DateTimeOffset last = pages[^1].ServerUpdatedAt;
            using JsonDocument tied = await SendJsonAsync(HttpMethod.Get,
                $"rest/v1/mind_pages?select={PageColumns}&workspace_id=eq.{workspaceId}&server_updated_at=eq."
                + Uri.EscapeDataString(last.UtcDateTime.ToString("O", CultureInfo.InvariantCulture)), null, ct);
            // The rows at the last timestamp are dropped from the first batch and replaced by the
            // full tied set, so none of them appears twice. If the whole batch shares one
            // timestamp, only the tied set remains.
            pages = [.. pages.Where(p => p.ServerUpdatedAt != last), .. tied.RootElement.EnumerateArray().Select(ReadPage)];
        }
        return pages;
    }

    /// <summary>
    /// Sends all pages in one RPC call and maps each reply row to a result by its id.
    /// </summary>
    public async Task<IReadOnlyList<PushResult>> PushPagesAsync(
        IReadOnlyList<PagePush> pages, CancellationToken ct = default)
    {
        // An empty batch returns without any network call.
        if (pages.Count == 0)
        {
            return Array.Empty<PushResult>();
        }

        JsonArray payload = new();
        foreach (PagePush push in pages)
        {
            payload.Add(ToJson(push));
        }

        using JsonDocument doc = await SendJsonAsync(HttpMethod.Post, "rest/v1/rpc/mind_push_pages",
            new JsonObject { ["pages"] = payload }, ct);
        // Only the status "ok" counts as accepted; any other value is reported as a conflict for
        // that page id.
        return doc.RootElement.EnumerateArray().Select(r => new PushResult(
            r.GetProperty("id").GetGuid(),
            r.GetProperty("status").GetString() == "ok" ? PushStatus.Accepted : PushStatus.Conflict)).ToList();
    }

    // --- Dispositivo e IA ---

    public async Task ReportDeviceAsync(DeviceInfo device, DateTimeOffset now, bool synced,
        CancellationToken ct = default)
    {
        // Text fields are cut to 100, 32 and 100 UTF-16 characters so they fit the device columns.
        JsonObject row = new()
        {
            ["id"] = device.Id,
            ["device_name"] = Truncate(device.DeviceName, 100),
            ["app_version"] = Truncate(device.AppVersion, 32),
            ["os_version"] = Truncate(device.OsVersion, 100),
            ["last_seen_at"] = now.UtcDateTime.ToString("O", CultureInfo.InvariantCulture)
        };
        if (synced)
        {
            // A JsonNode can belong to only one parent, so reusing the same timestamp needs a
            // copy; assigning the node itself to a second property would throw.
            row["last_sync_at"] = row["last_seen_at"]!.DeepClone();
        }

        using JsonDocument deviceReply = await SendJsonAsync(HttpMethod.Post, "rest/v1/mind_devices?on_conflict=id",
            new JsonArray(row), ct, upsert: true);

        // Log de actividad: solo la última actividad por email, nada de contenido.
        AuthSession session = await sessions.GetValidSessionAsync(false, ct);
        // The email is lower-cased because it is the on_conflict key, so different casings of one
        // address land on the same row.
        JsonObject activity = new()
        {
            ["email"] = session.Email.ToLowerInvariant(),
            ["last_active"] = row["last_seen_at"]!.DeepClone()
        };
        // The name is added only when the session has one, so a blank name is not sent.
        if (!string.IsNullOrWhiteSpace(session.Name))
        {
            activity["name"] = session.Name;
        }

        using JsonDocument activityReply = await SendJsonAsync(HttpMethod.Post, "rest/v1/user_activity?on_conflict=email",
            new JsonArray(activity), ct, upsert: true);
    }

    /// <summary>
    /// The RPC takes no parameters, so an empty JSON object is posted as its body.
    /// </summary>
    public async Task<AiQuota> GetAiQuotaAsync(CancellationToken ct = default)
    {
        using JsonDocument doc = await SendJsonAsync(HttpMethod.Post, "rest/v1/rpc/mind_ai_quota",
            new JsonObject(), ct);
        return ReadQuota(doc.RootElement);
    }

    public async Task<AiQuota> RecordAiTokensAsync(int tokens, CancellationToken ct = default)
    {
        // Negative counts are clamped, e.g. -5 is recorded as 0.
        JsonObject body = new() { ["p_tokens"] = Math.Max(0, tokens) };
        using JsonDocument doc = await SendJsonAsync(HttpMethod.Post, "rest/v1/rpc/mind_ai_record", body, ct);
        return ReadQuota(doc.RootElement);
    }

    /// <summary>Lee una fila de mind_ai_quota/mind_ai_record tolerando el posible array envolvente de PostgREST.</summary>
    private static AiQuota ReadQuota(JsonElement root)
    {
        JsonElement row = root.ValueKind == JsonValueKind.Array ? root[0] : root;
        // A null plan reads as "free"; used, monthly_limit and plan must be present in the row.
        string plan = row.GetProperty("plan").GetString() ?? "free";
        int used = row.GetProperty("used").GetInt32();
        int limit = row.GetProperty("monthly_limit").GetInt32();
        DateTimeOffset? reset = ReadDate(row, "resets_at");
        // scope is optional: a missing or non-string value becomes an empty string.
        string scope = row.TryGetProperty("scope", out JsonElement scopeElement) && scopeElement.ValueKind == JsonValueKind.String
            ? scopeElement.GetString() ?? string.Empty
            : string.Empty;
        return new AiQuota(plan, used, limit, reset, scope);
    }

    public async Task<PlanStatus> GetPlanStatusAsync(CancellationToken ct = default)
    {
        using JsonDocument doc = await SendJsonAsync(HttpMethod.Post, "rest/v1/rpc/mind_plan_status",
            new JsonObject(), ct);
        return ReadPlanStatus(doc.RootElement);
    }

    /// <summary>
    /// Goes through SendAsync instead of SendJsonAsync so the error body can be read before any
    /// generic status message is built.
    /// </summary>
    public async Task<PlanStatus> RedeemLicenseAsync(string code, CancellationToken ct = default)
    {
        using HttpResponseMessage response = await SendAsync(() =>
        {
            // The closure builds a new request on every call, so the retry in SendAsync gets a
            // fresh message; the code is trimmed before sending.
            HttpRequestMessage request = new(HttpMethod.Post, new Uri(config.Url, "rest/v1/rpc/mind_redeem_code"));
            request.Content = new StringContent(
                new JsonObject { ["p_code"] = code.Trim() }.ToJsonString(),
                Encoding.UTF8, "application/json");
            return request;
        }, ct);

        string payload = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            // Se muestra el mensaje de la excepción Postgres (caducada, código inválido); sin él, el error genérico
            // por código de estado ocultaba la causa real.
            throw new CloudException(
                ReadDatabaseMessage(payload) ?? "No se pudo activar la licencia. Inténtalo en un momento.",
                (int)response.StatusCode);
        }

        using JsonDocument doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(payload) ? "[]" : payload);
        // An empty reply is parsed as "[]", which ReadPlanStatus turns into the free plan.
        return ReadPlanStatus(doc.RootElement);
    }

    /// <summary>
    /// Lee la fila de mind_plan_status. PostgREST puede devolver array o fila suelta según el tipado del RPC; el
    /// lector acepta ambas formas.
    /// </summary>
    internal static PlanStatus ReadPlanStatus(JsonElement root)
    {
        // An empty array gives a default element, whose kind is not Object, so it falls to the
        // free plan below.
        JsonElement row = root.ValueKind == JsonValueKind.Array
            ? (root.GetArrayLength() > 0 ? root[0] : default)
            : root;
        if (row.ValueKind != JsonValueKind.Object)
        {
            // No row, or a JSON null, means the free plan with no expiry date.
            return new PlanStatus("free", null);
        }

        // A missing or null plan also reads as "free"; expires_at goes through ReadDate, so it is
        // null unless it is a string.
        string plan = row.TryGetProperty("plan", out JsonElement planElement)
            ? planElement.GetString() ?? "free"
            : "free";
        return new PlanStatus(plan, ReadDate(row, "expires_at"));
    }

    /// <summary>
    /// Extrae el campo "message" del error JSON que devuelve PostgREST cuando un RPC lanza excepción. Devuelve null si
    /// el cuerpo no es ese JSON (caída de red, error 5xx de la pasarela) o si el mensaje está vacío.
    /// </summary>
    internal static string? ReadDatabaseMessage(string body)
    {
        // An empty or non-JSON body makes Parse throw JsonException, which is turned into null
        // here so the caller uses its own message.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("message", out JsonElement message)
                   && message.GetString() is { Length: > 0 } text
                ? text
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // --- Ficheros (Storage) ---

    public async Task UploadFileAsync(Guid workspaceId, string fileName, byte[] data, string contentType,
        CancellationToken ct = default)
    {
        // The name is checked and the path built before the request, so an invalid name fails
        // without touching the network.
        string path = await ObjectPathAsync(workspaceId, fileName, ct);
        using HttpResponseMessage response = await SendAsync(() =>
        {
            HttpRequestMessage request = new(HttpMethod.Post, new Uri(config.Url, $"storage/v1/object/{Bucket}/{path}"));
            request.Content = new ByteArrayContent(data);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            // With x-upsert false an existing object is not overwritten; the server answers with a
            // conflict status instead.
            request.Headers.Add("x-upsert", "false");
            return request;
        }, ct);

        // 409 (y 400 "Duplicate" según versión) = el objeto ya existe; se trata como subida correcta.
        if (response.StatusCode != HttpStatusCode.Conflict && !await IsDuplicateAsync(response, ct))
        {
            // Reached only for statuses other than 409 and bodies that don't look like a
            // duplicate. The Conflict test comes first, so the body is read only for other
            // statuses.
            await EnsureSuccessAsync(response, ct);
        }
    }

    /// <summary>
    /// Returns null when the object is missing, so callers can tell a missing file apart from a
    /// failure, which throws.
    /// </summary>
    public async Task<byte[]?> DownloadFileAsync(Guid workspaceId, string fileName, CancellationToken ct = default)
    {
        string path = await ObjectPathAsync(workspaceId, fileName, ct);
        using HttpResponseMessage response = await SendAsync(() =>
            new HttpRequestMessage(HttpMethod.Get, new Uri(config.Url, $"storage/v1/object/authenticated/{Bucket}/{path}")), ct);
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.BadRequest)
        {
            // Supabase puede responder 400 para objetos ausentes en algunas rutas de borde.
            return null;
        }

        // Any other failed status throws a CloudException before the body is read as bytes.
        await EnsureSuccessAsync(response, ct);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    // --- Conversión de filas ---

    /// <summary>
    /// Convierte un PagePush al esquema de mind_pages. La columna content es jsonb: se envía el árbol como objeto
    /// JSON, no como cadena. Las fechas en UTC ISO 8601.
    /// </summary>
    internal static JsonObject ToJson(PagePush push)
    {
        // The page tree is sent as parsed JSON; if ContentJson is the literal null, an empty array
        // is sent in its place. base_version is sent only on push and is not among PageColumns.
        Page page = push.Page;
        return new JsonObject
        {
            ["id"] = page.Id,
            ["workspace_id"] = push.WorkspaceId,
            ["parent_id"] = page.ParentId,
            ["title"] = page.Title,
            ["icon"] = page.Icon,
            ["content"] = JsonNode.Parse(page.ContentJson) ?? new JsonArray(),
            ["content_text"] = page.ContentText,
            ["sort_key"] = page.SortKey,
            ["is_favorite"] = page.IsFavorite,
            ["deleted_at"] = page.DeletedAt?.UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
            ["version"] = page.Version,
            ["base_version"] = push.BaseVersion,
            ["created_at"] = page.CreatedAt.UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
            ["updated_at"] = page.UpdatedAt.UtcDateTime.ToString("O", CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Reverse of ToJson: content stays as its raw JSON text, null parent_id and icon stay null, a
    /// null sort_key becomes "i", and missing dates fall back to UnixEpoch.
    /// </summary>
    internal static RemotePage ReadPage(JsonElement row)
    {
        Page page = new(
            row.GetProperty("id").GetGuid(),
            row.GetProperty("parent_id").ValueKind == JsonValueKind.Null ? null : row.GetProperty("parent_id").GetGuid(),
            row.GetProperty("title").GetString() ?? string.Empty,
            row.GetProperty("icon").ValueKind == JsonValueKind.Null ? null : row.GetProperty("icon").GetString(),
            row.GetProperty("content").GetRawText(),
            row.GetProperty("content_text").GetString() ?? string.Empty,
            row.GetProperty("sort_key").GetString() ?? "i",
            row.GetProperty("is_favorite").GetBoolean(),
            ReadDate(row, "deleted_at"),
            row.GetProperty("version").GetInt64(),
            ReadDate(row, "created_at") ?? DateTimeOffset.UnixEpoch,
            ReadDate(row, "updated_at") ?? DateTimeOffset.UnixEpoch);

        return new RemotePage(page, row.GetProperty("workspace_id").GetGuid(),
            ReadDate(row, "server_updated_at") ?? DateTimeOffset.UnixEpoch);
    }

    // --- HTTP base ---

    private async Task<string> ObjectPathAsync(Guid workspaceId, string fileName, CancellationToken ct)
    {
        // Path.GetFileName removes any directory part, so "a/b.png" differs from its result and is
        // rejected, as is any name containing "..".
        if (Path.GetFileName(fileName) != fileName || fileName.Contains("..", StringComparison.Ordinal))
        {
            throw new CloudException("Nombre de archivo no válido.");
        }

        AuthSession session = await sessions.GetValidSessionAsync(false, ct);
        // The key is userId/workspaceId/escaped name, e.g. "foto 1.png" becomes "foto%201.png"
        // under both GUIDs in D format.
        return $"{session.UserId:D}/{workspaceId:D}/{Uri.EscapeDataString(fileName)}";
    }

    /// <summary>
    /// The request is built in a closure because an HttpRequestMessage can be sent only once and
    /// SendAsync may need to send it a second time.
    /// </summary>
    private async Task<JsonDocument> SendJsonAsync(HttpMethod method, string relativeUrl, JsonNode? body,
        CancellationToken ct, bool upsert = false)
    {
        using HttpResponseMessage response = await SendAsync(() =>
        {
            HttpRequestMessage request = new(method, new Uri(config.Url, relativeUrl));
            if (body is not null)
            {
                request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            }

            if (upsert)
            {
                // Together with on_conflict in the URL this makes PostgREST update rows whose key
                // already exists, and return=minimal leaves the reply body empty.
                request.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");
            }

            return request;
        }, ct);
        // Failed statuses throw here, so callers only ever parse a successful body.
        await EnsureSuccessAsync(response, ct);
        string payload = await response.Content.ReadAsStringAsync(ct);
        // Empty bodies, such as the minimal upsert reply, become an empty array so callers that
        // enumerate see no rows.
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(payload) ? "[]" : payload);
    }

    /// <summary>
    /// Ciclo autenticado: pide sesión válida, adjunta la publishable key y el access token y, si la nube responde 401
    /// en el primer intento, reintenta una vez forzando el refresco de la sesión.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> createRequest, CancellationToken ct)
    {
        // At most two passes: attempt 0 uses the current session; after a 401, attempt 1 asks for
        // a forced refresh. A 401 on the second pass is returned, and EnsureSuccessAsync turns it
        // into the expired-session message.
        for (int attempt = 0; ; attempt++)
        {
            AuthSession session = await sessions.GetValidSessionAsync(attempt > 0, ct);
            using HttpRequestMessage request = createRequest();
            // Headers are added to each newly built request, so the retry carries the refreshed
            // token.
            request.Headers.Add("apikey", config.PublishableKey);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);

            HttpResponseMessage response;
            try
            {
                response = await http.SendAsync(request, ct);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
            {
                // Only network failures, and a server that never answers until the client's timeout,
                // are turned into a CloudException here. HTTP error statuses still go back to the
                // caller as a response.
                throw new CloudException("Sin conexión con la Nube. Tus notas siguen guardadas en este PC.", null, ex);
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                // The rejected response is disposed before the retry, since only the final one
                // goes back to the caller.
                response.Dispose();
                continue;
            }

            return response;
        }
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        string body = await response.Content.ReadAsStringAsync(ct);
        // Example: a 503 with body "busy" gives "La Nube no responde ahora mismo. Se reintentará
        // más tarde. Detalle: busy".
        string message = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "Tu sesión caducó. Vuelve a iniciar sesión.",
            HttpStatusCode.Forbidden => "La Nube rechazó el cambio por permisos.",
            HttpStatusCode.RequestEntityTooLarge => "Una página es demasiado grande para la Nube (máximo 5 MB).",
            HttpStatusCode.TooManyRequests => "Demasiadas peticiones a la Nube. Se reintentará en un momento.",
            _ when (int)response.StatusCode >= 500 => "La Nube no responde ahora mismo. Se reintentará más tarde.",
            _ => $"La Nube rechazó la sincronización ({(int)response.StatusCode})."
        };

        // The server body is added after the message and cut to 200 characters.
        throw new CloudException(message + (body.Length > 0 ? " Detalle: " + Truncate(body, 200) : string.Empty),
            (int)response.StatusCode);
    }

    /// <summary>
    /// Storage may report an existing object as 400 rather than 409; only then is the body checked
    /// for the duplicate wording, ignoring case.
    /// </summary>
    private static async Task<bool> IsDuplicateAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.StatusCode != HttpStatusCode.BadRequest)
        {
            return false;
        }

        string body = await response.Content.ReadAsStringAsync(ct);
        return body.Contains("Duplicate", StringComparison.OrdinalIgnoreCase)
               || body.Contains("already exists", StringComparison.OrdinalIgnoreCase);
    }

    private static DateTimeOffset? ReadDate(JsonElement row, string property)
    {
        // Missing, null or non-string values give null. A timestamp without an offset is taken as
        // UTC, and any offset is converted, so the result always has offset zero. A malformed
        // string makes Parse throw.
        return row.TryGetProperty(property, out JsonElement element) && element.ValueKind == JsonValueKind.String
            ? DateTimeOffset.Parse(element.GetString()!, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
            : null;
    }

    /// <summary>
    /// Cuts by UTF-16 code units, e.g. "abcdef" with max 4 becomes "abcd"; shorter strings are
    /// returned unchanged.
    /// </summary>
    private static string Truncate(string value, int max) => value.Length <= max ? value : value[..max];
}
