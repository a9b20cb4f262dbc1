/*
 * The toolkit's source generator supplies the bodies of the partial properties below, and each
 * generated setter raises PropertyChanging and PropertyChanged only when the new value differs
 * from the current one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mind.Core.Profile;

namespace Mind.App.ViewModels;

/// <summary>
/// Window-level view model: owns the file tree, the open-tab list,
/// the active tab, the stats bar text, and the open / save commands.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Setting the active tab also raises change notification for HasActiveTab, so anything bound
    /// to that flag refreshes with it; null means no tab is active.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveTab))]
    public partial TabViewModel? ActiveTab { get; set; }

    /// <summary>
    /// Starts true, so the welcome view is shown until code sets it to false.
    /// </summary>
    [ObservableProperty]
    public partial bool IsWelcomeVisible { get; set; } = true;

    [ObservableProperty]
    public partial bool IsSearchOpen { get; set; }

    [ObservableProperty]
    public partial bool IsTrashOpen { get; set; }

    /// <summary>
    /// Like the other string properties here, the query starts as an empty string rather than null.
    /// </summary>
    [ObservableProperty]
    public partial string SearchQuery { get; set; } = "";

    [ObservableProperty]
    public partial SearchResultViewModel? SelectedSearchResult { get; set; }

    [ObservableProperty]
    public partial string SaveStatus { get; set; } = "";

    [ObservableProperty]
    public partial string Notice { get; set; } = "";

    [ObservableProperty]
    public partial bool HasFavorites { get; set; }

    [ObservableProperty]
    public partial bool IsTreeEmpty { get; set; }

    [ObservableProperty]
    public partial bool IsIconPickerOpen { get; set; }

    /// <summary>
    /// Defaults to the Emoji tab, which is why GlyphEmptyText's starting wording speaks of emojis.
    /// </summary>
    [ObservableProperty]
    public partial GlyphTab GlyphTab { get; set; } = GlyphTab.Emoji;

    [ObservableProperty]
    public partial string GlyphQuery { get; set; } = "";

    [ObservableProperty]
    public partial string GlyphEmptyText { get; set; } =
        "No emojis on this computer.";

    [ObservableProperty]
    public partial int GlyphsLeft { get; set; }

    [ObservableProperty]
    public partial string EmojiStyle { get; set; } = "";

    [ObservableProperty]
    public partial string IconWeight { get; set; } = "";

    /// <summary>
    /// Each change to the code makes RedeemLicenseCommand re-query its CanExecute, so the command's
    /// enabled state follows what has been typed.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RedeemLicenseCommand))]
    public partial string LicenseCode { get; set; } = "";

    /// <summary>
    /// Also re-queries RedeemLicenseCommand's CanExecute, so its enabled state can follow whether a
    /// redemption is in progress.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RedeemLicenseCommand))]
    public partial bool IsRedeemingLicense { get; set; }

    [ObservableProperty]
    public partial string PlanStatusText { get; set; } = "";

    [ObservableProperty]
    public partial string LicenseMessage { get; set; } = "";

    [ObservableProperty]
    public partial bool IsLicenseError { get; set; }

    [ObservableProperty]
    public partial bool IsMarketOpen { get; set; }

    [ObservableProperty]
    public partial string MarketQuery { get; set; } = "";

    /// <summary>
    /// Starting text for an empty market listing.
    /// </summary>
    [ObservableProperty]
    public partial string MarketEmptyText { get; set; } =
        "Nothing has been shared yet.";

    [ObservableProperty]
    public partial string MarketSummary { get; set; } = "";

    [ObservableProperty]
    public partial bool IsNewPageOpen { get; set; }

    [ObservableProperty]
    public partial string PageStatsText { get; set; } = "";

    [ObservableProperty]
    public partial string ProfileName { get; set; } = "";

    [ObservableProperty]
    public partial string ProfileBio { get; set; } = "";

    /// <summary>
    /// Changing the avatar string also raises notification for HasProfileAvatar, so bindings to
    /// that flag stay in step; it starts empty.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProfileAvatar))]
    public partial string ProfileAvatar { get; set; } = "";

    [ObservableProperty]
    public partial string ProfileStatus { get; set; } = "";

    [ObservableProperty]
    public partial bool IsProfileBusy { get; set; }

    /// <summary>
    /// Changing the active hat also raises notification for HasHat; the value is null until one is
    /// set.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasHat))]
    public partial Hat? ActiveHat { get; set; }
}
