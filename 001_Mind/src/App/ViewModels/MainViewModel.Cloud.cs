/*
 * Handles sign-in and the choice between cloud and local mode, the connection cards of the market,
 * and the Files section's conversions. Sign-in state comes from SessionManager, and sync is
 * started, stopped or run through SyncCoordinator. Connection cards hold their credential and
 * error while ConnectionManager runs the actual flows. A conversion takes the first file on the
 * file catalog's clipboard, offers target formats grouped into families, runs the chosen one
 * through TransformPipeline and then refreshes the recent list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Mind.Core.Connections;
using Mind.Core.Files;
using Mind.Platform;

namespace Mind.App.ViewModels;

/// <summary>Sign-in and cloud modes, connections, and the Files section's conversions.</summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// Holds one card per service of ConnectionCatalog.Working, built once in the constructor; the
    /// market lists filter these same objects, so a card keeps its state across filtering.
    /// </summary>
    private readonly IReadOnlyList<ConnectionViewModel> _allConnections;
    private CancellationTokenSource? _connectCts;
    /// <summary>
    /// Lets a new opening of Files cancel the listing that an earlier opening started.
    /// </summary>
    private CancellationTokenSource? _filesCts;
    private CancellationTokenSource? _transformCts;
    /// <summary>
    /// Holds the session of the newest conversion, so an older job that ends later does not
    /// overwrite ConvertedName.
    /// </summary>
    private Guid? _transformSessionId;

    [ObservableProperty]
    public partial bool IsLoginOpen { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInWithGoogleCommand))]
    public partial bool LoginBusy { get; set; }

    [ObservableProperty]
    public partial string LoginError { get; set; } = "";

    private bool CanStartLogin => !LoginBusy;

    /// <summary>Starts the work a signed-in window needs: the tree, the update check, and a pull when signed in.</summary>
    public async Task LoadAsync()
    {
        // The tree loads first and is awaited; the sync pull then runs without being awaited.
        await LoadTreeAsync();
        // The update check runs only when its command allows it at this moment.
        if (CheckForUpdatesCommand.CanExecute(null)) CheckForUpdatesCommand.Execute(null);
        if (_sessions.IsSignedIn) _ = _sync.RefreshAndPullAsync();
    }

    private Task UseLocalModeCoreAsync()
    {
        IsWelcomeVisible = false;
        // Sync stops, and the local pages stay as they are.
        _sync.Stop();
        Notice = "Local mode: your notes stay on this computer.";
        return Task.CompletedTask;
    }

    private async Task UseCloudModeCoreAsync()
    {
        IsWelcomeVisible = false;
        Notice = "";
        // When the user is not signed in, cloud mode opens the login and returns without syncing.
        if (!_sessions.IsSignedIn) { IsLoginOpen = true; return; }
        await _sync.SyncNowAsync();
    }

    /// <summary>Signs out of the cloud, forgets the saved login and stops sync; removeLocalUser also forgets what this
    /// copy synced, so another account starts afresh.</summary>
    private async Task SignOutCoreAsync(bool removeLocalUser)
    {
        // Sync stops first, so it stays stopped even when signing out fails.
        _sync.Stop();
        try
        {
            await _sessions.SignOutAsync();
            _credentials.Clear();
            if (removeLocalUser) await _repository.ResetSyncStateAsync();
            _snackBarService.Show("Signed out", "Your notes stay on this computer.");
        }
        catch (Exception ex) { ErrorLog.Record("Login", ex, "signing out"); _snackBarService.Show("Couldn't sign out", ex.Message); }
    }

    // --- connections ---

    public ObservableCollection<ConnectionViewModel> LiveConnections { get; } = [];

    private async Task DisconnectAsync(ConnectionViewModel connection)
    {
        try
        {
            await _connections.DisconnectAsync(connection.Service);
            // The card shows as disconnected only after the manager succeeded; a failure keeps the
            // credential and shows the error.
            connection.Credential = null;
        }
        catch (Exception ex) { connection.ConnectError = ConnectionErrorMessage(ex); }
    }

    /// <summary>The device-code flow (the code shows on the card) or the authorization code in the browser;
    /// without a client id the card asks for one.</summary>
    private async Task ConnectOAuthAsync(ConnectionViewModel connection, CancellationToken ct)
    {
        var service = connection.Service;
        if (_connections.NeedsClientId(service))
        {
            // This is a placeholder credential holding only the service id; with no token or key,
            // IsConnected stays false while the card asks for the client id.
            connection.Credential ??= new ConnectionCredential { ServiceId = service.Id };
            connection.WaitingForClientId = true;
            return;
        }
        if (service.Auth == ConnectionAuth.DeviceCode)
        {
            // Setting DeviceFlow shows the code on the card, and the finally below clears it
            // whether the flow succeeds, fails or is cancelled.
            var prompt = connection.DeviceFlow = await _connections.StartDeviceFlowAsync(service, ct);
            try
            {
                UrlLauncher.Open(prompt.VerificationUrl);
                connection.Credential = await _connections.FinishDeviceFlowAsync(service, prompt, ct);
            }
            finally { connection.DeviceFlow = null; }
        }
        else connection.Credential = await _connections.ConnectAuthorizationCodeAsync(service, UrlLauncher.Open, ct);
    }

    /// <summary>A service whose sign-in needs a second OAuth step after its own would take it here; no service of
    /// ConnectionCatalog.Working does, so there is nothing to run.</summary>
    private static Task StartOpenAiOAuthIfNeededAsync(ConnectionViewModel connection, CancellationToken ct) => Task.CompletedTask;

    private async Task ConnectApiKeyAsync(ConnectionViewModel connection, CancellationToken ct)
    {
        var key = connection.KeyDraft.Trim();
        // An empty or whitespace key stops here with a message, and no call is made.
        if (key.Length == 0) { connection.ConnectError = "Paste the key first."; return; }
        connection.Credential = await _connections.ConnectApiKeyAsync(connection.Service, key, ct);
        // The draft is cleared only after the key was accepted; if the call throws, the draft is
        // kept for another try.
        connection.KeyDraft = "";
    }

    /// <summary>
    /// This method is async void, so every error is caught here and shown on the card.
    /// </summary>
    private async void ConnectBearer(ConnectionViewModel connection)
    {
        try { connection.Credential = await _connections.ConnectBearerAsync(connection.Service, connection.KeyDraft.Trim()); }
        catch (Exception ex) { connection.ConnectError = ConnectionErrorMessage(ex); }
    }

    private static string ConnectionErrorMessage(Exception ex) => ConnectionManager.ErrorMessage(ex);

    /// <summary>Runs a service's action on the open page (e.g. github.issues) and shows its message.</summary>
    private async Task RunConnectionActionCoreAsync(string key)
    {
        // Without an open page, nothing runs.
        if (ActiveTab is not { } tab) { _snackBarService.Show("Open a page first", "The action writes into the open page."); return; }
        try
        {
            _snackBarService.Show("Done", await _connectionActions.RunAsync(key, tab.PageId));
            // The action wrote into the page, so the page's text is read again.
            await ShowActivePageAsync();
        }
        catch (Exception ex) { _snackBarService.Show("That didn't work", ConnectionErrorMessage(ex)); }
    }

    // --- files ---

    [ObservableProperty]
    public partial bool IsFilesOpen { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConvertFileCommand))]
    public partial string TargetFormat { get; set; } = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConvertFileCommand))]
    public partial bool Converting { get; set; }

    [ObservableProperty]
    public partial string? ConvertedName { get; set; }

    [ObservableProperty]
    public partial ConvertFamilyViewModel? CurrentConvertFamily { get; set; }

    public ObservableCollection<ConvertFamilyViewModel> ConvertFamilies { get; } = [];

    /// <summary>The extension of the file on the clipboard, the one to convert; "" without one.</summary>
    public string SourceExtension => _fileCatalog.Clipboard.FirstOrDefault() is { } f ? FileConversions.Normalize(f.Extension) : "";

    public string SourceName => _fileCatalog.Clipboard.FirstOrDefault()?.Name ?? "";

    /// <summary>
    /// A conversion needs a source file, a chosen format and no conversion already running.
    /// </summary>
    private bool CanConvertFile => SourceExtension != "" && TargetFormat != "" && !Converting;

    private async Task OpenFilesCoreAsync()
    {
        // Cancels the listing that an earlier opening may still be running.
        _filesCts?.Cancel();
        var cts = _filesCts = new CancellationTokenSource();
        IsFilesOpen = true;
        // Passing the source's own extension makes that file's family the current one whenever the
        // family has targets.
        SignalConvert(SourceExtension);
        // A cancelled listing means a newer opening took over, so the cancellation is dropped
        // silently.
        try { await _convertViewModel.RefreshAsync(cts.Token); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { ErrorLog.Record("Files", ex, "listing recent conversions"); }
    }

    /// <summary>Rebuilds the target families of the source file, the current one being the family of ext.</summary>
    private void SignalConvert(string? ext = null)
    {
        ConvertFamilies.Clear();
        // Targets are grouped by FileGroup, and each family's Extension is the extension of its
        // first target.
        foreach (var group in FileConversions.TargetsFor(SourceExtension).GroupBy(t => t.Group))
            ConvertFamilies.Add(new ConvertFamilyViewModel(group.Key.ToString(), group.First().Extension,
                [.. group.Select(t => new ConvertTargetViewModel(t.Extension, t.Label))]));
        // An unknown or null extension finds no wanted family, and the first family then becomes
        // current.
        var wanted = FileConversions.Find(ext)?.Group.ToString();
        SignalConvert(ConvertFamilies.FirstOrDefault(f => f.Label == wanted) ?? ConvertFamilies.FirstOrDefault());
        // The clipboard may have changed, so change notifications are raised for both source
        // properties.
        OnPropertyChanged(nameof(SourceExtension));
        OnPropertyChanged(nameof(SourceName));
    }

    private void SignalConvert(ConvertFamilyViewModel? family)
    {
        CurrentConvertFamily = family;
        // The chosen format is kept only when the new family offers it; otherwise the user has to
        // pick again.
        if (family is null || family.Targets.All(t => t.Format != TargetFormat)) TargetFormat = "";
        ConvertFileCommand.NotifyCanExecuteChanged();
    }

    private async Task ConvertFileCoreAsync()
    {
        // Only the first file on the clipboard is converted.
        if (_fileCatalog.Clipboard.FirstOrDefault() is not { } source) return;
        var cts = _transformCts = new CancellationTokenSource();
        Converting = true;
        try
        {
            var job = _transformPipeline.Start(source, TargetFormat, cts.Token);
            _transformSessionId = job.Session;
            var output = await job.Output;
            if (_transformSessionId == job.Session) ConvertedName = System.IO.Path.GetFileName(output);
            // Refreshes the recent list so that the new file appears in it.
            await _convertViewModel.RefreshAsync();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            ErrorLog.Record("Files", ex, $"{source.Name} → {TargetFormat}");
            _snackBarService.Show("The conversion didn't work", ex.Message);
        }
        finally
        {
            // Converting resets on every outcome, which re-enables ConvertFile through its
            // CanExecute.
            Converting = false;
            // The source is cleared only when no newer conversion has replaced it.
            if (ReferenceEquals(_transformCts, cts)) _transformCts = null;
            cts.Dispose();
        }
    }
}
