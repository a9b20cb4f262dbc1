/*
 * Builds the app's services by hand at start-up from the paths, settings and cloud addresses, and
 * hands them all to one MainViewModel. The active workspace picks the SQLite page store, and one
 * HttpClient and one SessionManager back the cloud, sync and AI clients. The window is shown
 * before the view model loads the tree. Any failure on the way is logged, reported in a message
 * box and ends the app.
 */
using System.Net.Http;
using System.Windows;
using Mind.App.ViewModels;
using Mind.Core.Pages;
using Mind.Core.Persistence;
using Mind.Data;
using Mind.Data.Ai;
using Mind.Data.Cloud;
using Mind.Data.Connections;
using Mind.Platform;
using Mind.Platform.Auth;

namespace Mind.App;

/// <summary>Builds each service once, hands them to the window's view model, loads the tree and shows the window.</summary>
public partial class App : Application
{
    /// <summary>
    /// OnStartup is async void, so no caller receives its exceptions; the try block below catches
    /// every failure, including those raised after an await.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The app exits when the main window closes.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        try
        {
            var clock = TimeProvider.System;
            var paths = AppPaths.FromEnvironment();
            System.IO.Directory.CreateDirectory(paths.DataDirectory);
            ErrorLog.Path = paths.ErrorLogPath;
            var settings = AppSettingsStore.Load(paths.SettingsPath);
            AppSettingsStore.Save(paths.SettingsPath, settings);
            // First throws when no workspace has the active id, and the catch below then shuts the
            // app down.
            var workspace = settings.Workspaces.First(w => w.Id == settings.ActiveWorkspaceId);
            var cloud = CloudAddresses.FromEnvironment();
            var http = new HttpClient();

            var repository = await SqlitePageRepository.OpenAsync(paths.WorkspacePath(workspace));
            var pages = new PageService(repository, clock);
            var credentials = new CredentialStore(paths.CredentialsPath);
            var sessions = new SessionManager(new SupabaseAuthClient(http, cloud.Database, clock), credentials, clock);
            var cloudHttp = new CloudHttp(sessions);
            var remote = new SupabaseSyncRemote(http, cloud.Database, sessions);
            var sync = new SyncCoordinator(repository, remote, sessions, workspace.Id, clock);
            var connectionStore = new ConnectionStore(paths.ConnectionsPath);
            var ai = new AiClient(http, new Uri(cloud.Url), cloud.ModelApiUrl, sessions, remote, connectionStore.ClaudeKey);
            var oauth = new OAuthConnector(http, connectionStore.Clients, clock);
            var connections = new ConnectionManager(connectionStore, oauth, ai, clock);
            var actions = new ConnectionActions(connectionStore, new GitHubConnector(http, GitHubAddresses.FromEnvironment().Api), pages);
            var updates = new UpdateChecker(http, cloud.Url, typeof(App).Assembly.GetName().Version ?? new Version(1, 0));

            var viewModel = new MainViewModel(paths, settings, cloud, repository, pages, credentials, sessions, cloudHttp, remote,
                sync, ai, new FileCatalog(paths), new TransformPipeline(paths, clock), connectionStore, connections, actions,
                updates, new ProfileService(remote));
            // The window is shown before LoadAsync, so it appears while the tree is still loading.
            MainWindow = new MainWindow { DataContext = viewModel };
            MainWindow.Show();
            await viewModel.LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorLog.Record("Start", ex);
            MessageBox.Show($"Mind couldn't start: {ex.Message}", "Mind");
            // Exit code 1 marks a failed start.
            Shutdown(1);
        }
    }
}
