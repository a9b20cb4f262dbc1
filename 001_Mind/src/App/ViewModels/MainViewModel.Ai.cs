/*
 * Runs the AI panel: free chat and page tasks stream their replies through AiClient into chat
 * bubbles. A finished reply joins _aiHistory, which is saved to the conversation file and sent as
 * context with each later prompt; a stopped or failed reply stays on screen but is not added to
 * the history. From a reply the user can apply its note to the open page, which goes through
 * Sidebar's request event to OnApplyRequested. The user can also create the proposed pages, which
 * take their content from _aiNewPages.
 */
using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using Mind.Ai;
using Mind.Core.Ai;
using Mind.Core.Editor;
using Mind.Data.Ai;
using Mind.Platform;

namespace Mind.App.ViewModels;

/// <summary>The AI panel: chat and tasks streamed through AiClient, replies applied to the open page.</summary>
public sealed partial class MainViewModel
{
    private const string AiIcon = "✨";

    private readonly ObservableCollection<AiMessageViewModel> _aiMessages = [];
    /// <summary>
    /// These are the turns sent as context and saved to disk; each finished reply is added together
    /// with the user turn before it.
    /// </summary>
    private readonly List<AiTurn> _aiHistory = [];
    /// <summary>
    /// Holds the content of the pages a task reply proposed, keyed by trimmed title;
    /// CreateAiPageAsync takes an entry out when it creates that page.
    /// </summary>
    private readonly Dictionary<string, string> _aiNewPages = [];
    /// <summary>
    /// Non-null while a reply streams; CanSendAi reads it to keep Send disabled in the meantime.
    /// </summary>
    private CancellationTokenSource? _aiCts;
    private string _aiSessionTool = "";
    private bool _autoTitleSuggested;

    public ObservableCollection<AiMessageViewModel> AiMessages => _aiMessages;
    public ObservableCollection<FloaterViewModel> Floaters { get; } = [];
    public AiMode[] AiModes => Enum.GetValues<AiMode>();

    [ObservableProperty]
    public partial bool IsAiOpen { get; set; }

    [ObservableProperty]
    public partial bool IsAiMoreOpen { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendAiCommand))]
    public partial string AiMessage { get; set; } = "";

    [ObservableProperty]
    public partial AiMode AiMode { get; set; }

    [ObservableProperty]
    public partial string AiQuotaText { get; set; } = "";

    private bool CanSendAi => AiMessage.Trim().Length > 0 && _aiCts is null;

    /// <summary>Opens the panel; the first time it loads the saved conversation, then the quota.</summary>
    private async Task OpenAiAsync()
    {
        IsAiOpen = true;
        // Only the first opening, when no bubble exists yet, loads the saved conversation; later
        // openings keep the bubbles as they are.
        if (_aiMessages.Count == 0)
        {
            try { _aiHistory.AddRange(new AiConversation(_paths.AiConversationPath).Load()); }
            catch (Exception ex) { ErrorLog.Record("AI", ex, "loading the conversation"); }
            _aiMessages.Add(new AiMessageViewModel { Role = "assistant", Text = WelcomeMessage() });
            foreach (var turn in _aiHistory)
                _aiMessages.Add(new AiMessageViewModel { Role = turn.Role, Raw = turn.Text, Text = RenderAiMarkdown(turn.Text), IsReply = turn.Role == AiTurn.Assistant });
        }
        await LoadAiQuotaAsync();
    }

    private string WelcomeMessage() => ActiveTab is { } tab
        ? $"Hi! Ask me anything, or pick a task for \"{tab.Title}\"."
        : "Hi! Ask me anything, or open a page and pick a task.";

    private async Task SendAiMessageAsync(string text, AiMode mode)
    {
        if (text.Length == 0) return;
        _aiMessages.Add(new AiMessageViewModel { Role = AiTurn.User, Text = text });
        // The history passed is a copy taken before this turn is added; the turn pair joins the
        // history only once the reply has finished.
        var raw = await StreamReplyAsync(AiPrompts.ForChat([.. _aiHistory], text), mode == AiMode.CloudOnly);
        if (raw is null) return;
        _aiHistory.Add(new AiTurn(AiTurn.User, text));
        _aiHistory.Add(new AiTurn(AiTurn.Assistant, raw));
        // Not awaited; SaveAiConversationAsync logs its own failures.
        _ = SaveAiConversationAsync();
    }

    /// <summary>Runs a task on the open page: the note can then be applied (Rewrite replaces, Add appends),
    /// a proposed title and new pages come as bubbles of their own.</summary>
    private async Task RunAiTaskAsync(AiTask task, bool cloudOnly)
    {
        if (ActiveTab is not { } tab) { AddFloater("Open a page first", AiIcon); return; }
        await OpenAiAsync();
        var page = await _pages.GetAsync(tab.PageId);
        if (page is null) return;
        _aiSessionTool = task.Id;
        _aiMessages.Add(new AiMessageViewModel { Role = AiTurn.User, Text = task.Label });
        // The page's content goes into the prompt as Markdown converted from its stored JSON.
        var raw = await StreamReplyAsync(AiPrompts.ForTask(task, page.Title, NoteContent.Markdown(page.ContentJson)), cloudOnly);
        if (raw is null) return;
        var reply = AiReply.Parse(raw);
        // A title bubble appears only when the task asks for a title and the reply carries a
        // non-empty one.
        _autoTitleSuggested = task.IncludeTitle && reply.Title is { Length: > 0 };
        if (_autoTitleSuggested) _aiMessages.Add(new AiMessageViewModel { Role = "title", Text = reply.Title! });
        if (reply.Pages.Count > 0)
        {
            // A later proposed page with the same trimmed title replaces the earlier content.
            foreach (var p in reply.Pages) _aiNewPages[p.Title.Trim()] = p.Content;
            _aiMessages.Add(new AiMessageViewModel { Role = "pages", Text = string.Join("\n", reply.Pages.Select(p => $"- {p.Title}")) });
        }
        // The history keeps the task's request rather than the label shown in the bubble, so later
        // chat sees what was actually asked.
        _aiHistory.Add(new AiTurn(AiTurn.User, task.Request));
        _aiHistory.Add(new AiTurn(AiTurn.Assistant, raw));
        _ = SaveAiConversationAsync();
    }

    /// <summary>Streams one reply into a new bubble; null when it was stopped or failed (the bubble says why).</summary>
    private async Task<string?> StreamReplyAsync(AiRequest request, bool cloudOnly)
    {
        // Starting a reply cancels any reply still streaming, so only one bubble streams at a
        // time.
        _aiCts?.Cancel();
        var cts = _aiCts = new CancellationTokenSource();
        SendAiCommand.NotifyCanExecuteChanged();
        var bubble = new AiMessageViewModel { Role = AiTurn.Assistant, IsStreaming = true };
        _aiMessages.Add(bubble);
        var text = new StringBuilder();
        try
        {
            await foreach (var chunk in _ai.StreamAsync(request.System, request.Turns, cloudOnly, cts.Token))
            {
                text.Append(chunk);
                bubble.Raw = text.ToString();
                // The bubble re-renders the whole text received so far at each chunk.
                bubble.Text = RenderAiMarkdown(bubble.Raw);
            }
            bubble.IsReply = true;
            return bubble.Raw;
        }
        catch (OperationCanceledException) { bubble.Text += bubble.Text.Length == 0 ? "(stopped)" : "\n\n(stopped)"; return null; }
        catch (AiException ex) { bubble.Text = ex.Message; return null; }
        catch (Exception ex)
        {
            ErrorLog.Record("AI", ex);
            bubble.Text = "The AI didn't answer. Try again.";
            return null;
        }
        finally
        {
            bubble.IsStreaming = false;
            // A newer call may already have replaced _aiCts; clearing it only when it is still
            // this call's source leaves the newer reply stoppable.
            if (ReferenceEquals(_aiCts, cts)) _aiCts = null;
            cts.Dispose();
            SendAiCommand.NotifyCanExecuteChanged();
            // Not awaited; the quota is refreshed after every reply, finished or not.
            _ = LoadAiQuotaAsync();
        }
    }

    /// <summary>Stops the reply; the bubble keeps what came and says it was stopped (StreamReplyAsync).</summary>
    private void StopStreamingAssistant()
    {
        _aiCts?.Cancel();
    }

    private async Task SaveAiConversationAsync()
    {
        try { await new AiConversation(_paths.AiConversationPath).SaveAsync([.. _aiHistory]); }
        catch (Exception ex) { ErrorLog.Record("AI", ex, "saving the conversation"); }
    }

    private async Task LoadAiQuotaAsync()
    {
        // When signed out, the quota is not requested and the line explains why.
        if (!_sessions.IsSignedIn) { AiQuotaText = "Sign in to use the cloud AI."; return; }
        try
        {
            var quota = await _ai.GetQuotaAsync();
            // For example, Used 12 and MonthlyLimit 100 give "12 of 100 this month (…)" with the
            // plan in the brackets.
            AiQuotaText = $"{quota.Used} of {quota.MonthlyLimit} this month ({quota.Plan})";
        }
        catch (Exception ex) { ErrorLog.Record("AI", ex, "loading the quota"); }
    }

    private static string RenderAiMarkdown(string text) => AiReply.Render(text);

    /// <summary>Asks for the reply's note to be written into the open page; the window writes it (OnApplyRequested).</summary>
    private void ApplyAiNote(AiMessageViewModel? message, bool replace)
    {
        if (message is null || ActiveTab is not { } tab) return;
        // Falls back to Text when Raw is empty, as for bubbles that were built without Raw.
        var raw = message.Raw.Length > 0 ? message.Raw : message.Text;
        // Uses the reply's parsed note when it has one, and otherwise the whole reply rendered.
        var markdown = AiReply.Parse(raw).Note ?? RenderAiMarkdown(raw);
        Sidebar.RequestApply(new ApplyNoteRequest(tab.PageId, markdown, replace ? NoteApplyMode.Replace : NoteApplyMode.Append, tab.Title));
        LogAiContext(message);
    }

    private async void OnApplyRequested(object? sender, ApplyNoteRequest request)
    {
        try
        {
            // A page deleted since the request becomes an error and is shown in the snack bar.
            var page = await _pages.GetAsync(request.PageId) ?? throw new InvalidOperationException("The page is gone.");
            var (json, text) = NoteContent.Apply(page.ContentJson, page.ContentText, request.Markdown, request.Mode);
            await _pages.UpdateContentAsync(request.PageId, json, text);
            // Only the open page's text is refreshed; another page's new text shows when that page
            // is opened.
            if (ActiveTab?.PageId == request.PageId) ActivePageText = text;
            AddFloater(request.Mode == NoteApplyMode.Replace ? "Page rewritten" : "Added to the page", AiIcon);
        }
        catch (Exception ex) { ErrorLog.Record("AI", ex, "applying a note"); _snackBarService.Show("Couldn't write the note", ex.Message); }
    }

    /// <summary>Marks the reply as used on the page; the bubble shows it.</summary>
    private static void LogAiContext(AiMessageViewModel message) => message.IsUsed = true;

    /// <summary>Creates one page under the open one; a page the reply wrote gets its content.</summary>
    private async Task CreateAiPageAsync(string title)
    {
        try
        {
            var page = await _pages.CreateAsync(ActiveTab?.PageId, title);
            // Remove both fetches and drops the content, so a second page with the same title
            // starts empty.
            if (_aiNewPages.Remove(title, out var content))
            {
                // The new page's content is built from an empty block list and replaced with the
                // reply's Markdown.
                var (json, text) = NoteContent.Apply("[]", "", content, NoteApplyMode.Replace);
                await _pages.UpdateContentAsync(page.Id, json, text);
            }
            await LoadTreeAsync();
            // The tree has to be reloaded first, because RevealInTree finds the page only in the
            // rebuilt _itemsById.
            RevealInTree(page.Id);
            AddFloater($"Created \"{page.Title}\"", AiIcon);
        }
        catch (Exception ex) { ErrorLog.Record("AI", ex, "creating a page"); _snackBarService.Show("Couldn't create the page", ex.Message); }
    }

    /// <summary>A passing notice in the window, gone after a few seconds.</summary>
    private async void AddFloater(string text, string icon)
    {
        var floater = new FloaterViewModel(text, icon);
        Floaters.Add(floater);
        // Each floater removes itself after three seconds, so several can show at once.
        await Task.Delay(TimeSpan.FromSeconds(3));
        Floaters.Remove(floater);
    }
}
