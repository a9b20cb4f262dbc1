using System.Net;
using System.Web;
using Mind.Core.Persistence;
using Mind.Core.Sync;
using Mind.Data.Cloud;
using Mind.Data.Tests;
using Mind.Platform.Auth;

namespace Mind.Platform.Tests;

public class SignInTests(StandIn cloud) : IClassFixture<StandIn>
{
    private string AuthUrl => new Uri(cloud.Url, "api/auth").ToString();

    [Fact]
    public async Task A_Google_sign_in_ends_in_a_saved_credential_whose_token_the_cloud_takes()
    {
        cloud.Cloud.GoogleAccount = "google@mind.test";
        var paths = new AppPaths(Directory.CreateTempSubdirectory("mind-signin").FullName);
        using var browser = new HttpClient();
        Task<HttpResponseMessage>? visit = null;

        // The callback opens the URL in the test browser. The request task is kept and only
        // awaited after sign-in has finished.
        var token = await new GoogleSignInFlow(AuthUrl, url => visit = browser.GetAsync(url)).SignInAsync();
        var credential = new StoredCredential
        {
            Provider = StoredCredential.GoogleProvider, CloudUrl = AuthUrl, AccessToken = token.AccessToken, ExpiresAtUtc = token.ExpiresAtUtc,
            UserId = token.UserId, Email = token.Email, Name = token.Name, Role = token.Role,
        };
        await new CredentialStore(paths.CredentialsPath).SaveAsync(credential);
        // A second store on the same path reads back what the first one saved.
        var store = new CredentialStore(paths.CredentialsPath);
        var sessions = new SessionManager(new SupabaseAuthClient(cloud.Http, cloud.Config, TimeProvider.System), store, TimeProvider.System);
        new CloudHttp(sessions).Apply(credential);

        Assert.Equal(HttpStatusCode.OK, (await visit!).StatusCode);
        Assert.Equal("google@mind.test", token.Email);
        // This remote authenticates through the session manager, so a successful upsert and list
        // show that the cloud takes the saved token.
        var remote = new SupabaseSyncRemote(cloud.Http, cloud.Config, sessions);
        await remote.UpsertWorkspaceAsync(new RemoteWorkspace(Guid.NewGuid(), "Desde Google", null));
        Assert.Contains(await remote.ListWorkspacesAsync(), w => w.Name == "Desde Google");
        var saved = store.LoadCredential()!;
        Assert.Equal((StoredCredential.GoogleProvider, token.UserId, token.Role), (saved.Provider, saved.UserId, saved.Role));
    }

    [Fact]
    public async Task A_sign_in_refused_in_the_browser_or_never_finished_is_cancelled()
    {
        using var browser = new HttpClient();
        var refused = new GoogleSignInFlow(AuthUrl, url =>
        {
            var query = HttpUtility.ParseQueryString(new Uri(url).Query);
            // Replies on the flow's redirect URI with access_denied and the same state value the
            // flow sent.
            _ = browser.GetAsync($"{query["redirect_uri"]}?error=access_denied&state={query["state"]}");
        });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => refused.SignInAsync());

        // The callback never replies, so only the 300 ms timeout ends the flow.
        var abandoned = new GoogleSignInFlow(AuthUrl, _ => { }) { Timeout = TimeSpan.FromMilliseconds(300) };
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => abandoned.SignInAsync());
    }
}
