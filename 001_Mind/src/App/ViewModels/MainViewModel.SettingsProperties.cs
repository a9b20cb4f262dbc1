/*
 * Holds the observable view state for the settings, teams, notifications, task editor, profile and
 * update panels. The toolkit's source generator turns each [ObservableProperty] field into a
 * public property that raises PropertyChanged when its value changes, so bound views refresh. Some
 * fields also re-notify dependent properties or a command's CanExecute on change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Mind.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    [ObservableProperty]
    private bool isSettingsOpen;

    [ObservableProperty]
    private string newWorkspaceName = "";

    /// <summary>
    /// Starts on the Mcp section, so opening settings shows that section until another is chosen.
    /// </summary>
    [ObservableProperty]
    private SettingsSection settingsSection = SettingsSection.Mcp;

    [ObservableProperty]
    private bool isTeamsOpen;

    /// <summary>
    /// Each page change also raises PropertyChanged for the four page flags, so views that show one
    /// page at a time re-read all of them together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFriendsPage))]
    [NotifyPropertyChangedFor(nameof(IsRequestsPage))]
    [NotifyPropertyChangedFor(nameof(IsTeamPage))]
    [NotifyPropertyChangedFor(nameof(IsNewTeamPage))]
    private TeamsPage teamsPage = TeamsPage.Friends;

    /// <summary>
    /// Starts true, so a new view model begins on the board tab.
    /// </summary>
    [ObservableProperty]
    private bool isBoardTab = true;

    [ObservableProperty]
    private bool isTeamsBusy;

    [ObservableProperty]
    private string friendEmail = "";

    [ObservableProperty]
    private bool isNotificationsOpen;

    [ObservableProperty]
    private string teamName = "";

    [ObservableProperty]
    private System.Windows.Media.Brush teamColor = null!;

    /// <summary>
    /// HasTeamIcon is re-notified on every icon change, so views bound to it update along with the
    /// icon.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTeamIcon))]
    private string teamIcon = "";

    [ObservableProperty]
    private string teamRoleText = "";

    [ObservableProperty]
    private bool canLeaveTeam;

    [ObservableProperty]
    private string teamProgressText = "";

    [ObservableProperty]
    private double teamProgress;

    [ObservableProperty]
    private bool canManageTeam;

    [ObservableProperty]
    private bool canEditTeam;

    [ObservableProperty]
    private string teamMoreFaces = "";

    [ObservableProperty]
    private bool isMineOnly;

    [ObservableProperty]
    private bool isConfirmingTeamDelete;

    [ObservableProperty]
    private string newTeamName = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNewTeamIcon))]
    private string newTeamIcon = "";

    [ObservableProperty]
    private bool isEditingTeam;

    [ObservableProperty]
    private bool isTaskEditorOpen;

    [ObservableProperty]
    private string taskEditorTitle = "";

    [ObservableProperty]
    private string taskTitle = "";

    [ObservableProperty]
    private string taskNotes = "";

    [ObservableProperty]
    private string taskCustomDue = "";

    [ObservableProperty]
    private bool canDeleteTask;

    [ObservableProperty]
    private PersonViewModel? openProfile;

    [ObservableProperty]
    private string updateStatusText = "";

    /// <summary>
    /// Toggling the busy flag makes CheckForUpdatesCommand re-query CanExecute, so the command's
    /// enabled state follows it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckForUpdatesCommand))]
    private bool isUpdateBusy;

    [ObservableProperty]
    private bool isUpdateReady;
}
