using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Mind.Core.Pages;
using Mind.Core.Persistence;
using Mind.Core.Settings;
using Mind.Core.Sync;
using Mind.Data;
using Mind.Data.Cloud;
using Mind.Data.Tests;
using Mind.Platform.Auth;

namespace Mind.Platform.Tests;

/// <summary>The bootstrap reads the cloud's address from the environment, so nothing else runs beside these tests.</summary>
[CollectionDefinition(nameof(CloudStartTests), DisableParallelization = true)]
public class CloudStartCollection;

/// <summary>
/// This collection runs alone, because the tests below change a process-wide environment variable.
/// </summary>
[Collection(nameof(CloudStartTests))]
public class CloudStartTests(StandIn cloud) : IClassFixture<StandIn>
{
    private static AppPaths NewFolder() => new(Directory.CreateTempSubdirectory("mind-cloud").FullName);

    /// <summary>
    /// The session manager is handed out so callers can share the same session as the remote.
    /// </summary>
    private SupabaseSyncRemote Remote(AuthSession session, out SessionManager sessions) =>
        new(cloud.Http, cloud.Config, sessions = cloud.Sessions(session));

    /// <summary>Reads or writes a table straight on the stand-in, as the user of the session.</summary>
    private async Task<JsonArray> TableAsync(AuthSession session, string table, JsonArray? rows = null)
    {
        // With no rows the table is read; with rows they are inserted and returned as given.
        using var request = new HttpRequestMessage(rows is null ? HttpMethod.Get : HttpMethod.Post, new Uri(cloud.Url, "rest/v1/" + table));
        request.Headers.Add("apikey", CloudStandIn.Cloud.DefaultApiKey);
        request.Headers.Authorization = new("Bearer", session.AccessToken);
        if (rows is not null) request.Content = JsonContent.Create(rows);
        using var response = await cloud.Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return rows ?? (await response.Content.ReadFromJsonAsync<JsonArray>())!;
    }

    [Fact]
    public async Task The_bootstrap_merges_the_local_and_cloud_workspaces_and_reports_the_device()
    {
        var session = await cloud.SignInAsync("arranque@mind.test");
        var remote = Remote(session, out _);
        // The cloud starts with "Nube", and fresh local settings hold "Personal". The merge must
        // keep both.
        await remote.UpsertWorkspaceAsync(new RemoteWorkspace(Guid.NewGuid(), "Nube", null));
        var paths = NewFolder();
        var local = AppSettingsStore.Load(paths.SettingsPath);
        // Saving writes the loaded DeviceId and workspace ids to disk, so the checks below compare
        // against these exact values.
        AppSettingsStore.Save(paths.SettingsPath, local);
        new CredentialStore(paths.CredentialsPath).Save(session);

        var before = Environment.GetEnvironmentVariable(CloudAddresses.UrlVariable);
        // The bootstrapper reads the cloud address from here. The finally restores the old value
        // so other tests are not affected.
        Environment.SetEnvironmentVariable(CloudAddresses.UrlVariable, cloud.Url.ToString());
        try
        {
            await new CloudBootstrapper(paths, new Uri(cloud.Url, "api/auth").ToString()).RunAsync();
        }
        finally
        {
            Environment.SetEnvironmentVariable(CloudAddresses.UrlVariable, before);
        }

        var merged = AppSettingsStore.Load(paths.SettingsPath);
        // Order() is used because the merge does not fix the order of workspaces.
        Assert.Equal(["Nube", "Personal"], merged.Workspaces.Select(w => w.Name).Order());
        Assert.Contains(await remote.ListWorkspacesAsync(), w => w.Id == local.Workspaces[0].Id);
        Assert.Contains(await TableAsync(session, "mind_devices"), d => (string?)d!["id"] == local.DeviceId.ToString());
    }

    [Fact]
    public async Task Sync_now_carries_a_page_between_two_data_folders_of_one_account()
    {
        // Both devices use the same workspace id and account, so they sync the same cloud
        // workspace.
        var workspace = new WorkspaceInfo(Guid.NewGuid(), "Personal", Workspaces.DefaultFileName);
        async Task<(SqlitePageRepository Pages, SyncCoordinator Sync)> DeviceAsync()
        {
            var pages = await SqlitePageRepository.OpenAsync(NewFolder().WorkspacePath(workspace));
            var remote = Remote(await cloud.SignInAsync("dos@mind.test"), out var sessions);
            return (pages, new SyncCoordinator(pages, remote, sessions, workspace.Id, TimeProvider.System));
        }

        var laptop = await DeviceAsync();
        var desktop = await DeviceAsync();
        var page = await new PageService(laptop.Pages, TimeProvider.System).CreateAsync(null, "Acta");
        var changes = 0;
        desktop.Sync.StatusChanged += (_, _) => changes++;

        await laptop.Sync.SyncNowAsync();
        await desktop.Sync.SyncNowAsync();

        Assert.Equal(1, laptop.Sync.LastReport?.Pushed);
        Assert.Equal("Acta", (await desktop.Pages.GetAsync(page.Id))?.Title);
        Assert.Equal("Synced: 0 sent, 1 received, 0 conflicts.", desktop.Sync.StatusText);
        // At least two status changes happen, one when the sync starts and one when it ends.
        Assert.True(changes >= 2);
    }

    [Fact]
    public async Task Sync_without_a_session_or_with_a_refused_one_says_so_and_does_not_throw()
    {
        var folder = NewFolder();
        // ErrorLog.Path is static, so it is pointed at this folder for the failure below.
        ErrorLog.Path = folder.ErrorLogPath;
        var pages = await SqlitePageRepository.OpenAsync(folder.WorkspacePath(new WorkspaceInfo(Guid.NewGuid(), "P", "p.mind")));
        var none = cloud.Sessions(null);
        var signedOut = new SyncCoordinator(pages, new SupabaseSyncRemote(cloud.Http, cloud.Config, none), none, Guid.NewGuid(), TimeProvider.System);
        await signedOut.SyncNowAsync();
        Assert.StartsWith("Not signed in", signedOut.StatusText);

        // An expiry an hour ahead makes the session look valid. Only the cloud refusing the token
        // makes the sync fail.
        var stale = cloud.Sessions(new AuthSession("caducado", "caducado", DateTimeOffset.UtcNow.AddHours(1), Guid.NewGuid(), "x@mind.test", null));
        var refused = new SyncCoordinator(pages, new SupabaseSyncRemote(cloud.Http, cloud.Config, stale), stale, Guid.NewGuid(), TimeProvider.System);
        await new PageService(pages, TimeProvider.System).CreateAsync(null, "Nota");
        await refused.RefreshAndPullAsync();
        Assert.StartsWith("Sync failed", refused.StatusText);
        // A failed sync leaves no report, and the error is logged with the [Sync] tag.
        Assert.Null(refused.LastReport);
        Assert.Contains("[Sync]", File.ReadAllText(folder.ErrorLogPath));
    }

    [Fact]
    public async Task An_update_is_found_when_the_site_has_a_newer_version_and_not_when_it_is_the_same()
    {
        // This changes the shared fixture for every later test in the class.
        cloud.Cloud.LatestVersion = "2.1.0";

        var newer = await new UpdateChecker(cloud.Http, cloud.Url.ToString(), new Version(2, 0, 5, 0)).CheckAsync();
        // System.Version ranks 2.1 below 2.1.0, because an unset build counts as -1. IsNewer is
        // false here only if the checker treats them as equal.
        var same = await new UpdateChecker(cloud.Http, cloud.Url.ToString(), new Version(2, 1)).CheckAsync();

        Assert.Equal((new Version(2, 1, 0), true, new Uri(cloud.Url, "downloads/mind-2.1.0").ToString()), (newer.Latest, newer.IsNewer, newer.DownloadUrl));
        Assert.False(same.IsNewer);
    }

    [Fact]
    public async Task The_profile_comes_with_its_hat()
    {
        var session = await cloud.SignInAsync("perfil@mind.test");
        await TableAsync(session, "profiles", [new JsonObject
        {
            ["id"] = session.UserId, ["name"] = "Ana", ["bio"] = "Hola", ["avatar_url"] = "", ["status"] = "Disponible", ["hat_id"] = "hat.cowboy",
        }]);

        var profile = await new ProfileService(Remote(session, out _)).LoadAsync();

        Assert.Equal(("Ana", "Hola", "Disponible"), (profile.Row.Name, profile.Row.Bio, profile.Row.Status));
        // The hat_id must come back as the hat named Sombrero vaquero.
        Assert.Equal("Sombrero vaquero", profile.Hat?.Name);
    }

    [Fact]
    public async Task The_team_comes_with_its_members_and_its_tasks()
    {
        var session = await cloud.SignInAsync("equipo@mind.test");
        // No team row is inserted for `other`; only its task exists, and it must not be listed.
        Guid team = Guid.NewGuid(), other = Guid.NewGuid(), luis = Guid.NewGuid();
        await TableAsync(session, "teams", [new JsonObject { ["id"] = team, ["name"] = "Diseño", ["icon"] = "palette", ["color"] = "#F43F5E" }]);
        await TableAsync(session, "team_members", [
            new JsonObject { ["id"] = Guid.NewGuid(), ["team_id"] = team, ["user_id"] = session.UserId, ["name"] = "Ana", ["avatar_url"] = "", ["role"] = "owner" },
            new JsonObject { ["id"] = Guid.NewGuid(), ["team_id"] = team, ["user_id"] = luis, ["name"] = "Luis", ["avatar_url"] = "", ["role"] = "member" }]);
        await TableAsync(session, "team_tasks", [
            new JsonObject { ["id"] = Guid.NewGuid(), ["team_id"] = team, ["title"] = "Portada", ["notes"] = "A color", ["due_date"] = "2026-12-20T00:00:00Z", ["assignee_id"] = luis, ["done"] = false },
            new JsonObject { ["id"] = Guid.NewGuid(), ["team_id"] = other, ["title"] = "De otro equipo", ["notes"] = "", ["due_date"] = null, ["assignee_id"] = null, ["done"] = false },
            new JsonObject { ["id"] = Guid.NewGuid(), ["team_id"] = team, ["title"] = "Logo", ["notes"] = "", ["due_date"] = null, ["assignee_id"] = null, ["done"] = true }]);
        var remote = Remote(session, out _);

        var row = await remote.GetTeamAsync();
        var members = await remote.ListTeamMembersAsync(team);
        var tasks = await remote.ListTeamTasksAsync(team);

        // The team is found without an id, and its role comes from the signed-in user's member
        // row.
        Assert.Equal(new TeamRow(team, "Diseño", "palette", "#F43F5E", "owner"), row);
        Assert.Equal(["Ana", "Luis"], members.Select(m => m.Name));
        // Tasks come back in insert order, and the task of the other team is left out.
        Assert.Equal(["Portada", "Logo"], tasks.Select(t => t.Title));
        // The due_date string becomes a UTC DateTimeOffset.
        Assert.Equal((new DateTimeOffset(2026, 12, 20, 0, 0, 0, TimeSpan.Zero), luis, false), (tasks[0].DueDate, tasks[0].AssigneeId, tasks[0].Done));
        Assert.True(tasks[1].Done);
    }
}
