/*
 * Runs the cloud client against the StandIn fixture at cloud.Url. It covers page sync between two
 * local stores, workspace upload, device and quota calls, file storage, and how SessionManager
 * refreshes, retries and signs out. Each test signs in to its own account, so data left by other
 * tests in the shared fixture doesn't show up. In the failing cases shown, errors surface as
 * CloudException with the HTTP status, or with a null status when no response came.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Time.Testing;
using Mind.Core.Pages;
using Mind.Core.Settings;
using Mind.Core.Sync;
using Mind.Data.Cloud;

namespace Mind.Data.Tests;

public class CloudTests(StandIn cloud) : IClassFixture<StandIn>
{
    /// <summary>
    /// Each call makes a new temp folder, so no two devices share a database file.
    /// </summary>
    private static string NewFile() => Path.Combine(Directory.CreateTempSubdirectory("mind-sync").FullName, "espacio.mind");

    private sealed record DeviceSide(PageService Pages, SyncEngine Sync);

    /// <summary>
    /// A device is one SQLite store shared by its PageService and its SyncEngine. Devices on the
    /// same account reach the same server data.
    /// </summary>
    private async Task<DeviceSide> DeviceAsync(string email)
    {
        var store = await SqlitePageRepository.OpenAsync(NewFile());
        return new DeviceSide(new PageService(store, TimeProvider.System), new SyncEngine(store, await cloud.RemoteAsync(email), TimeProvider.System));
    }

    [Fact]
    public async Task Edits_travel_between_two_devices_and_a_concurrent_edit_becomes_a_conflict()
    {
        var workspace = Guid.NewGuid();
        var laptop = await DeviceAsync("sync@mind.test");
        var desktop = await DeviceAsync("sync@mind.test");

        var page = await laptop.Pages.CreateAsync(null, "Plan");
        // The first sync pushes the root page. The second sync, after 150 new children, pushes
        // exactly those 150.
        await laptop.Sync.SyncAsync(workspace);
        for (var i = 0; i < 150; i++) await laptop.Pages.CreateAsync(page.Id, $"Hija {i}");
        Assert.Equal(150, (await laptop.Sync.SyncAsync(workspace)).Pushed);

        var pulled = await desktop.Sync.SyncAsync(workspace);
        // 151 pages: the root plus its 150 children.
        Assert.Equal(151, pulled.Pulled);
        Assert.Equal("Plan", (await desktop.Pages.GetAsync(page.Id))?.Title);

        // Both devices rename the same page before syncing. The laptop syncs first, so the desktop
        // meets a remote change to a page it also changed.
        await laptop.Pages.RenameAsync(page.Id, "Plan A");
        await desktop.Pages.RenameAsync(page.Id, "Plan B");
        await laptop.Sync.SyncAsync(workspace);
        var report = await desktop.Sync.SyncAsync(workspace);

        // The desktop keeps its own title, and the laptop's version survives as a page whose title
        // ends with ConflictSuffix.
        Assert.Equal(1, report.Conflicts);
        var titles = (await desktop.Pages.ListOutlineAsync()).Select(p => p.Title).ToList();
        Assert.Contains("Plan B", titles);
        Assert.Contains("Plan A" + SyncEngine.ConflictSuffix, titles);

        // The laptop then pulls the conflict copy, after which both outlines hold the same ids and
        // titles.
        await laptop.Sync.SyncAsync(workspace);
        Assert.Equal(
            (await desktop.Pages.ListOutlineAsync()).Select(p => (p.Id, p.Title)).Order(),
            (await laptop.Pages.ListOutlineAsync()).Select(p => (p.Id, p.Title)).Order());
    }

    [Fact]
    public async Task Workspaces_go_up_and_come_down_on_another_device()
    {
        var remote = await cloud.RemoteAsync("espacios@mind.test");
        var here = Workspaces.EnsureDefault(new AppSettings());
        var now = DateTimeOffset.UtcNow;

        // The first device plans against the server list, uploads what the plan asks for, then
        // clears pending.
        var plan = WorkspaceSync.Plan(here, await remote.ListWorkspacesAsync(), now);
        foreach (var workspace in plan.ToCreateOnServer) await remote.UpsertWorkspaceAsync(workspace);
        here = WorkspaceSync.MarkUploaded(plan.Merged, plan.ToCreateOnServer);

        var there = Workspaces.EnsureDefault(new AppSettings());
        // A second fresh device on the same account finds the first device's Personal id, named
        // Personal, in its merged list.
        var theirs = WorkspaceSync.Plan(there, await (await cloud.RemoteAsync("espacios@mind.test")).ListWorkspacesAsync(), now);
        Assert.Contains(theirs.Merged.Workspaces, w => w.Id == here.Workspaces[0].Id && w.Name == "Personal");

        (here, var removed) = Workspaces.Remove(Workspaces.Add(here, "Otro").Settings, here.Workspaces[0].Id);
        plan = WorkspaceSync.Plan(here, await remote.ListWorkspacesAsync(), now);
        foreach (var workspace in plan.ToCreateOnServer) await remote.UpsertWorkspaceAsync(workspace);
        var listed = await remote.ListWorkspacesAsync();
        // The server lists the removed workspace with DeletedAt equal to now, compared in UTC, and
        // the new workspace without one, in that order.
        Assert.Equal([(removed.Id, (DateTimeOffset?)now), (here.Workspaces[0].Id, null)], listed.Select(w => (w.Id, w.DeletedAt?.ToUniversalTime())));
    }

    [Fact]
    public async Task Device_quota_plan_and_a_refused_licence()
    {
        var session = await cloud.SignInAsync("cuota@mind.test");
        var remote = new SupabaseSyncRemote(cloud.Http, cloud.Config, cloud.Sessions(session with { Name = "Ana" }));

        // The 150-character device name is stored as 100 characters. With synced: true,
        // last_sync_at equals last_seen_at.
        await remote.ReportDeviceAsync(new DeviceInfo(Guid.NewGuid(), new string('p', 150), "1.2.3", "Linux"), DateTimeOffset.UtcNow, synced: true);
        // Reads the mind_devices table straight from the REST endpoint, with the apikey header and
        // the user's bearer token.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(cloud.Url, "rest/v1/mind_devices"));
        request.Headers.Add("apikey", cloud.Config.PublishableKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        var device = Assert.Single((await (await cloud.Http.SendAsync(request)).Content.ReadFromJsonAsync<JsonArray>())!)!;
        Assert.Equal(100, ((string)device["device_name"]!).Length);
        Assert.Equal((string?)device["last_seen_at"], (string?)device["last_sync_at"]);

        Assert.Equal(0, (await remote.GetAiQuotaAsync()).Used);
        // Recording 120 tokens brings usage to 120. A negative amount leaves it at 120, reported
        // on the free plan at user scope.
        Assert.Equal(120, (await remote.RecordAiTokensAsync(120)).Used);
        var quota = await remote.RecordAiTokensAsync(-5);
        Assert.Equal(("free", 120, "user"), (quota.Plan, quota.Used, quota.Scope));

        Assert.Equal(new PlanStatus("free", null), await remote.GetPlanStatusAsync());
        // The server refuses the code with status 400, and its message reaches CloudException
        // unchanged.
        var refused = await Assert.ThrowsAsync<CloudException>(() => remote.RedeemLicenseAsync(" MIND-PRO-2026 "));
        Assert.Equal(("Este código de licencia no es válido.", (int?)400), (refused.Message, refused.StatusCode));
    }

    [Fact]
    public async Task Files_go_up_and_down_and_a_folder_in_the_name_is_refused()
    {
        var remote = await cloud.RemoteAsync("ficheros@mind.test");
        var workspace = Guid.NewGuid();

        // Uploading the same name twice succeeds. A missing name, or another account's file,
        // downloads as null.
        await remote.UploadFileAsync(workspace, "foto 1.png", [1, 2, 3], "image/png");
        await remote.UploadFileAsync(workspace, "foto 1.png", [1, 2, 3], "image/png");
        Assert.Equal([1, 2, 3], await remote.DownloadFileAsync(workspace, "foto 1.png"));
        Assert.Null(await remote.DownloadFileAsync(workspace, "no-está.png"));
        Assert.Null(await (await cloud.RemoteAsync("otro@mind.test")).DownloadFileAsync(workspace, "foto 1.png"));

        // A slash in the name, or "..", is refused with CloudException.
        await Assert.ThrowsAsync<CloudException>(() => remote.UploadFileAsync(workspace, "a/b.png", [1], "image/png"));
        await Assert.ThrowsAsync<CloudException>(() => remote.DownloadFileAsync(workspace, "..", default));
    }

    [Fact]
    public async Task An_expired_session_is_refreshed_once_and_a_refused_refresh_signs_out()
    {
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var session = await cloud.SignInAsync("sesion@mind.test");
        // The session expires in 30 seconds on the fake clock, so the first call refreshes it, and
        // the second returns that same object.
        var sessions = cloud.Sessions(session with { ExpiresAt = clock.GetUtcNow().AddSeconds(30) }, clock);

        var fresh = await sessions.GetValidSessionAsync(false);
        Assert.NotEqual(session.AccessToken, fresh.AccessToken);
        Assert.Same(fresh, await sessions.GetValidSessionAsync(false));

        var signedOut = 0;
        // stale still holds the refresh token exchanged just above. Forcing a refresh with it gets
        // 401, raises SignedOut once and leaves no session.
        var stale = cloud.Sessions(session, clock);
        stale.SignedOut += (_, _) => signedOut++;
        var refused = await Assert.ThrowsAsync<CloudException>(() => stale.GetValidSessionAsync(true));
        Assert.Equal((401, 1, false), (refused.StatusCode, signedOut, stale.IsSignedIn));
    }

    [Fact]
    public async Task A_rejected_access_is_retried_once_after_a_refresh()
    {
        var session = await cloud.SignInAsync("reintento@mind.test");
        // The rejected access token leads to one refresh and a retry. The call then succeeds, and
        // the manager holds the new token.
        var sessions = cloud.Sessions(session with { AccessToken = "caducado" });

        Assert.Empty(await new SupabaseSyncRemote(cloud.Http, cloud.Config, sessions).ListWorkspacesAsync());
        Assert.NotEqual("caducado", sessions.Current?.AccessToken);

        var gone = await cloud.SignInAsync("reintento@mind.test");
        // When both the access and refresh tokens are refused, the call fails with 401 and the
        // manager signs out.
        var bothRefused = cloud.Sessions(gone with { AccessToken = "caducado", RefreshToken = "gastado" });
        var error = await Assert.ThrowsAsync<CloudException>(() => new SupabaseSyncRemote(cloud.Http, cloud.Config, bothRefused).ListWorkspacesAsync());
        Assert.Equal(401, error.StatusCode);
        Assert.False(bothRefused.IsSignedIn);
    }

    [Fact]
    public async Task Errors_become_cloud_exceptions_and_sign_out_works_offline()
    {
        var session = await cloud.SignInAsync("errores@mind.test");
        // A base URL under an unknown path makes the call fail, and the 404 lands in StatusCode.
        var wrongPath = new SupabaseSyncRemote(cloud.Http, cloud.Config with { Url = new Uri(cloud.Url, "nada/") }, cloud.Sessions(session));
        Assert.Equal(404, (await Assert.ThrowsAsync<CloudException>(() => wrongPath.GetPlanStatusAsync())).StatusCode);

        var signedIn = cloud.Sessions(session);
        await signedIn.SignOutAsync();
        Assert.False(signedIn.IsSignedIn);
        // After sign-out, the same session used through a new manager is refused.
        await Assert.ThrowsAsync<CloudException>(() => new SupabaseSyncRemote(cloud.Http, cloud.Config, cloud.Sessions(session)).ListWorkspacesAsync());

        // The auth URL points at a port where nothing listens. Sign-out can't reach a server yet
        // still clears the local session, and later use throws CloudException.
        var offline = cloud.Sessions(await cloud.SignInAsync("errores@mind.test"), authUrl: new Uri("http://127.0.0.1:9/"));
        await offline.SignOutAsync();
        Assert.False(offline.IsSignedIn);
        await Assert.ThrowsAsync<CloudException>(() => offline.GetValidSessionAsync(false));
    }

    [Fact]
    public async Task A_server_that_never_answers_fails_refresh_as_cloud_error_and_sign_out_still_ends()
    {
        using var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start(); // takes the connection and never answers
        // Port 0 takes a free loopback port, which is read back from LocalEndpoint to build the
        // config.
        var config = new SupabaseConfig(new Uri($"http://127.0.0.1:{((System.Net.IPEndPoint)silent.LocalEndpoint).Port}/"), "clave");
        var store = new FileSessionStore(Path.Combine(Directory.CreateTempSubdirectory("mind-session").FullName, "session.json"));
        store.Save(new AuthSession("acceso", "renovar", DateTimeOffset.UtcNow.AddHours(1), Guid.NewGuid(), "a@mind.test", null));
        // 300 ms client timeouts make the silent server fail quickly.
        var sessions = new SessionManager(new SupabaseAuthClient(new HttpClient { Timeout = TimeSpan.FromMilliseconds(300) }, config, TimeProvider.System), store, TimeProvider.System);

        // A timeout has no HTTP status, so StatusCode is null, and unlike the 401 case the session
        // is kept.
        Assert.Null((await Assert.ThrowsAsync<CloudException>(() => sessions.GetValidSessionAsync(true))).StatusCode);
        Assert.True(sessions.IsSignedIn);
        var remote = new SupabaseSyncRemote(new HttpClient { Timeout = TimeSpan.FromMilliseconds(300) }, config, sessions);
        Assert.Null((await Assert.ThrowsAsync<CloudException>(() => remote.ListWorkspacesAsync())).StatusCode);
        // Sign-out still completes although the server never replies.
        await sessions.SignOutAsync();
        Assert.False(sessions.IsSignedIn);
    }

    [Fact]
    public async Task Sign_out_on_a_new_install_without_a_session_folder()
    {
        // The folder in this path does not exist, and sign-out must not fail because of it.
        var store = new FileSessionStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "session.json"));
        var sessions = new SessionManager(new SupabaseAuthClient(cloud.Http, cloud.Config, TimeProvider.System), store, TimeProvider.System);

        await sessions.SignOutAsync();

        Assert.False(sessions.IsSignedIn);
    }
}
