/*
 * Holds the change hooks that the toolkit's [ObservableProperty] fields call and the relay
 * commands the main window binds to, for AI chat, Google sign-in, provider connections and file
 * conversion. Hooks keep derived flags such as IsOverlayOpen, IsSectionOpen and ProfileBioCount
 * notified. They also make the Files, Market and Teams sections close each other through
 * CloseSectionsExcept. Most commands check their argument and hand off to core methods on the same
 * class. Several cancellation sources (_aiCts, _connectCts, _filesCts, _transformCts) and
 * _transformSessionId are shared state that the commands cancel or reset together. Several async
 * calls are started with a discard, so the command does not wait for them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mind.Ai;
using Mind.Core.Ai;
using Mind.Core.Persistence;
using Mind.Data;
using Mind.Data.Ai;
using Mind.Platform;
using Mind.Platform.Auth;
namespace Mind.App.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Drives the update banner; the toolkit generates the public IsUpdateBannerVisible and
        /// UpdateBannerText properties from these fields.
        /// </summary>
        [ObservableProperty]
        private bool isUpdateBannerVisible;

        [ObservableProperty]
        private string updateBannerText = "";
        /// <summary>
        /// Every overlay flag (login, welcome, search, trash, icon picker, new page, settings)
        /// re-raises IsOverlayOpen, so a new overlay flag needs the same hook.
        /// </summary>
        partial void OnIsLoginOpenChanged(bool value) => OnPropertyChanged(nameof(IsOverlayOpen));
        partial void OnIsFilesOpenChanged(bool value)
        {
            OnPropertyChanged(nameof(IsSectionOpen));
            // Only opening a section closes the others; closing one leaves the rest as they are.
            if (value) CloseSectionsExcept(nameof(IsFilesOpen));
        }
        partial void OnActiveTabChanged(TabViewModel? oldValue, TabViewModel? newValue)
        {
            // The old tab is cleared before the new one is set, so at most these two tabs change
            // state here.
            if (oldValue is not null) oldValue.IsActive = false;
            if (newValue is not null) newValue.IsActive = true;
            // Every tree item is recomputed rather than only the old and new pages; when newValue
            // is null, every item ends up inactive.
            foreach (var item in _itemsById.Values)
                item.IsActive = newValue is not null && item.Id == newValue.PageId;
            if (newValue is not null)
            {
                RevealInTree(newValue.PageId);
                // Called without awaiting, so tab switching is not held up by publishing the
                // active page.
                PublishActivePageAsync(newValue.PageId);
            }
        }
        partial void OnIsWelcomeVisibleChanged(bool value) => OnPropertyChanged(nameof(IsOverlayOpen));
        partial void OnIsSearchOpenChanged(bool value) => OnPropertyChanged(nameof(IsOverlayOpen));
        partial void OnIsTrashOpenChanged(bool value) => OnPropertyChanged(nameof(IsOverlayOpen));
        /// <summary>
        /// Each change to the query starts a new search that is not awaited.
        /// </summary>
        partial void OnSearchQueryChanged(string value) => _ = SearchAsync(value);
        partial void OnIsIconPickerOpenChanged(bool value) => OnPropertyChanged(nameof(IsOverlayOpen));
        partial void OnGlyphTabChanged(GlyphTab value)
        {
            // Clearing the chosen group before SyncGlyphGroups keeps the previous tab's group from
            // carrying over into the new tab's group list.
            _glyphGroup = null;
            SyncGlyphGroups();
            RefreshGlyphs();
        }
        partial void OnGlyphQueryChanged(string value) => RefreshGlyphs();
        partial void OnIsMarketOpenChanged(bool value)
        {
            OnPropertyChanged(nameof(IsSectionOpen));
            if (value) CloseSectionsExcept(nameof(IsMarketOpen));
        }
        partial void OnMarketQueryChanged(string value)
        {
            // One query change refills the market items, the connections and the layout, in that
            // order.
            RefreshMarketItems();
            RefreshConnections();
            RefreshMarketLayout();
        }
        partial void OnIsNewPageOpenChanged(bool value) => OnPropertyChanged(nameof(IsOverlayOpen));
        partial void OnProfileBioChanged(string value) => OnPropertyChanged(nameof(ProfileBioCount));
        partial void OnIsSettingsOpenChanged(bool value) => OnPropertyChanged(nameof(IsOverlayOpen));
        partial void OnSettingsSectionChanged(SettingsSection value)
        {
            foreach (var tab in SettingsSections) tab.IsSelected = tab.Section == value;
            // Opening the Updates page runs the update check only when the command can execute, so
            // a disabled command is never forced to run.
            if (value == SettingsSection.Updates && CheckForUpdatesCommand.CanExecute(null))
                CheckForUpdatesCommand.Execute(null);
            if (value == SettingsSection.Plan)
                RefreshPlanStatusAsync();
            if (value == SettingsSection.Profile)
                LoadProfileAsync();
        }
        partial void OnIsTeamsOpenChanged(bool value)
        {
            OnPropertyChanged(nameof(IsSectionOpen));
            if (value) CloseSectionsExcept(nameof(IsTeamsOpen));
            // The Teams timer runs only while the section is open and is stopped when it closes.
            if (value) StartTeamsTimer(); else _teamsTimer?.Stop();
        }
        partial void OnIsMineOnlyChanged(bool value) => FillBoard();
        partial void OnOpenProfileChanged(PersonViewModel? value) => OnPropertyChanged(nameof(IsProfileCardOpen));
        [RelayCommand]
        private void ToggleAiMore() => IsAiMoreOpen = !IsAiMoreOpen;
        [RelayCommand]
        private async Task ToggleAiAsync()
        {
            if (IsAiOpen) IsAiOpen = false;
            else await OpenAiAsync();
        }
        [RelayCommand(CanExecute = nameof(CanSendAi))]
        private async Task SendAiAsync()
        {
            // The input box is cleared before the await, so it empties at once. The trimmed text
            // and the current AiMode are captured at send time.
            var text = AiMessage.Trim();
            AiMessage = "";
            await SendAiMessageAsync(text, AiMode);
        }
        [RelayCommand]
        private Task RunAiTask(AiTask task) => RunAiTaskAsync(task, cloudOnly: false);
        [RelayCommand]
        private void StopAi() => StopStreamingAssistant();
        [RelayCommand]
        private void NewAiChat()
        {
            // A new chat cancels any streaming reply before clearing the history and session tool.
            // The chat is then seeded with the welcome message and saved without waiting.
            _aiCts?.Cancel();
            _aiHistory.Clear();
            _aiSessionTool = "";
            _aiMessages.Clear();
            AiMessages.Add(new AiMessageViewModel { Role = "assistant", Text = WelcomeMessage() });
            _ = SaveAiConversationAsync();
        }
        [RelayCommand]
        private void ApplyAiNoteAppend(AiMessageViewModel? message) => ApplyAiNote(message, replace: false);
        [RelayCommand]
        private void ApplyAiNoteReplace(AiMessageViewModel? message) => ApplyAiNote(message, replace: true);
        [RelayCommand]
        private void ApplyAiTitle(AiMessageViewModel? message)
        {
            // A title is applied only after one has been suggested (_autoTitleSuggested);
            // otherwise the command does nothing.
            if (message is null || !_autoTitleSuggested) return;
            Title = message.Text.Trim();
            LogAiContext(message);
            AddFloater("Title updated", AiIcon);
        }
        [RelayCommand]
        private async Task CreateAiPagesAsync(AiMessageViewModel? message)
        {
            if (message is null) return;
            // After rendering, each line is trimmed and stripped of leading bullet marks. Example:
            // "- Plan", "", "• Budget" give ["Plan", "Budget"]. Empty lines are dropped and at
            // most 10 titles are kept.
            var titles = RenderAiMarkdown(message.Text)
                .Split('\n')
                .Select(line => line.Trim().TrimStart('-', '*', '•', '·', ' '))
                .Where(line => line.Length > 0)
                .Take(10)
                .ToArray();
            // The panel closes first, then the pages are created one at a time in list order.
            IsAiOpen = false;
            foreach (var title in titles)
                await CreateAiPageAsync(title);
            LogAiContext(message);
        }
        [RelayCommand]
        private Task RefreshAiQuotaAsync() => LoadAiQuotaAsync();
        /// <summary>
        /// A failure to open the browser is only logged; the user sees no message.
        /// </summary>
        [RelayCommand] private void OpenProPage() { try { UrlLauncher.Open($"{_cloud.Url.TrimEnd('/')}/app/pro"); } catch (Exception ex) { ErrorLog.Record("UI", ex, "opening the Pro page"); } }
        [RelayCommand] private void OpenLogin() => IsLoginOpen = true;
        [RelayCommand] private void CloseLogin() => IsLoginOpen = false;
        [RelayCommand(CanExecute = nameof(CanStartLogin))]
        private async Task SignInWithGoogleAsync()
        {
            // LoginBusy is set for the whole attempt and cleared in finally, whether the attempt
            // succeeds, fails or is cancelled.
            LoginBusy = true;
            LoginError = "";
            try
            {
                var cloudUrl = $"{_cloud.Url.TrimEnd('/')}/api/auth";
                var token = await new GoogleSignInFlow(cloudUrl).SignInAsync();
                var credential = new StoredCredential
                {
                    Provider = StoredCredential.GoogleProvider,
                    CloudUrl = cloudUrl,
                    AccessToken = token.AccessToken,
                    ExpiresAtUtc = token.ExpiresAtUtc,
                    UserId = token.UserId,
                    Email = token.Email,
                    Name = token.Name,
                    Role = token.Role,
                };
                // The credential is saved to disk before the HTTP client uses it, so a restart can
                // reuse it.
                await new CredentialStore(_paths.CredentialsPath).SaveAsync(credential);
                _http.Apply(credential);
                // Bootstrapping and the first sync are started without awaiting, so the dialog can
                // close without waiting for them.
                _ = new CloudBootstrapper(_paths, cloudUrl).RunAsync();
                _ = _sync.RefreshAndPullAsync();
                _snackBarService.Show("Signed in", token.UserId is { Length: > 0 } id
                    ? $"{token.Email} - user {id}"
                    : token.Email);
                IsLoginOpen = false;
            }
            catch (Exception ex)
            {
                ErrorLog.Record("Login", ex);
                // Cancellation gets its own message; every other failure gets a generic one, with
                // details only in the error log.
                LoginError = ex is OperationCanceledException
                    ? "Sign in was cancelled."
                    : "Sign in didn't work. Try again.";
            }
            finally
            {
                LoginBusy = false;
            }
        }
        [RelayCommand] private void OpenObmetroSignUp() { try { UrlLauncher.Open($"{_cloud.Url.TrimEnd('/')}/app/signup"); } catch (Exception ex) { ErrorLog.Record("UI", ex, "opening sign-up"); } }
        [RelayCommand] private Task UseLocalModeAsync() => UseLocalModeCoreAsync();
        [RelayCommand] private Task UseCloudModeAsync() => UseCloudModeCoreAsync();
        [RelayCommand] private Task SignOutAsync() => SignOutCoreAsync(removeLocalUser: false);
        [RelayCommand] private Task SyncNowAsync() => _sync.SyncNowAsync();
        [RelayCommand]
        private async Task ToggleConnectionAsync(ConnectionViewModel? connection)
        {
            if (connection is null) return;
            // A connected provider is disconnected instead; only a provider that is not connected
            // goes on to connect.
            if (connection.IsConnected) { await DisconnectAsync(connection); return; }
            // Any connect still running is cancelled first, so only one connect attempt owns
            // _connectCts.
            CancelConnect();
            var cts = _connectCts = new CancellationTokenSource();
            connection.IsConnecting = true;
            connection.ConnectError = "";
            try
            {
                switch (connection.AuthType)
                {
                    case "oauth":
                        await ConnectOAuthAsync(connection, cts.Token);
                        // After the OAuth connect, the same token is passed to the follow-up
                        // OpenAI OAuth step, so one cancel stops both.
                        await StartOpenAiOAuthIfNeededAsync(connection, cts.Token);
                        break;
                    case "api_key":
                        await ConnectApiKeyAsync(connection, cts.Token);
                        break;
                    case "bearer":
                        ConnectBearer(connection);
                        break;
                    default:
                        // Any auth type other than oauth, api_key or bearer reports this message
                        // instead of throwing.
                        connection.ConnectError = "This provider needs a newer version of Mind.";
                        break;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { connection.ConnectError = ConnectionErrorMessage(ex); }
            finally
            {
                connection.IsConnecting = false;
                // A newer attempt may already have replaced _connectCts; only this attempt's own
                // source is cleared, and it is always disposed.
                if (ReferenceEquals(_connectCts, cts)) _connectCts = null;
                cts.Dispose();
            }
        }
        [RelayCommand]
        private void CancelConnect()
        {
            // Cancels the running connect; that attempt's finally block still disposes its own
            // source.
            _connectCts?.Cancel();
            _connectCts = null;
        }
        [RelayCommand]
        private async Task SaveClientIdAsync()
        {
            // Applies to the first connection waiting for a client ID; with none, or with no
            // stored credential, nothing happens.
            var connection = LiveConnections.FirstOrDefault(c => c.WaitingForClientId);
            if (connection is null) return;
            var credential = connection.Credential;
            if (credential is null) return;
            var id = connection.ClientIdDraft.Trim();
            if (id.Length == 0)
            {
                connection.ConnectError = "Paste this provider's client ID first.";
                return;
            }
            credential.ClientId = id;
            // Stamped as Unix milliseconds (UTC) before the credential is stored.
            credential.Updated = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await _connectionStore!.UpdateAsync(credential);
            connection.WaitingForClientId = false;
            // The waiting flag is cleared before connecting again, so the new attempt does not ask
            // for the ID a second time.
            await ToggleConnectionAsync(connection);
        }
        [RelayCommand]
        private void OpenConnectionHelp(ConnectionViewModel? connection)
        {
            if (connection?.HelpUrl is { Length: > 0 } url)
                UrlLauncher.Open(url);
        }
        [RelayCommand]
        private void CopyDeviceCode()
        {
            // Copies the code from the first connection that has a device flow, only when its user
            // code is not empty.
            if (LiveConnections.FirstOrDefault(c => c.DeviceFlow is not null) is { } v
                && !string.IsNullOrEmpty(v.DeviceFlow?.UserCode))
            {
                System.Windows.Clipboard.SetText(v.DeviceFlow!.UserCode);
                _snackBarService.Show("Code copied", "Paste it on the sign-in page.");
            }
        }
        [RelayCommand]
        private Task RunConnectionActionAsync(string? key)
            => key is { Length: > 0 } ? RunConnectionActionCoreAsync(key) : Task.CompletedTask;
        [RelayCommand]
        private void SelectConvertFamily(ConvertFamilyViewModel? family)
        {
            if (family is not null) SignalConvert(family);
        }
        [RelayCommand]
        private void PickConvertTarget(ConvertTargetViewModel? target)
        {
            if (target is null) return;
            // Picking the selected format again clears it. Example: "png" then png gives ""; "png"
            // then jpg gives "jpg".
            TargetFormat = target.Format == TargetFormat ? "" : target.Format;
        }
        [RelayCommand]
        private Task OpenFilesAsync() => OpenFilesCoreAsync();
        [RelayCommand]
        private void CloseFiles() => IsFilesOpen = false;
        [RelayCommand]
        private void ChooseFileToConvert()
        {
            // Pending file work is cancelled before the dialog opens.
            _filesCts?.Cancel();
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Choose a file to convert",
                CheckFileExists = true,
            };
            // ShowDialog returns a nullable bool; cancel or null ends the command.
            if (dialog.ShowDialog() != true) return;
            try
            {
                var file = _fileCatalog.UploadLocalFile(dialog.FileName);
                // The uploaded file goes on the catalog clipboard as a copy (cut: false), then the
                // convert panel is signalled with SourceExtension.
                _fileCatalog.SetClipboard([file.Id], cut: false);
                SignalConvert(SourceExtension);
            }
            catch (Exception ex)
            {
                ErrorLog.Record("Files", ex);
                _snackBarService.Show("Couldn't open that file", ex.Message);
            }
        }
        [RelayCommand]
        private void ClearFileToConvert()
        {
            // An empty clipboard followed by SignalConvert with no argument clears the chosen
            // source file.
            _fileCatalog.SetClipboard([], cut: true);
            SignalConvert();
        }
        [RelayCommand]
        private void ConvertAgain()
        {
            _transformSessionId = null;
            Converting = false;
            // The extension to signal is chosen in order: null if there are no families, else the
            // current family's extension, else SourceExtension.
            SignalConvert(ConvertFamilies.Count == 0 ? null : CurrentConvertFamily?.Extension ?? SourceExtension);
            ConvertedName = null;
        }
        [RelayCommand(CanExecute = nameof(CanConvertFile))]
        private Task ConvertFileAsync() => ConvertFileCoreAsync();
        [RelayCommand]
        private void CancelConvert()
        {
            // Cancelling also clears the session ID, Converting and ConvertedName, so the panel
            // drops the unfinished result.
            _transformCts?.Cancel();
            _transformSessionId = null;
            Converting = false;
            ConvertedName = null;
        }
        [RelayCommand]
        private void OpenConvertedFile()
        {
            // With no output path the command does nothing.
            var path = _transformPipeline.OutputPath(_transformSessionId);
            if (path is null) return;
            try { UrlLauncher.Open(path); }
            catch (Exception ex) { ErrorLog.Record("UI", ex, "opening the converted file"); }
        }
        [RelayCommand]
        private void ShowConvertedInFolder()
        {
            var path = _transformPipeline.OutputPath(_transformSessionId);
            if (path is null) return;
            // The path is quoted inside /select, so a path with spaces reaches Explorer as one
            // argument.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); }
            catch (Exception ex) { ErrorLog.Record("UI", ex, "showing the converted file"); }
        }
        [RelayCommand]
        private void OpenRecentConversion(RecentConversionViewModel? conversion)
        {
            if (conversion is not null)
                _ = _convertViewModel.OpenRecentConversionAsync(conversion.Path);
        }
        [RelayCommand]
        private void CloseSection() => _convertViewModel.CancelPending();
    }
}
