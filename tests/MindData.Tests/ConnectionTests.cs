/*
 * Tests the OAuth connector and the GitHub client against routes on cloud.Url. It covers the
 * device flow with polling and slow_down back-off, the authorization-code exchange with PKCE and
 * state, token refresh, and listing issues and pull requests. The device-flow tests drive a
 * FakeTimeProvider through AdvanceUntil, so the connector's waits run on test time while its HTTP
 * calls still reach the fixture.
 */
using System.Net.Http.Json;
using System.Web;
using Microsoft.Extensions.Time.Testing;
using Mind.Core.Connections;
using Mind.Data.Connections;

namespace Mind.Data.Tests;

public class ConnectionTests(StandIn cloud) : IClassFixture<StandIn>
{
    /// <summary>
    /// Loopback redirect URI given to both the authorize URL and the code exchange, as OAuth
    /// requires them to match.
    /// </summary>
    private static readonly Uri Redirect = new("http://127.0.0.1:47821/conexiones/");

    /// <summary>GitHub as the catalog describes it, with its addresses pointed at the stand-in.</summary>
    private ConnectionService GitHub => new(ConnectionCatalog.GitHub.Id, ConnectionCatalog.GitHub.Name, ConnectionCatalog.GitHub.Blurb,
        ConnectionCatalog.GitHub.Logo, ConnectionCatalog.GitHub.Auth, ConnectionCatalog.GitHub.Actions)
    {
        DeviceUrl = new Uri(cloud.Url, "login/device/code").ToString(),
        AuthorizeUrl = new Uri(cloud.Url, "login/oauth/authorize").ToString(),
        TokenUrl = new Uri(cloud.Url, "login/oauth/access_token").ToString(),
        Scopes = ConnectionCatalog.GitHub.Scopes,
    };

    /// <summary>
    /// Only GitHub gets a client, so flows for it can start. The second test shows a connector
    /// without one can't.
    /// </summary>
    private OAuthConnector Connector(TimeProvider clock) =>
        new(cloud.Http, new ConnectionClients(new Dictionary<string, ConnectionClient> { [GitHub.Id] = new("cliente", null) }), clock);

    /// <summary>
    /// Acts as the browser. It requests the authorize URL without following redirects and reads
    /// code and state from the Location header. It checks that state came back unchanged, then
    /// exchanges the code with the matching verifier. The login parameter picks the user that is
    /// signed in.
    /// </summary>
    private async Task<ConnectionAccount> ConnectWithCodeAsync(OAuthConnector connector, string login)
    {
        var (verifier, challenge) = OAuthConnector.CreatePkcePair();
        var state = OAuthConnector.CreateState();
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using var browser = new HttpClient(handler);
        using var answer = await browser.GetAsync(connector.BuildAuthorizeUrl(GitHub, Redirect, challenge, state) + "&login=" + login);
        var back = HttpUtility.ParseQueryString(answer.Headers.Location!.Query);
        Assert.Equal(state, back["state"]);
        return await connector.ExchangeCodeAsync(GitHub, back["code"]!, verifier, Redirect);
    }

    /// <summary>
    /// Posts an approve or deny decision for a user code, as the user would on the verification
    /// page.
    /// </summary>
    private Task DecideAsync(string userCode, string decision) =>
        cloud.Http.PostAsync(new Uri(cloud.Url, "login/device"), new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["user_code"] = userCode, ["decision"] = decision, ["login"] = "octo",
        }));

    [Fact]
    public async Task Device_flow_waits_slows_down_and_ends_approved_or_denied()
    {
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var connector = Connector(clock);

        var prompt = await connector.StartDeviceFlowAsync(GitHub);
        Assert.Equal(TimeSpan.FromSeconds(cloud.Cloud.DeviceInterval), prompt.Interval);
        // Polling runs in the background while the test advances the clock until the server has
        // counted two polls.
        var approval = connector.AwaitDeviceApprovalAsync(GitHub, prompt);
        await AdvanceUntil(clock, () => cloud.Cloud.DevicePolls(prompt.DeviceCode) == 2);
        var secondPoll = clock.GetUtcNow();

        // The second poll came too soon and got slow_down, so the next one waits 10 seconds.
        await DecideAsync(prompt.UserCode, "approve");
        await AdvanceUntil(clock, () => approval.IsCompleted);
        // The gap is measured on the fake clock, so it checks the connector's own wait rather than
        // wall time.
        Assert.True(clock.GetUtcNow() - secondPoll >= TimeSpan.FromSeconds(10));
        var account = await approval;
        // Scopes come back as one space-separated string, and a refresh token is kept.
        Assert.Equal(("cx.github", "GitHub", "repo read:user"), (account.ServiceId, account.Label, account.Scopes));
        Assert.NotNull(account.RefreshToken);

        var denied = await connector.StartDeviceFlowAsync(GitHub);
        await DecideAsync(denied.UserCode, "deny");
        var refusal = connector.AwaitDeviceApprovalAsync(GitHub, denied);
        await AdvanceUntil(clock, () => refusal.IsCompleted);
        // A denied request ends the wait with a ConnectionException whose message is shown to the
        // user.
        Assert.Equal("Cancelaste la conexión con GitHub.", (await Assert.ThrowsAsync<ConnectionException>(() => refusal)).Message);
    }

    [Fact]
    public async Task Authorization_code_exchange_and_refresh()
    {
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var connector = Connector(clock);

        var account = await ConnectWithCodeAsync(connector, "octo") with { Label = "Mi GitHub" };
        // Expiry is the fake clock's now plus eight hours.
        Assert.Equal(clock.GetUtcNow().AddHours(8), account.ExpiresAt);

        // Refreshing yields a new access token but keeps the refresh token and the label set
        // locally.
        var renewed = await connector.RefreshAsync(GitHub, account);
        Assert.NotEqual(account.AccessToken, renewed.AccessToken);
        Assert.Equal((account.RefreshToken, "Mi GitHub"), (renewed.RefreshToken, renewed.Label));

        await Assert.ThrowsAsync<ConnectionException>(() => connector.ExchangeCodeAsync(GitHub, "inventado", "v", Redirect));
        // An unknown code fails the exchange, and a connector with no client for GitHub can't
        // start the device flow.
        await Assert.ThrowsAsync<ConnectionException>(() => new OAuthConnector(cloud.Http, ConnectionClients.Empty, clock).StartDeviceFlowAsync(GitHub));
    }

    [Fact]
    public async Task GitHub_issues_pull_requests_and_who_am_i()
    {
        var token = (await ConnectWithCodeAsync(Connector(TimeProvider.System), "ana")).AccessToken;
        var github = new GitHubConnector(cloud.Http, new Uri(cloud.Url, "github"));
        var repo = GitHubRepo.Parse("github.com/mind/notas")!;
        Assert.Equal("mind/notas", repo.ToString());

        // The issue is created first, so it is number 1 and the oldest open item.
        var url = await github.CreateIssueAsync(token, repo, "Bug en la búsqueda", "No encuentra tildes.");
        // The newest 30 open items are all pull requests, so the issue is on GitHub's second page.
        for (var i = 0; i < 30; i++)
        {
            // Each pull request is posted straight to the API with the bearer token and labelled
            // bug, giving numbers 2 to 31.
            using var pull = new HttpRequestMessage(HttpMethod.Post, new Uri(cloud.Url, "github/repos/mind/notas/pulls"))
            {
                Content = JsonContent.Create(new { title = "Arreglo", head = "fix", @base = "main", labels = new[] { "bug" } }),
            };
            pull.Headers.Authorization = new("Bearer", token);
            (await cloud.Http.SendAsync(pull)).EnsureSuccessStatusCode();
        }

        // The issue listing has to reach the second page to find the one issue.
        var issues = await github.OpenItemsAsync(token, repo, pullRequests: false);
        var issue = Assert.Single(issues);
        Assert.Equal((1, "Bug en la búsqueda", "ana", url, false), (issue.Number, issue.Title, issue.Author, issue.Url, issue.IsPullRequest));
        Assert.Empty(issue.Labels);
        var pulls = await github.OpenItemsAsync(token, repo, pullRequests: true);
        // All 30 pull requests are listed, and pulls[0] is #31.
        Assert.Equal(30, pulls.Count(p => p.IsPullRequest));
        // Markdown gives a heading naming the repo, then one unchecked task line per item: linked
        // number and title, author and labels.
        Assert.Equal($"## Pull requests abiertos · mind/notas\n\n- [ ] [#31 Arreglo]({pulls[0].Url}) · ana · bug\n",
            GitHubConnector.ToMarkdown(repo, [pulls[0]], pullRequests: true).ReplaceLineEndings("\n"));
        Assert.Equal("ana", await github.WhoAmIAsync(token));

        // A refused token becomes a ConnectionException asking to reconnect the account.
        Assert.Equal("GitHub rechazó el acceso. Vuelve a conectar la cuenta.",
            (await Assert.ThrowsAsync<ConnectionException>(() => github.WhoAmIAsync("falso"))).Message);
        // Parse takes owner/name from a full URL with extra path segments, and returns null for a
        // single segment.
        Assert.Equal("a/b", GitHubRepo.Parse("https://github.com/a/b/pull/7")?.ToString());
        Assert.Null(GitHubRepo.Parse("solo"));
    }

    /// <summary>Moves the clock a second at a time, letting the connector run between steps.</summary>
    private static async Task AdvanceUntil(FakeTimeProvider clock, Func<bool> condition)
    {
        // At most 120 one-second steps. The 50 ms real delay lets the background poller run after
        // each advance.
        for (var i = 0; i < 120 && !condition(); i++)
        {
            clock.Advance(TimeSpan.FromSeconds(1));
            await Task.Delay(50);
        }

        // Fails if the step limit ran out before the condition held.
        Assert.True(condition());
    }
}
