using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Mind.Core.Connections;
using Mind.Core.Editor;
using Mind.Core.Market;
using Mind.Data.Connections;
using Mind.Platform;

namespace Mind.App.ViewModels;

/// <summary>The glyph picker's tabs; the emoji of this computer's emoji font are the one the files name.</summary>
public enum GlyphTab { Emoji }

public enum SettingsSection { Mcp, Updates, Plan, Profile }

public enum TeamsPage { Friends, Requests, Team, NewTeam }

/// <summary>The chat's mode: the user's own key when there is one, or the cloud only.</summary>
public enum AiMode { Auto, CloudOnly }

/// <summary>One open tab.</summary>
public sealed partial class TabViewModel(Guid pageId, string title) : ObservableObject
{
    public Guid PageId { get; } = pageId;

    [ObservableProperty]
    public partial string Title { get; set; } = title;

    [ObservableProperty]
    public partial bool IsActive { get; set; }
}

/// <summary>One node of the page tree.</summary>
public sealed partial class PageItemViewModel(Guid id, PageItemViewModel? parent) : ObservableObject
{
    public Guid Id { get; } = id;
    public PageItemViewModel? Parent { get; } = parent;
    public ObservableCollection<PageItemViewModel> Children { get; } = [];

    [ObservableProperty]
    public partial string Title { get; set; } = "";

    /// <summary>The page icon as stored (<c>emoji:1f4d3</c>).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Glyph))]
    public partial string Icon { get; set; } = "";

    /// <summary>The emoji an <c>emoji:</c> icon stands for (code points joined by "-"), or "".</summary>
    public string Glyph => Icon.StartsWith("emoji:", StringComparison.Ordinal)
        ? string.Concat(Icon[6..].Split('-').Select(hex => int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var cp) && cp is > 0 and <= 0x10FFFF && cp is < 0xD800 or > 0xDFFF ? char.ConvertFromUtf32(cp) : ""))
        : "";

    [ObservableProperty]
    public partial bool IsActive { get; set; }

    [ObservableProperty]
    public partial bool IsExpanded { get; set; }
}

public sealed record SearchResultViewModel(Guid PageId, string Title, string Snippet);

public sealed record GlyphViewModel(string Text, string Icon);

public sealed record GlyphGroupViewModel(string Name, int Count);

public sealed record MarketItemViewModel(string Id, string Name, string Tagline);

public sealed record MarketCategoryViewModel(MarketCategory? Category, string Label, string Icon, int Count);

public sealed partial class SettingsSectionViewModel(SettingsSection section, string label) : ObservableObject
{
    public SettingsSection Section { get; } = section;
    public string Label { get; } = label;

    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}

/// <summary>A person card: a friend or a team member.</summary>
public sealed record PersonViewModel(Guid UserId, string Name, string AvatarUrl, string Role);

public sealed record TeamTaskViewModel(Guid Id, string Title, string Notes, string DueText, string Assignee, bool Done);

/// <summary>One chat bubble: "user", "assistant", "title" (a proposed title) or "pages" (pages to create).</summary>
public sealed partial class AiMessageViewModel : ObservableObject
{
    public string Role { get; init; } = "";

    /// <summary>The reply as the model sent it, tags included; the bubble shows it rendered.</summary>
    public string Raw { get; set; } = "";

    /// <summary>The proposed title and the proposed pages come as bubbles of their own.</summary>
    public bool IsTitle => Role == "title";
    public bool IsPages => Role == "pages";

    /// <summary>Set on an assistant reply that came whole; only such a reply can be written into the page.</summary>
    [ObservableProperty]
    public partial bool IsReply { get; set; }

    [ObservableProperty]
    public partial string Text { get; set; } = "";

    [ObservableProperty]
    public partial bool IsStreaming { get; set; }

    /// <summary>Set once the reply was used on a page.</summary>
    [ObservableProperty]
    public partial bool IsUsed { get; set; }
}

public sealed record FloaterViewModel(string Text, string Icon);

/// <summary>One provider card of ConnectionCatalog.Working.</summary>
public sealed partial class ConnectionViewModel(ConnectionService service, ConnectionCredential? credential) : ObservableObject
{
    public ConnectionService Service { get; } = service;
    public string Name => Service.Name;
    public string? HelpUrl => Service.HelpUrl;
    public IReadOnlyList<ConnectionAction> Actions => Service.Actions;

    /// <summary>"oauth" for the device-code and authorization-code services, "api_key" for key ones.</summary>
    public string AuthType => Service.Auth == ConnectionAuth.ApiKey ? "api_key" : "oauth";

    public bool IsConnected => Credential is { } c && (c.AccessToken is { Length: > 0 } || c.ApiKey is { Length: > 0 });

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConnected))]
    public partial ConnectionCredential? Credential { get; set; } = credential;

    [ObservableProperty]
    public partial bool IsConnecting { get; set; }

    [ObservableProperty]
    public partial string ConnectError { get; set; } = "";

    [ObservableProperty]
    public partial bool WaitingForClientId { get; set; }

    [ObservableProperty]
    public partial string ClientIdDraft { get; set; } = "";

    /// <summary>The key (or token) pasted for an api_key service.</summary>
    [ObservableProperty]
    public partial string KeyDraft { get; set; } = "";

    [ObservableProperty]
    public partial DeviceCodePrompt? DeviceFlow { get; set; }
}

public sealed record ConvertTargetViewModel(string Format, string Label);

/// <summary>A family of targets (a FileGroup); Extension is the one that picks it.</summary>
public sealed record ConvertFamilyViewModel(string Label, string Extension, IReadOnlyList<ConvertTargetViewModel> Targets);

public sealed record RecentConversionViewModel(string Name, string Path);

/// <summary>The Files section's recent and pending conversions.</summary>
public sealed class ConvertViewModel(TransformPipeline pipeline)
{
    public ObservableCollection<RecentConversionViewModel> Recent { get; } = [];

    /// <summary>Lists the pipeline's conversions, newest first, leaving out those whose file is gone.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        var recent = await Task.Run(() => pipeline.Recent.Where(r => System.IO.File.Exists(r.OutputPath)).OrderByDescending(r => r.At).ToList(), ct);
        ct.ThrowIfCancellationRequested();
        Recent.Clear();
        foreach (var r in recent)
            Recent.Add(new RecentConversionViewModel($"{r.SourceName} → {System.IO.Path.GetFileName(r.OutputPath)}", r.OutputPath));
    }

    /// <summary>Opens the converted file; one that is gone leaves the list.</summary>
    public async Task OpenRecentConversionAsync(string path)
    {
        if (!await Task.Run(() => System.IO.File.Exists(path)))
        {
            foreach (var gone in Recent.Where(r => r.Path == path).ToList()) Recent.Remove(gone);
            return;
        }
        try { UrlLauncher.Open(path); }
        catch (Exception ex) { ErrorLog.Record("Files", ex, "opening a recent conversion"); }
    }

    public void CancelPending() => pipeline.CancelPending();
}

/// <summary>The window's passing notice: one title and message at a time, hidden after a few seconds.</summary>
public sealed partial class SnackBarService : ObservableObject
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(4) };

    public SnackBarService() => _timer.Tick += (_, _) => { _timer.Stop(); IsVisible = false; };

    [ObservableProperty]
    public partial string Title { get; set; } = "";

    [ObservableProperty]
    public partial string Message { get; set; } = "";

    [ObservableProperty]
    public partial bool IsVisible { get; set; }

    public void Show(string title, string message)
    {
        Title = title;
        Message = message;
        IsVisible = true;
        _timer.Stop();
        _timer.Start();
    }
}
