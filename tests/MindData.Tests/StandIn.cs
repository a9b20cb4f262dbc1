using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Mind.Data.Cloud;

namespace Mind.Data.Tests;

/// <summary>The cloud stand-in (stubs/CloudStandIn) on a free port of 127.0.0.1, for one test class.</summary>
public sealed class StandIn : IAsyncLifetime
{
    private WebApplication? _app;

    public CloudStandIn.Cloud Cloud { get; } = new(CloudStandIn.Cloud.DefaultApiKey);

    public Uri Url { get; private set; } = null!;

    public SupabaseConfig Config => new(Url, CloudStandIn.Cloud.DefaultApiKey);

    public HttpClient Http { get; } = new();

    public async Task InitializeAsync()
    {
        _app = Cloud.Build("http://127.0.0.1:0");
        await _app.StartAsync();
        Url = new Uri(_app.Urls.First() + "/");
    }

    public async Task DisposeAsync()
    {
        Http.Dispose();
        if (_app is not null) await _app.DisposeAsync();
    }

    /// <summary>A password sign-in made straight against the stand-in, as the app's sign-in would.</summary>
    public async Task<AuthSession> SignInAsync(string email, string password = "secreto")
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(Url, "auth/v1/token?grant_type=password"))
        {
            Content = JsonContent.Create(new { email, password }),
        };
        request.Headers.Add("apikey", CloudStandIn.Cloud.DefaultApiKey);
        using var response = await Http.SendAsync(request);
        var body = (await response.Content.ReadFromJsonAsync<JsonObject>())!;
        return new AuthSession((string)body["access_token"]!, (string)body["refresh_token"]!,
            DateTimeOffset.UtcNow.AddSeconds((int)body["expires_in"]!), Guid.Parse((string)body["user"]!["id"]!), email, null);
    }

    /// <summary>A session manager as the program builds it, with the session kept in a file of a fresh folder.</summary>
    public SessionManager Sessions(AuthSession? session, TimeProvider? clock = null, Uri? authUrl = null)
    {
        var store = new FileSessionStore(Path.Combine(Directory.CreateTempSubdirectory("mind-session").FullName, "session.json"));
        store.Save(session);
        clock ??= TimeProvider.System;
        return new SessionManager(new SupabaseAuthClient(Http, authUrl is null ? Config : Config with { Url = authUrl }, clock), store, clock);
    }

    public async Task<SupabaseSyncRemote> RemoteAsync(string email) =>
        new(Http, Config, Sessions(await SignInAsync(email)));
}
