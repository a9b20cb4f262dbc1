using System.Text.Json.Nodes;
using Mind.Core.Connections;
using Mind.Core.Pages;
using Mind.Data;
using Mind.Data.Ai;
using Mind.Data.Cloud;
using Mind.Data.Connections;
using Mind.Data.Tests;

namespace Mind.Platform.Tests;

public class ConnectionTests(StandIn cloud) : IClassFixture<StandIn>
{
    private static readonly ConnectionService GitHub = ConnectionCatalog.GitHub;

    /// <summary>GitHub as the catalog has it, with the authorization-code address that its OAuth also serves.</summary>
    private static readonly ConnectionService GitHubWithCode = new(GitHub.Id, GitHub.Name, GitHub.Blurb, GitHub.Logo, ConnectionAuth.AuthorizationCode, GitHub.Actions)
    {
        AuthorizeUrl = "https://github.com/login/oauth/authorize", TokenUrl = GitHub.TokenUrl, Scopes = GitHub.Scopes,
    };

    private readonly string _path = Path.Combine(Directory.CreateTempSubdirectory("mind-connections").FullName, "connections.json");

    private GitHubAddresses Addresses => new(cloud.Url, new Uri(cloud.Url, "github/"));

    /// <summary>The manager as the program builds it, the OAuth connector reading the store's client ids.</summary>
    private ConnectionManager Manager(ConnectionStore store)
    {
        var sessions = cloud.Sessions(null);
        var ai = new AiClient(cloud.Http, cloud.Url, cloud.Url, sessions, new SupabaseSyncRemote(cloud.Http, cloud.Config, sessions), store.ClaudeKey);
        return new(store, new OAuthConnector(cloud.Http, store.Clients, TimeProvider.System), ai, TimeProvider.System) { GitHub = Addresses };
    }

    private async Task<ConnectionStore> WithClientIdAsync()
    {
        var store = new ConnectionStore(_path);
        await store.UpdateAsync(new ConnectionCredential { ServiceId = GitHub.Id, ClientId = "cliente" });
        return store;
    }

    /// <summary>GitHub connected with the authorization code, the "browser" approving at once as that login.</summary>
    private async Task<ConnectionStore> ConnectedAsync(string login)
    {
        var store = await WithClientIdAsync();
        await Manager(store).ConnectAuthorizationCodeAsync(GitHubWithCode, url => _ = cloud.Http.GetAsync(url + "&login=" + login));
        return store;
    }

    private static async Task<(PageService Pages, Page Page)> PageAsync(string title, string text)
    {
        var db = Path.Combine(Directory.CreateTempSubdirectory("mind-pages").FullName, "pages.db");
        var pages = new PageService(await SqlitePageRepository.OpenAsync(db), TimeProvider.System);
        var page = await pages.CreateAsync(null, title);
        var (json, plain) = NoteContent.Apply("[]", "", text, Mind.Core.Editor.NoteApplyMode.Replace);
        return (pages, await pages.UpdateContentAsync(page.Id, json, plain));
    }

    [Fact]
    public async Task The_device_flow_shows_the_code_waits_while_pending_and_keeps_the_approved_account()
    {
        cloud.Cloud.DeviceInterval = 1;
        var manager = Manager(await WithClientIdAsync());

        var prompt = await manager.StartDeviceFlowAsync(GitHub);
        var finish = manager.FinishDeviceFlowAsync(GitHub, prompt);
        while (cloud.Cloud.DevicePolls(prompt.DeviceCode) == 0 && !finish.IsCompleted) await Task.Delay(50);
        Assert.False(finish.IsCompleted);
        await cloud.Http.PostAsync(new Uri(cloud.Url, "login/device"), new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["user_code"] = prompt.UserCode, ["login"] = "octo",
        }));
        var credential = await finish;

        var kept = new ConnectionStore(_path).Get(GitHub.Id)!;
        Assert.Equal((credential.AccessToken, "cliente"), (kept.AccessToken, kept.ClientId));
        Assert.Equal("octo", await new GitHubConnector(cloud.Http, Addresses.Api).WhoAmIAsync(kept.AccessToken!));
    }

    [Fact]
    public async Task A_missing_client_id_is_asked_for_and_once_saved_reaches_the_connector()
    {
        var store = new ConnectionStore(_path);
        var manager = Manager(store);
        Assert.True(manager.NeedsClientId(GitHub));
        Assert.False(manager.NeedsClientId(ConnectionCatalog.Claude));
        var error = await Assert.ThrowsAsync<ConnectionException>(() => manager.StartDeviceFlowAsync(GitHub));
        Assert.Contains(GitHub.Setup, ConnectionManager.ErrorMessage(error));
        Assert.Equal("No se pudo conectar. Inténtalo de nuevo dentro de un rato.", ConnectionManager.ErrorMessage(new HttpRequestException("refused")));

        await store.UpdateAsync(new ConnectionCredential { ServiceId = GitHub.Id, ClientId = "cliente" });
        Assert.False(manager.NeedsClientId(GitHub));
        Assert.NotEmpty((await manager.StartDeviceFlowAsync(GitHub)).UserCode);
    }

    [Fact]
    public async Task The_key_is_kept_encrypted_a_pasted_token_kept_and_disconnecting_forgets_the_account_but_not_the_app()
    {
        var store = await WithClientIdAsync();
        var manager = Manager(store);
        await store.UpdateAsync(new ConnectionCredential { ServiceId = ConnectionCatalog.Claude.Id, ApiKey = "sk-ant-secreta" });
        await manager.ConnectBearerAsync(GitHub, " ghp_pegado ");
        Assert.DoesNotContain("sk-ant-secreta", await File.ReadAllTextAsync(_path));
        var reopened = new ConnectionStore(_path);
        Assert.Equal(("sk-ant-secreta", "ghp_pegado"), (reopened.ClaudeKey(), reopened.Get(GitHub.Id)!.AccessToken));

        await manager.DisconnectAsync(ConnectionCatalog.Claude);
        await manager.DisconnectAsync(GitHub);
        reopened = new ConnectionStore(_path);
        Assert.Null(reopened.Get(ConnectionCatalog.Claude.Id));
        Assert.Equal(("cliente", null), (reopened.Get(GitHub.Id)!.ClientId, reopened.Get(GitHub.Id)!.AccessToken));
    }

    [Fact]
    public async Task An_api_key_the_model_accepts_is_kept_and_one_it_refuses_is_not()
    {
        cloud.Cloud.ModelKey = "sk-ant-buena";
        var store = new ConnectionStore(_path);
        var error = await Assert.ThrowsAsync<ConnectionException>(() => Manager(store).ConnectApiKeyAsync(ConnectionCatalog.Claude, "no-vale"));
        Assert.NotEmpty(ConnectionManager.ErrorMessage(error));
        Assert.Null(store.ClaudeKey());

        await Manager(store).ConnectApiKeyAsync(ConnectionCatalog.Claude, " sk-ant-buena ");
        Assert.Equal("sk-ant-buena", new ConnectionStore(_path).ClaudeKey());
    }

    [Fact]
    public async Task Github_issues_fills_the_open_page_with_the_repository_its_link_names()
    {
        var store = await ConnectedAsync("ana");
        var github = new GitHubConnector(cloud.Http, Addresses.Api);
        await github.CreateIssueAsync(store.Get(GitHub.Id)!.AccessToken!, new GitHubRepo("mind", "notas"), "Falla la búsqueda", "");
        var (pages, page) = await PageAsync("Pendientes", "Del repositorio [notas](https://github.com/mind/notas).");

        var message = await new ConnectionActions(store, github, pages).RunAsync("github.issues", page.Id);

        var blocks = JsonNode.Parse((await pages.GetAsync(page.Id))!.ContentJson)!.AsArray();
        Assert.Equal("Issues abiertos de mind/notas en la página: 1.", message);
        Assert.Equal(["paragraph", "heading", "checkListItem"], blocks.Select(block => (string?)block!["type"]));
        Assert.Equal("link", (string?)blocks[2]!["content"]![0]!["type"]);
    }

    [Fact]
    public async Task Github_create_turns_the_open_page_into_an_issue()
    {
        var store = await ConnectedAsync("ana");
        var github = new GitHubConnector(cloud.Http, Addresses.Api);
        var (pages, page) = await PageAsync("Se pierde la sincronización", "mind/diario\nAl volver a abrir falta la última nota.");

        var message = await new ConnectionActions(store, github, pages).RunAsync("github.create", page.Id);

        var issue = Assert.Single(await github.OpenItemsAsync(store.Get(GitHub.Id)!.AccessToken!, new GitHubRepo("mind", "diario"), pullRequests: false));
        Assert.Equal(("Se pierde la sincronización", "ana"), (issue.Title, issue.Author));
        Assert.Equal($"Issue creado en mind/diario: {issue.Url}", message);
    }

    [Fact]
    public async Task A_page_that_names_no_repository_is_told_so_and_left_alone()
    {
        var (pages, page) = await PageAsync("Ideas", "Comprar pan y/o leche.");

        var message = await new ConnectionActions(new ConnectionStore(_path), new GitHubConnector(cloud.Http, Addresses.Api), pages).RunAsync("github.issues", page.Id);

        Assert.StartsWith("La página no nombra ningún repositorio", message);
        Assert.Equal(page, await pages.GetAsync(page.Id));
    }
}
