// Stand-in for the cloud's web site (see Program.cs): the sign-in broker for Google, which signs in the one
// stand-in account it was given at once, and the update check, which answers the version it was given and an address
// on this site that names it.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CloudStandIn;

public sealed partial class Cloud
{
    /// <summary>The account a Google sign-in signs in as.</summary>
    public string GoogleAccount { get; set; } = "google@mind.test";

    public string GoogleName { get; set; } = "Google Stand-in";

    /// <summary>The newest version of the app that /api/updates answers.</summary>
    public string LatestVersion { get; set; } = "1.0.0";

    private readonly Dictionary<string, User> _signInCodes = [];

    partial void MapSite(WebApplication app)
    {
        app.MapGet("/api/auth", (Delegate)GoogleSignIn);
        app.MapPost("/api/auth", (Delegate)ExchangeSignInCode);
        app.MapGet("/api/updates", (HttpContext context) => Results.Json(new JsonObject
        {
            ["version"] = LatestVersion, ["url"] = $"{context.Request.Scheme}://{context.Request.Host}/downloads/mind-{LatestVersion}",
        }));
    }

    /// <summary>The browser's visit: the account is signed in at once and sent back to the app's loopback address with a one-time code.</summary>
    private IResult GoogleSignIn(HttpContext context)
    {
        var redirect = context.Request.Query["redirect_uri"].ToString();
        if (!Uri.TryCreate(redirect, UriKind.Absolute, out var back) || !back.IsLoopback)
            return Results.BadRequest("redirect_uri must be a loopback address");
        lock (_gate)
        {
            if (!_users.TryGetValue(GoogleAccount, out var user))
                _users[GoogleAccount] = user = new User(Guid.NewGuid(), GoogleAccount, NewToken(), GoogleName);
            var code = NewToken();
            _signInCodes[code] = user;
            return Results.Redirect($"{redirect}{(back.Query.Length > 0 ? '&' : '?')}code={code}&state={Uri.EscapeDataString(context.Request.Query["state"].ToString())}");
        }
    }

    /// <summary>The app's exchange of the code (once) for a session whose token the REST routes take like a password session's.</summary>
    private async Task<IResult> ExchangeSignInCode(HttpContext context)
    {
        var body = await ReadJson(context) as JsonObject ?? [];
        lock (_gate)
        {
            if (!_signInCodes.Remove((string?)body["code"] ?? string.Empty, out var user)) return AuthError("Invalid or used sign-in code");
            var access = NewToken();
            var expires = DateTimeOffset.UtcNow + TokenLifetime;
            _access[access] = (user, expires);
            return Results.Json(new JsonObject
            {
                ["access_token"] = access, ["expires_at"] = expires.UtcDateTime.ToString("O"),
                ["user_id"] = user.Id, ["email"] = user.Email, ["name"] = user.Name, ["role"] = "user",
            });
        }
    }
}
