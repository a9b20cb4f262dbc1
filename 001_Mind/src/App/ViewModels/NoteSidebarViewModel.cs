using Mind.Core.Ai;
using Mind.Core.Editor;

namespace Mind.App.ViewModels;

/// <summary>
/// What the sidebar has pressed "apply" on. The main window picks
/// this up via the <see cref="NoteSidebarViewModel.ApplyRequested"/>
/// event and writes it into the active note.
/// </summary>
public sealed record ApplyNoteRequest(
    Guid PageId,
    string Markdown,
    NoteApplyMode Mode,
    string Title);

/// <summary>
/// One AI-suggestion entry in the sidebar.
/// </summary>
public sealed record AiSuggestion(AiTask Task, string Icon)
{
    /// <summary>
    /// Read from Task on every access, so these hold no copy of their own and play no part in
    /// record equality.
    /// </summary>
    public string Label => Task.Label;
    public string Description => Task.Description;
}

/// <summary>
/// The AI sidebar: its task suggestions, and the apply requests that the main window writes into the note.
/// </summary>
public sealed class NoteSidebarViewModel
{
    public IReadOnlyList<AiSuggestion> Suggestions { get; } =
        [.. AiTasks.BuiltIn.Select(t => new AiSuggestion(t, Mind.Core.Market.MarketIcons.For(t.Id, Mind.Core.Market.MarketCategory.AiSkills).Icon))];

    public event EventHandler<ApplyNoteRequest>? ApplyRequested;

    public void RequestApply(ApplyNoteRequest request) => ApplyRequested?.Invoke(this, request);
}
