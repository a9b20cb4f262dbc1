// Stand-in for the cloud that Mind.Data calls (see Program.cs): what each route does with what it is sent.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CloudStandIn;

public sealed partial class Cloud(string apiKey)
{
    public const string DefaultApiKey = "stand-in-publishable-key";

    /// <summary>How long an access token lasts; a test may shorten it.</summary>
    public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(1);

    /// <summary>The seconds a device-flow client must wait between polls.</summary>
    public int DeviceInterval { get; set; } = 5;

    public int MonthlyAiLimit { get; set; } = 20_000;

    private readonly object _gate = new();
    private readonly Dictionary<string, User> _users = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (User User, DateTimeOffset Expires)> _access = [];
    private readonly Dictionary<string, User> _refresh = [];
    private readonly Dictionary<(Guid User, string Table), List<JsonObject>> _tables = [];
    private readonly Dictionary<(Guid User, Guid Page), (JsonObject Row, DateTimeOffset Stamp)> _pages = [];
    private readonly Dictionary<Guid, int> _aiUsed = [];
    private readonly Dictionary<string, (byte[] Data, string ContentType)> _files = [];
    private readonly Dictionary<string, List<JsonObject>> _issues = [];
    private readonly Dictionary<string, string> _githubTokens = [];
    private readonly Dictionary<string, string> _githubRefresh = [];
    private readonly Dictionary<string, Device> _devices = [];
    private readonly Dictionary<string, Grant> _codes = [];
    private DateTimeOffset _lastStamp;

    private sealed record User(Guid Id, string Email, string Password, string? Name);

    private sealed class Device(string clientId, string scope, string userCode)
    {
        public string ClientId { get; } = clientId;
        public string Scope { get; } = scope;
        public string UserCode { get; } = userCode;
        public string? Login { get; set; }
        public bool Denied { get; set; }
        public int Interval { get; set; }
        public DateTimeOffset? LastPoll { get; set; }
        public int Polls { get; set; }
    }

    private sealed record Grant(string ClientId, string RedirectUri, string Challenge, string Scope, string Login);

    /// <summary>How many times a device code has been polled.</summary>
    public int DevicePolls(string deviceCode) { lock (_gate) return _devices.TryGetValue(deviceCode, out var d) ? d.Polls : 0; }

    public WebApplication Build(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();

        app.MapPost("/auth/v1/token", (Delegate)Token);
        app.MapPost("/auth/v1/logout", (Delegate)Logout);
        app.MapGet("/rest/v1/mind_pages", (Delegate)PullPages);
        app.MapGet("/rest/v1/{table}", (Delegate)ListRows);
        app.MapPost("/rest/v1/rpc/{name}", (Delegate)Rpc);
        app.MapPost("/rest/v1/{table}", (Delegate)UpsertRows);
        app.MapPost("/storage/v1/object/mind-files/{**path}", (Delegate)Upload);
        app.MapGet("/storage/v1/object/authenticated/mind-files/{**path}", (Delegate)Download);
        app.MapGet("/github/user", (Delegate)GitHubUser);
        app.MapGet("/github/repos/{owner}/{repo}/issues", (Delegate)ListIssues);
        app.MapPost("/github/repos/{owner}/{repo}/issues", (HttpContext c, string owner, string repo) => CreateIssue(c, owner, repo, false));
        app.MapPost("/github/repos/{owner}/{repo}/pulls", (HttpContext c, string owner, string repo) => CreateIssue(c, owner, repo, true));
        app.MapPost("/login/device/code", (Delegate)DeviceCode);
        app.MapPost("/login/device", (Delegate)DeviceDecision);
        app.MapGet("/login/oauth/authorize", (Delegate)Authorize);
        app.MapPost("/login/oauth/access_token", (Delegate)OAuthToken);
        MapSite(app);
        MapAi(app);
        return app;
    }

    /// <summary>The site's routes: the sign-in broker and the update check (Cloud.Site.cs).</summary>
    partial void MapSite(WebApplication app);

    /// <summary>The model routes: the site's AI and the own-key model API (Cloud.Ai.cs).</summary>
    partial void MapAi(WebApplication app);

    // ---- Accounts ----

    private async Task<IResult> Token(HttpContext context)
    {
        if (!HasApiKey(context)) return NoApiKey();
        var body = await ReadJson(context) as JsonObject ?? [];
        lock (_gate)
        {
            User? user;
            switch (context.Request.Query["grant_type"].ToString())
            {
                case "password":
                    var email = (string?)body["email"] ?? string.Empty;
                    var password = (string?)body["password"] ?? string.Empty;
                    if (email.Length == 0 || password.Length == 0) return AuthError("Email and password are required");
                    // An email with no account is signed up here on its first password grant, with
                    // the password it was sent and the name under data.full_name; a real password
                    // grant refuses an email that has no account.
                    if (!_users.TryGetValue(email, out user))
                        _users[email] = user = new User(Guid.NewGuid(), email, password, (string?)body["data"]?["full_name"]);
                    if (user.Password != password) return AuthError("Invalid login credentials");
                    break;
                case "refresh_token":
                    // Refresh tokens are used once: the answer carries the next one.
                    if (!_refresh.Remove((string?)body["refresh_token"] ?? string.Empty, out user)) return AuthError("Invalid Refresh Token: Refresh Token Not Found");
                    break;
                default:
                    return AuthError("Unsupported grant type");
            }

            var access = NewToken();
            var refresh = NewToken();
            _access[access] = (user, DateTimeOffset.UtcNow + TokenLifetime);
            _refresh[refresh] = user;
            return Results.Json(new JsonObject
            {
                ["access_token"] = access, ["token_type"] = "bearer", ["expires_in"] = (int)TokenLifetime.TotalSeconds, ["refresh_token"] = refresh,
                ["user"] = new JsonObject { ["id"] = user.Id, ["email"] = user.Email, ["user_metadata"] = new JsonObject { ["full_name"] = user.Name } },
            });
        }
    }

    private IResult Logout(HttpContext context)
    {
        if (!HasApiKey(context)) return NoApiKey();
        lock (_gate)
        {
            if (CurrentUser(context) is not { } user) return Unauthorized();
            foreach (var token in _access.Where(p => p.Value.User == user).Select(p => p.Key).ToList()) _access.Remove(token);
            foreach (var token in _refresh.Where(p => p.Value == user).Select(p => p.Key).ToList()) _refresh.Remove(token);
            return Results.NoContent();
        }
    }

    // ---- REST tables ----

    private async Task<IResult> UpsertRows(HttpContext context, string table)
    {
        if (Guard(context) is { } refused) return refused;
        var key = context.Request.Query["on_conflict"].FirstOrDefault() ?? "id";
        var rows = await ReadJson(context) switch { JsonArray array => array.OfType<JsonObject>().ToList(), JsonObject one => [one], _ => [] };
        lock (_gate)
        {
            var stored = Table(CurrentUser(context)!.Id, table);
            foreach (var row in rows)
            {
                // merge-duplicates: the sent columns replace those of the row with the same key.
                var existing = stored.FirstOrDefault(r => r[key]?.ToString() == row[key]?.ToString());
                if (existing is null) stored.Add((JsonObject)row.DeepClone());
                else foreach (var (name, value) in row) existing[name] = value?.DeepClone();
            }
        }

        // Always an empty 201, even when Prefer: return=representation is sent, which would make
        // PostgREST answer with the stored rows.
        return Results.Created();
    }

    private IResult ListRows(HttpContext context, string table)
    {
        if (Guard(context) is { } refused) return refused;
        // Names are copied as they stand, so select=* gives a single "*" column holding null, and
        // a renamed or embedded column is read under its literal text; PostgREST expands * to
        // every column and understands both forms.
        var select = context.Request.Query["select"].FirstOrDefault()?.Split(',');
        // column=eq.value filters keep the rows whose column holds that value.
        var equal = context.Request.Query.Select(q => (Column: q.Key, Value: Filter(q.Value, "eq."))).Where(f => f.Value is not null).ToList();
        lock (_gate)
        {
            // Rows keep the order they were created in, the created_at order the app asks for.
            var rows = Table(CurrentUser(context)!.Id, table)
                .Where(row => equal.All(f => row[f.Column]?.ToString() == f.Value))
                .Select(row => select is null ? row.DeepClone() : new JsonObject(select.Select(c => KeyValuePair.Create(c, row[c]?.DeepClone()))));
            return Results.Json(new JsonArray([.. rows]));
        }
    }

    private IResult PullPages(HttpContext context)
    {
        if (Guard(context) is { } refused) return refused;
        var query = context.Request.Query;
        var workspace = Filter(query["workspace_id"], "eq.");
        var after = Filter(query["server_updated_at"], "gt.") is { } since ? DateTimeOffset.Parse(since) : DateTimeOffset.MinValue;
        var at = Filter(query["server_updated_at"], "eq.") is { } stamp ? DateTimeOffset.Parse(stamp) : (DateTimeOffset?)null;
        var limit = int.TryParse(query["limit"], out var n) ? n : int.MaxValue;
        lock (_gate)
        {
            var user = CurrentUser(context)!.Id;
            var rows = _pages.Where(p => p.Key.User == user && (workspace is null || p.Value.Row["workspace_id"]?.ToString() == workspace) && p.Value.Stamp > after && (at is null || p.Value.Stamp == at))
                .OrderBy(p => p.Value.Stamp).Take(limit).Select(p => p.Value.Row.DeepClone());
            return Results.Json(new JsonArray([.. rows]));
        }
    }

    private async Task<IResult> Rpc(HttpContext context, string name)
    {
        if (Guard(context) is { } refused) return refused;
        var body = await ReadJson(context) as JsonObject ?? [];
        lock (_gate)
        {
            var user = CurrentUser(context)!.Id;
            switch (name)
            {
                case "mind_push_pages":
                    // One push is one transaction, and a database stamps all of its rows with the same time.
                    var now = DateTimeOffset.UtcNow;
                    _lastStamp = now = now > _lastStamp ? now : _lastStamp.AddTicks(1);
                    return Results.Json(new JsonArray([.. (body["pages"] as JsonArray ?? []).OfType<JsonObject>().Select(page => PushPage(user, page, now))]));
                case "mind_ai_record":
                    _aiUsed[user] = _aiUsed.GetValueOrDefault(user) + Math.Max(0, (int?)body["p_tokens"] ?? 0);
                    return Results.Json(Quota(user));
                case "mind_ai_quota":
                    return Results.Json(Quota(user));
                case "mind_plan_status":
                    return Results.Json(new JsonArray(new JsonObject { ["plan"] = "free", ["expires_at"] = null }));
                case "mind_redeem_code":
                    // A licence stand-in never grants a plan.
                    return Results.Json(new JsonObject { ["code"] = "P0001", ["message"] = "Este código de licencia no es válido." }, statusCode: 400);
                default:
                    return Results.Json(new JsonObject { ["message"] = $"Could not find the function public.{name}" }, statusCode: 404);
            }
        }
    }

    /// <summary>A page is taken when it was changed from the version stored here (0 for a new page).</summary>
    private JsonObject PushPage(Guid user, JsonObject page, DateTimeOffset stamp)
    {
        var id = Guid.Parse((string)page["id"]!);
        var stored = _pages.TryGetValue((user, id), out var current) ? (long)current.Row["version"]! : 0;
        if ((long?)page["base_version"] != stored) return new JsonObject { ["id"] = id, ["status"] = "conflict" };

        var row = (JsonObject)page.DeepClone();
        row.Remove("base_version");
        row["server_updated_at"] = stamp.UtcDateTime.ToString("O");
        _pages[(user, id)] = (row, stamp);
        return new JsonObject { ["id"] = id, ["status"] = "ok" };
    }

    private JsonObject Quota(Guid user)
    {
        var now = DateTime.UtcNow;
        return new JsonObject
        {
            ["plan"] = "free", ["used"] = _aiUsed.GetValueOrDefault(user), ["monthly_limit"] = MonthlyAiLimit,
            ["resets_at"] = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1).ToString("O"), ["scope"] = "user",
        };
    }

    // ---- Storage ----

    private async Task<IResult> Upload(HttpContext context, string path)
    {
        if (Guard(context) is { } refused) return refused;
        using var buffer = new MemoryStream();
        await context.Request.Body.CopyToAsync(buffer);
        lock (_gate)
        {
            if (!OwnsPath(context, path)) return StorageError(403, "Unauthorized", "new row violates row-level security policy");
            if (_files.ContainsKey(path) && context.Request.Headers["x-upsert"] != "true") return StorageError(409, "Duplicate", "The resource already exists");
            _files[path] = (buffer.ToArray(), context.Request.ContentType ?? "application/octet-stream");
            return Results.Json(new JsonObject { ["Key"] = "mind-files/" + path });
        }
    }

    private IResult Download(HttpContext context, string path)
    {
        if (Guard(context) is { } refused) return refused;
        lock (_gate)
        {
            if (!OwnsPath(context, path) || !_files.TryGetValue(path, out var file)) return StorageError(400, "not_found", "Object not found");
            return Results.Bytes(file.Data, file.ContentType);
        }
    }

    private bool OwnsPath(HttpContext context, string path) => path.Split('/')[0] == CurrentUser(context)!.Id.ToString("D");

    // ---- GitHub API ----

    private IResult GitHubUser(HttpContext context)
    {
        // Only the login is returned, where GitHub's /user answers with the account's id, name and
        // many other fields.
        lock (_gate) return GitHubLogin(context) is { } login ? Results.Json(new JsonObject { ["login"] = login }) : BadCredentials();
    }

    private IResult ListIssues(HttpContext context, string owner, string repo)
    {
        var state = context.Request.Query["state"].FirstOrDefault() ?? "open";
        var perPage = int.TryParse(context.Request.Query["per_page"], out var n) ? Math.Clamp(n, 1, 100) : 30;
        var page = int.TryParse(context.Request.Query["page"], out var p) ? Math.Max(p, 1) : 1;
        lock (_gate)
        {
            if (GitHubLogin(context) is null) return BadCredentials();
            var items = _issues.GetValueOrDefault($"{owner}/{repo}".ToLowerInvariant()) ?? [];
            return Results.Json(new JsonArray([.. items.Where(i => state == "all" || (string?)i["state"] == state).Reverse().Skip((page - 1) * perPage).Take(perPage).Select(i => i.DeepClone())]));
        }
    }

    private async Task<IResult> CreateIssue(HttpContext context, string owner, string repo, bool pullRequest)
    {
        var body = await ReadJson(context) as JsonObject ?? [];
        lock (_gate)
        {
            if (GitHubLogin(context) is not { } login) return BadCredentials();
            if (((string?)body["title"])?.Trim() is not { Length: > 0 } title)
                return Results.Json(new JsonObject { ["message"] = "Validation Failed" }, statusCode: 422);
            var key = $"{owner}/{repo}".ToLowerInvariant();
            var items = _issues.TryGetValue(key, out var list) ? list : _issues[key] = [];
            var number = items.Count + 1;
            var html = $"{context.Request.Scheme}://{context.Request.Host}/{owner}/{repo}/{(pullRequest ? "pull" : "issues")}/{number}";
            var issue = new JsonObject
            {
                ["number"] = number, ["title"] = title, ["body"] = (string?)body["body"] ?? string.Empty, ["state"] = "open", ["html_url"] = html,
                ["user"] = new JsonObject { ["login"] = login },
                ["labels"] = new JsonArray([.. (body["labels"] as JsonArray ?? []).Select(l => new JsonObject { ["name"] = (string?)l })]),
            };
            // The pull request is stored like an issue, with only title, body and labels read;
            // GitHub requires head and base to open a pull request and answers with a pull request
            // object.
            if (pullRequest) issue["pull_request"] = new JsonObject { ["html_url"] = html };
            items.Add(issue);
            return Results.Json(issue, statusCode: 201);
        }
    }

    private string? GitHubLogin(HttpContext context) => _githubTokens.GetValueOrDefault(Bearer(context) ?? string.Empty);

    private static IResult BadCredentials() => Results.Json(new JsonObject { ["message"] = "Bad credentials" }, statusCode: 401);

    // ---- GitHub OAuth ----

    private async Task<IResult> DeviceCode(HttpContext context)
    {
        var form = await context.Request.ReadFormAsync();
        if (form["client_id"].ToString() is not { Length: > 0 } client) return OAuthError("incorrect_client_credentials", "The client_id is not valid.");
        lock (_gate)
        {
            var code = NewToken();
            var device = new Device(client, form["scope"].ToString(), $"{RandomNumberGenerator.GetInt32(1000, 9999)}-{RandomNumberGenerator.GetInt32(1000, 9999)}")
            {
                Interval = DeviceInterval,
            };
            _devices[code] = device;
            return Results.Json(new JsonObject
            {
                ["device_code"] = code, ["user_code"] = device.UserCode, ["verification_uri"] = $"{context.Request.Scheme}://{context.Request.Host}/login/device",
                ["expires_in"] = 900, ["interval"] = device.Interval,
            });
        }
    }

    /// <summary>What the person does on the verification page: approve the code as a login, or deny it.</summary>
    private async Task<IResult> DeviceDecision(HttpContext context)
    {
        var form = await context.Request.ReadFormAsync();
        lock (_gate)
        {
            var device = _devices.Values.FirstOrDefault(d => d.UserCode == form["user_code"]);
            if (device is null) return Results.NotFound("Unknown code");
            if (form["decision"] == "deny") device.Denied = true;
            else device.Login = form["login"].FirstOrDefault() ?? "mind-user";
            return Results.Ok("Done");
        }
    }

    /// <summary>The consent page, approved at once as the login given (or "mind-user"): back to the app with a code.</summary>
    private IResult Authorize(HttpContext context)
    {
        var query = context.Request.Query;
        var redirect = query["redirect_uri"].ToString();
        if (query["client_id"].ToString().Length == 0 || redirect.Length == 0 || query["response_type"] != "code")
            return Results.BadRequest("client_id, redirect_uri and response_type=code are required");
        lock (_gate)
        {
            var code = NewToken();
            _codes[code] = new Grant(query["client_id"]!, redirect, query["code_challenge"].ToString(), query["scope"].ToString(), query["login"].FirstOrDefault() ?? "mind-user");
            return Results.Redirect($"{redirect}?code={code}&state={Uri.EscapeDataString(query["state"].ToString())}");
        }
    }

    private async Task<IResult> OAuthToken(HttpContext context)
    {
        var form = await context.Request.ReadFormAsync();
        var client = form["client_id"].ToString();
        lock (_gate)
        {
            switch (form["grant_type"].ToString())
            {
                case "urn:ietf:params:oauth:grant-type:device_code":
                    if (!_devices.TryGetValue(form["device_code"].ToString(), out var device) || device.ClientId != client)
                        return OAuthError("bad_verification_code", "The device_code is not valid.");
                    device.Polls++;
                    var now = DateTimeOffset.UtcNow;
                    var tooSoon = device.LastPoll is { } last && now - last < TimeSpan.FromSeconds(device.Interval);
                    device.LastPoll = now;
                    if (device.Denied) return OAuthError("access_denied", "The authorization request was denied.");
                    if (device.Login is { } login)
                    {
                        _devices.Remove(form["device_code"].ToString());
                        return IssueGitHubToken(login, device.Scope);
                    }

                    if (tooSoon)
                    {
                        device.Interval += 5;
                        return OAuthError("slow_down", "Too many requests have been made in the same timeframe.");
                    }

                    return OAuthError("authorization_pending", "The authorization request is still pending.");
                case "authorization_code":
                    if (!_codes.Remove(form["code"].ToString(), out var grant) || grant.ClientId != client || grant.RedirectUri != form["redirect_uri"])
                        return OAuthError("bad_verification_code", "The code passed is incorrect or expired.");
                    // The verifier is always checked by S256, so a grant asked for with no
                    // code_challenge is refused whatever verifier is sent, while GitHub accepts a
                    // code exchange that uses no PKCE at all.
                    var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    if (challenge != grant.Challenge) return OAuthError("invalid_grant", "The code_verifier does not match the code_challenge.");
                    return IssueGitHubToken(grant.Login, grant.Scope);
                case "refresh_token":
                    if (!_githubRefresh.TryGetValue(form["refresh_token"].ToString(), out var owner))
                        return OAuthError("bad_refresh_token", "The refresh token passed is incorrect or expired.");
                    var access = NewToken();
                    _githubTokens[access] = owner;
                    // The old refresh token stays valid and no new one is returned, where GitHub
                    // answers a refresh with a new refresh token and retires the one used.
                    return Results.Json(new JsonObject { ["access_token"] = access, ["token_type"] = "bearer", ["expires_in"] = 28800 });
                default:
                    return OAuthError("unsupported_grant_type", "The grant type is not supported.");
            }
        }
    }

    private IResult IssueGitHubToken(string login, string scope)
    {
        var access = NewToken();
        var refresh = NewToken();
        _githubTokens[access] = login;
        _githubRefresh[refresh] = login;
        return Results.Json(new JsonObject
        {
            ["access_token"] = access, ["token_type"] = "bearer", ["scope"] = scope, ["expires_in"] = 28800, ["refresh_token"] = refresh,
        });
    }

    private static IResult OAuthError(string error, string description) =>
        Results.Json(new JsonObject { ["error"] = error, ["error_description"] = description }, statusCode: 400);

    // ---- Shared ----

    private IResult? Guard(HttpContext context)
    {
        if (!HasApiKey(context)) return NoApiKey();
        lock (_gate) return CurrentUser(context) is null ? Unauthorized() : null;
    }

    private bool HasApiKey(HttpContext context) => context.Request.Headers["apikey"] == apiKey;

    private User? CurrentUser(HttpContext context) =>
        Bearer(context) is { } token && _access.TryGetValue(token, out var session) && session.Expires > DateTimeOffset.UtcNow ? session.User : null;

    private static string? Bearer(HttpContext context) =>
        context.Request.Headers.Authorization.ToString() is { } header && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..] : null;

    private List<JsonObject> Table(Guid user, string table) => _tables.TryGetValue((user, table), out var rows) ? rows : _tables[(user, table)] = [];

    private static string? Filter(string? value, string op) => value is not null && value.StartsWith(op, StringComparison.Ordinal) ? value[op.Length..] : null;

    private static async Task<JsonNode?> ReadJson(HttpContext context)
    {
        using var reader = new StreamReader(context.Request.Body);
        var text = await reader.ReadToEndAsync();
        return text.Length == 0 ? null : JsonNode.Parse(text);
    }

    private static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));

    private static IResult NoApiKey() => Results.Json(new JsonObject { ["message"] = "No API key found in request" }, statusCode: 401);

    private static IResult Unauthorized() => Results.Json(new JsonObject { ["message"] = "JWT expired" }, statusCode: 401);

    private static IResult AuthError(string description) =>
        Results.Json(new JsonObject { ["error"] = "invalid_grant", ["error_description"] = description }, statusCode: 400);

    private static IResult StorageError(int status, string error, string message) =>
        Results.Json(new JsonObject { ["statusCode"] = status.ToString(), ["error"] = error, ["message"] = message }, statusCode: status);
}
