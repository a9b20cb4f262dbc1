/*
 * Holds the window's services and state, and drives the page tree, the tabs, search, the emoji
 * icon picker and the market lists. LoadTreeAsync rebuilds the tree view models from the page
 * service's outline and keeps _itemsById as the lookup used by opening, renaming, revealing and
 * icon changes. Tab changes are written to the settings file under a gate, and the file is read
 * afresh each time. Sync status events come back on the window's dispatcher and reload the tree
 * once for each sync report that pulled or changed pages. A market change refreshes the items, the
 * connection cards and the category counts together.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mind.Core.Connections;
using Mind.Core.Market;
using Mind.Core.Pages;
using Mind.Core.Persistence;
using Mind.Core.Settings;
using Mind.Core.Sync;
using Mind.Data;
using Mind.Data.Ai;
using Mind.Data.Cloud;
using Mind.Platform;
using Mind.Platform.Auth;

namespace Mind.App.ViewModels;

/// <summary>The services the window works through, the page tree and tabs, search, the icon picker and the market.</summary>
public sealed partial class MainViewModel
{
    private readonly AppPaths _paths;
    /// <summary>
    /// Replaced by each settings save with the values just written.
    /// </summary>
    private AppSettings _settings;
    private readonly SemaphoreSlim _settingsGate = new(1, 1);
    private readonly CloudAddresses _cloud;
    private readonly SqlitePageRepository _repository;
    private readonly PageService _pages;
    private readonly CredentialStore _credentials;
    private readonly SessionManager _sessions;
    private readonly CloudHttp _http;
    private readonly SupabaseSyncRemote _remote;
    private readonly SyncCoordinator _sync;
    private readonly AiClient _ai;
    private readonly FileCatalog _fileCatalog;
    private readonly TransformPipeline _transformPipeline;
    private readonly ConnectionStore? _connectionStore;
    private readonly ConnectionManager _connections;
    private readonly ConnectionActions _connectionActions;
    private readonly UpdateChecker _updates;
    private readonly ProfileService _profiles;
    private readonly SnackBarService _snackBarService = new();
    private readonly ConvertViewModel _convertViewModel;
    /// <summary>
    /// Captured when the view model is built, which App does in its start-up handler; sync status
    /// events are handled through it.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

    /// <summary>
    /// Replaced as a whole by each tree load and never edited in place, so a lookup always sees one
    /// complete tree.
    /// </summary>
    private IReadOnlyDictionary<Guid, PageItemViewModel> _itemsById = new Dictionary<Guid, PageItemViewModel>();
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// The last sync report acted on, compared by reference.
    /// </summary>
    private SyncReport? _shownSyncReport;
    private IReadOnlyList<EmojiGroup>? _emoji;
    /// <summary>
    /// A null group shows every emoji group.
    /// </summary>
    private string? _glyphGroup;
    /// <summary>
    /// A null category stands for "All".
    /// </summary>
    private MarketCategory? _marketCategory;

    public MainViewModel(
        AppPaths paths, AppSettings settings, CloudAddresses cloud, SqlitePageRepository repository, PageService pages,
        CredentialStore credentials, SessionManager sessions, CloudHttp http, SupabaseSyncRemote remote, SyncCoordinator sync,
        AiClient ai, FileCatalog files, TransformPipeline transforms, ConnectionStore connectionStore,
        ConnectionManager connections, ConnectionActions connectionActions, UpdateChecker updates, ProfileService profiles)
    {
        (_paths, _settings, _cloud, _repository, _pages) = (paths, settings, cloud, repository, pages);
        (_credentials, _sessions, _http, _remote, _sync, _ai) = (credentials, sessions, http, remote, sync, ai);
        (_fileCatalog, _transformPipeline, _connectionStore, _connections) = (files, transforms, connectionStore, connections);
        (_connectionActions, _updates, _profiles) = (connectionActions, updates, profiles);
        _convertViewModel = new ConvertViewModel(transforms);
        // Each card starts with the credential that the connection store holds for its service.
        _allConnections = [.. ConnectionCatalog.Working.Select(s => new ConnectionViewModel(s, connectionStore.Get(s.Id)))];
        // The card of the current SettingsSection starts out selected.
        SettingsSections = [.. Enum.GetValues<SettingsSection>().Select(s => new SettingsSectionViewModel(s, s.ToString()) { IsSelected = s == SettingsSection })];
        Sidebar.ApplyRequested += OnApplyRequested;
        // The status event is handled through the window's dispatcher, where the tree and the
        // bound collections live.
        _sync.StatusChanged += (_, _) => _dispatcher.InvokeAsync(OnSyncStatusChangedAsync);
        // The market lists are filled once here, with the empty query and no category selected.
        RefreshMarketItems();
        RefreshConnections();
        RefreshMarketLayout();
    }

    public SnackBarService SnackBar => _snackBarService;
    public ConvertViewModel Conversions => _convertViewModel;
    public NoteSidebarViewModel Sidebar { get; } = new();
    public ObservableCollection<PageItemViewModel> Tree { get; } = [];
    public ObservableCollection<PageItemViewModel> Favorites { get; } = [];
    public ObservableCollection<TabViewModel> Tabs { get; } = [];
    public ObservableCollection<SearchResultViewModel> SearchResults { get; } = [];
    public ObservableCollection<GlyphGroupViewModel> GlyphGroups { get; } = [];
    public ObservableCollection<GlyphViewModel> Glyphs { get; } = [];
    public ObservableCollection<MarketItemViewModel> MarketItems { get; } = [];
    public ObservableCollection<MarketCategoryViewModel> MarketCategories { get; } = [];
    public GlyphTab[] GlyphTabs => Enum.GetValues<GlyphTab>();

    /// <summary>The active page's text, as the page store holds it.</summary>
    [ObservableProperty]
    public partial string ActivePageText { get; set; } = "";

    public bool HasActiveTab => ActiveTab is not null;

    public bool IsOverlayOpen => IsLoginOpen || IsWelcomeVisible || IsSearchOpen || IsTrashOpen || IsIconPickerOpen || IsNewPageOpen || IsSettingsOpen;

    public bool IsSectionOpen => IsFilesOpen || IsMarketOpen || IsTeamsOpen;

    /// <summary>The active page's title; setting it renames the page.</summary>
    public string Title
    {
        get => ActiveTab?.Title ?? "";
        set
        {
            // With no open tab, or an unchanged title, the setter does nothing.
            if (ActiveTab is not { } tab || value == tab.Title) return;
            tab.Title = value;
            // The tree item is renamed too, so both places show the new title before the save
            // finishes.
            if (_itemsById.TryGetValue(tab.PageId, out var item)) item.Title = value;
            OnPropertyChanged();
            // Not awaited; RenameAsync reports its own failure, and the new title stays on screen
            // in any case.
            _ = RenameAsync(tab.PageId, value);
        }
    }

    /// <summary>Shows the sync's status; pages that a run pulled or changed show in the tree and the open page.</summary>
    private async Task OnSyncStatusChangedAsync()
    {
        SaveStatus = _sync.StatusText;
        // Every status (also "Syncing…") comes here; a run's report reloads the tree once, not at each later status.
        if (_sync.LastReport is not { } report || ReferenceEquals(report, _shownSyncReport)) return;
        _shownSyncReport = report;
        // For example, Pulled 0 with no changed pages skips the reload, while Pulled 2 reloads the
        // tree and the open page.
        if (report.Pulled + report.Changed.Count == 0) return;
        try
        {
            await LoadTreeAsync();
            await ShowActivePageAsync();
        }
        catch (Exception ex) { ErrorLog.Record("Sync", ex, "reloading the tree"); }
    }

    private async Task RenameAsync(Guid id, string title)
    {
        try { await _pages.RenameAsync(id, title); }
        catch (Exception ex) { ErrorLog.Record("Pages", ex, "renaming a page"); _snackBarService.Show("Couldn't rename the page", ex.Message); }
    }

    /// <summary>Loads the tree from the page store and, the first time, the tabs kept in the settings.</summary>
    public async Task LoadTreeAsync()
    {
        var outlines = await _pages.ListOutlineAsync();
        var items = new Dictionary<Guid, PageItemViewModel>();
        // Builds an item and its children depth first, recording each one in the new lookup.
        PageItemViewModel Build(PageNode node, PageItemViewModel? parent)
        {
            var item = new PageItemViewModel(node.Page.Id, parent)
            {
                Title = node.Page.DisplayTitle, Icon = node.Page.Icon ?? "",
                IsActive = ActiveTab?.PageId == node.Page.Id,
                IsExpanded = _itemsById.TryGetValue(node.Page.Id, out var old) && old.IsExpanded,
            };
            items[item.Id] = item;
            foreach (var child in node.Children) item.Children.Add(Build(child, item));
            return item;
        }
        Tree.Clear();
        // PageTree.Build turns the flat outline into root nodes with children.
        foreach (var node in PageTree.Build(outlines)) Tree.Add(Build(node, null));
        // The lookup is swapped only after the whole tree has been built.
        _itemsById = items;
        Favorites.Clear();
        // A favourite is listed only when its page made it into the tree.
        foreach (var page in outlines.Where(p => p.IsFavorite && items.ContainsKey(p.Id))) Favorites.Add(items[page.Id]);
        HasFavorites = Favorites.Count > 0;
        IsTreeEmpty = Tree.Count == 0;
        PageStatsText = $"{items.Count} pages";
        // With no tab open, the tabs saved in the settings are restored, skipping pages that no
        // longer exist.
        if (Tabs.Count == 0)
        {
            foreach (var id in _settings.OpenTabs.Where(items.ContainsKey)) Tabs.Add(new TabViewModel(id, items[id].Title));
            // Reopens the saved active tab, which also loads its text.
            if (_settings.ActiveTab is { } active && items.ContainsKey(active)) await OpenPageAsync(active);
        }
    }

    [RelayCommand]
    private async Task OpenPageAsync(Guid pageId)
    {
        // A page that is not in the tree cannot be opened.
        if (!_itemsById.TryGetValue(pageId, out var item)) return;
        var tab = Tabs.FirstOrDefault(t => t.PageId == pageId);
        // A page that already has a tab reuses it, so opening the same page twice does not add a
        // second tab.
        if (tab is null) Tabs.Add(tab = new TabViewModel(pageId, item.Title));
        // Opening a page closes search, because a picked search result also opens here.
        IsSearchOpen = false;
        ActiveTab = tab;
        OnPropertyChanged(nameof(Title));
        await ShowActivePageAsync();
    }

    [RelayCommand]
    private void CloseTab(TabViewModel? tab)
    {
        if (tab is null) return;
        // The index is taken before removal, so that a neighbouring tab can be chosen.
        var index = Tabs.IndexOf(tab);
        Tabs.Remove(tab);
        var wasActive = ActiveTab == tab;
        // With tabs A, B and C and B active, closing B leaves A and C and makes C active; closing
        // an active C instead gives Math.Min(2, 1) = 1, which is B.
        if (wasActive) ActiveTab = Tabs.Count == 0 ? null : Tabs[Math.Min(index, Tabs.Count - 1)];
        OnPropertyChanged(nameof(Title));
        // Not awaited; the page text follows the new active tab, or becomes empty when no tab is
        // left.
        _ = ShowActivePageAsync();
        // A new active tab has already been kept by OnActiveTabChanged.
        if (!wasActive || ActiveTab is null) _ = PublishActivePageAsync(ActiveTab?.PageId);
    }

    [RelayCommand]
    private async Task NewPageAsync()
    {
        try
        {
            // Creates a page at the top level.
            var page = await _pages.CreateAsync(null);
            IsNewPageOpen = false;
            // The tree has to be reloaded first, because OpenPageAsync only opens pages that are
            // already in _itemsById.
            await LoadTreeAsync();
            await OpenPageAsync(page.Id);
        }
        catch (Exception ex) { ErrorLog.Record("Pages", ex, "creating a page"); _snackBarService.Show("Couldn't create the page", ex.Message); }
    }

    private async Task ShowActivePageAsync()
    {
        // With no tab, or a page that has gone from the store, the text becomes empty.
        var page = ActiveTab is { } tab ? await _pages.GetAsync(tab.PageId) : null;
        ActivePageText = page?.ContentText ?? "";
    }

    /// <summary>Expands every ancestor of the page, so its item shows in the tree.</summary>
    private void RevealInTree(Guid pageId)
    {
        if (!_itemsById.TryGetValue(pageId, out var item)) return;
        // Walks up the Parent links until it reaches the root.
        for (var parent = item.Parent; parent is not null; parent = parent.Parent) parent.IsExpanded = true;
    }

    /// <summary>Keeps the active tab and the open tabs in the settings; it never throws, as nobody awaits it.</summary>
    private async Task PublishActivePageAsync(Guid? pageId)
    {
        // One save at a time: two at once could read the other's half-written file as the defaults.
        await _settingsGate.WaitAsync();
        try
        {
            // The tabs are snapshotted inside the gate, so each save writes the tabs as they were
            // when it ran.
            List<Guid> openTabs = [.. Tabs.Select(t => t.PageId)];
            // Read afresh: the cloud start-up may have rewritten the workspaces since this window loaded the settings.
            _settings = await Task.Run(() =>
            {
                // Only the two tab fields change; every other setting comes from the file as it
                // was just read.
                var settings = AppSettingsStore.Load(_paths.SettingsPath) with { ActiveTab = pageId, OpenTabs = openTabs };
                AppSettingsStore.Save(_paths.SettingsPath, settings);
                return settings;
            });
        }
        catch (Exception ex) { ErrorLog.Record("Settings", ex, "keeping the open tabs"); }
        finally { _settingsGate.Release(); }
    }

    /// <summary>Each call cancels the search before it, so only the newest query fills the results.</summary>
    private async Task SearchAsync(string query)
    {
        // Cancels the previous search before this one starts.
        _searchCts?.Cancel();
        var cts = _searchCts = new CancellationTokenSource();
        try
        {
            // At most 20 hits are requested.
            var hits = await _pages.SearchAsync(query, 20, cts.Token);
            // A newer search may have started during the await; its cancellation leaves these hits
            // unused.
            if (cts.IsCancellationRequested) return;
            SearchResults.Clear();
            foreach (var hit in hits) SearchResults.Add(new SearchResultViewModel(hit.PageId, hit.Title, hit.Snippet));
            // The first hit is selected, so it is ready to open.
            SelectedSearchResult = SearchResults.FirstOrDefault();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { ErrorLog.Record("Search", ex, query); }
    }

    private void CloseSectionsExcept(string propertyName)
    {
        // Opening one section closes the other two.
        if (propertyName != nameof(IsFilesOpen)) IsFilesOpen = false;
        if (propertyName != nameof(IsMarketOpen)) IsMarketOpen = false;
        if (propertyName != nameof(IsTeamsOpen)) IsTeamsOpen = false;
    }

    // --- icon picker ---

    /// <summary>The emoji of this computer's emoji font, grouped by Unicode block; read once.</summary>
    private IReadOnlyList<EmojiGroup> Emoji => _emoji ??= EmojiBlocks.Group(EmojiFontCodePoints());

    private static IEnumerable<int> EmojiFontCodePoints()
    {
        // The code points are the character-map keys of the first typeface of the emoji font that
        // yields a glyph typeface.
        foreach (var face in new FontFamily("Segoe UI Emoji").GetTypefaces())
            if (face.TryGetGlyphTypeface(out var glyphs)) return glyphs.CharacterToGlyphMap.Keys;
        // When no such typeface exists, the list is empty and the picker says there are no emojis
        // on this computer.
        return [];
    }

    private void SyncGlyphGroups()
    {
        GlyphGroups.Clear();
        // Adds one group per Unicode block, each with its emoji count.
        foreach (var group in Emoji) GlyphGroups.Add(new GlyphGroupViewModel(group.Block, group.CodePoints.Count));
    }

    private void RefreshGlyphs()
    {
        Glyphs.Clear();
        // Within each group that is shown, EmojiBlocks.Matches filters the code points by the
        // query.
        foreach (var group in Emoji.Where(g => _glyphGroup is null || g.Block == _glyphGroup))
            foreach (var cp in group.CodePoints.Where(cp => EmojiBlocks.Matches(cp, group.Block, GlyphQuery)))
                Glyphs.Add(new GlyphViewModel(char.ConvertFromUtf32(cp), EmojiBlocks.IconId(cp)));
        GlyphsLeft = Glyphs.Count;
        // For example, the query " cat " with no match shows No emoji matches "cat".
        GlyphEmptyText = Glyphs.Count > 0 ? "" : Emoji.Count == 0 ? "No emojis on this computer." : $"No emoji matches \"{GlyphQuery.Trim()}\".";
    }

    partial void OnIsIconPickerOpenChanged(bool oldValue, bool newValue)
    {
        // Groups and glyphs are built on the first opening only, which is also when the font is
        // first read.
        if (newValue && GlyphGroups.Count == 0) { SyncGlyphGroups(); RefreshGlyphs(); }
    }

    [RelayCommand]
    private void SelectGlyphGroup(GlyphGroupViewModel? group)
    {
        // A null group shows all groups.
        _glyphGroup = group?.Name;
        RefreshGlyphs();
    }

    /// <summary>Gives the active page the glyph as its icon.</summary>
    [RelayCommand]
    private async Task PickGlyphAsync(GlyphViewModel? glyph)
    {
        if (glyph is null || ActiveTab is not { } tab) return;
        try
        {
            await _pages.SetIconAsync(tab.PageId, glyph.Icon);
            // The tree item takes the icon only after the store has saved it; a failed save leaves
            // the picker open.
            if (_itemsById.TryGetValue(tab.PageId, out var item)) item.Icon = glyph.Icon;
            IsIconPickerOpen = false;
        }
        catch (Exception ex) { ErrorLog.Record("Pages", ex, "setting the icon"); _snackBarService.Show("Couldn't set the icon", ex.Message); }
    }

    // --- market ---

    [RelayCommand]
    private void SelectMarketCategory(MarketCategory? category)
    {
        // The category applies to the items, the connection cards and the category list alike, so
        // all three are refreshed.
        _marketCategory = category;
        RefreshMarketItems();
        RefreshConnections();
        RefreshMarketLayout();
    }

    private void RefreshMarketItems()
    {
        MarketItems.Clear();
        foreach (var item in MarketCatalog.Search(_marketCategory, MarketQuery))
            MarketItems.Add(new MarketItemViewModel(item.Id, item.Name, item.Tagline));
        // The count covers the market items and the shown connection cards together.
        var total = MarketItems.Count + ShownConnections().Count();
        // For example, a total of 1 gives "1 item", while 0 or 3 give "0 items" or "3 items".
        MarketSummary = total == 1 ? "1 item" : $"{total} items";
        // The empty text is blank when anything shows, quotes the query when one was typed, and
        // otherwise says nothing has been shared.
        MarketEmptyText = total > 0 ? "" : MarketQuery.Trim().Length > 0 ? $"Nothing matches \"{MarketQuery.Trim()}\"." : "Nothing has been shared yet.";
    }

    private void RefreshConnections()
    {
        LiveConnections.Clear();
        foreach (var card in ShownConnections()) LiveConnections.Add(card);
    }

    /// <summary>The cards of ConnectionCatalog.Working that match the query, in "All" and "Connections".</summary>
    private IEnumerable<ConnectionViewModel> ShownConnections(bool anyCategory = false)
    {
        // Connection cards show only under All or Connections, unless anyCategory asks for them
        // regardless of the category.
        if (!anyCategory && _marketCategory is not (null or MarketCategory.Connections)) return [];
        // Cards are matched by service id, so the cards shown are the same objects as those in
        // _allConnections.
        var shown = ConnectionCatalog.Search(MarketQuery).Select(s => s.Id).ToHashSet();
        return _allConnections.Where(c => shown.Contains(c.Service.Id));
    }

    /// <summary>The categories that have something for the query, with their counts; "All" first.</summary>
    private void RefreshMarketLayout()
    {
        MarketCategories.Clear();
        // The Connections count uses anyCategory, so it stays correct while another category is
        // selected.
        var counts = MarketCatalog.Categories.Select(c => (c, n: c.Category == MarketCategory.Connections
            ? ShownConnections(anyCategory: true).Count()
            : MarketCatalog.Search(c.Category, MarketQuery).Count)).ToList();
        // "All" counts everything across the categories.
        MarketCategories.Add(new MarketCategoryViewModel(null, "All", MarketIcons.ForCategory(null), counts.Sum(x => x.n)));
        // Empty categories are left out, except for the selected one, so the selection stays in
        // the list.
        foreach (var (c, n) in counts.Where(x => x.n > 0 || x.c.Category == _marketCategory))
            MarketCategories.Add(new MarketCategoryViewModel(c.Category, c.Label, MarketIcons.ForCategory(c.Category), n));
    }
}
