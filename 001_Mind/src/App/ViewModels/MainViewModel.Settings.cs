/*
 * Drives the settings and teams screens of the main view model. The update check, licence
 * redemption, plan load and profile load each make one remote call. Around it they set a busy flag
 * and status text, and a failure becomes a logged error and a message instead of an exception. The
 * teams section polls the signed-in user's team on a dispatcher timer. Each poll refreshes the
 * cached member and task lists, the header fields and the face strip, then rebuilds Board from the
 * cached lists. CheckForUpdatesAsync stores the download link that OpenUpdate later opens.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using Mind.Data.Cloud;
using Mind.Platform;

namespace Mind.App.ViewModels;

/// <summary>Settings (updates, plan, licence, profile) and the teams section.</summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// Caps how many member faces the header shows; with 8 members, 5 faces show and TeamMoreFaces
    /// reads "+3".
    /// </summary>
    private const int TeamFaces = 5;

    /// <summary>
    /// Overwritten by every successful check and read by OpenUpdate, which does nothing while it is
    /// null.
    /// </summary>
    private string? _updateUrl;
    /// <summary>
    /// Created on the first StartTeamsTimer call and reused after that, so only one Tick handler is
    /// ever attached.
    /// </summary>
    private DispatcherTimer? _teamsTimer;
    /// <summary>
    /// The last fetched lists are kept apart from Board so FillBoard can rebuild the board from
    /// them without another remote call.
    /// </summary>
    private IReadOnlyList<TeamTaskRow> _teamTasks = [];
    private IReadOnlyList<TeamMemberRow> _teamMembers = [];

    public IReadOnlyList<SettingsSectionViewModel> SettingsSections { get; }
    public ObservableCollection<TeamTaskViewModel> Board { get; } = [];
    public ObservableCollection<PersonViewModel> TeamMembers { get; } = [];

    public bool HasProfileAvatar => ProfileAvatar != "";
    public bool HasHat => ActiveHat is not null;
    public int ProfileBioCount => ProfileBio.Length;
    public bool IsFriendsPage => TeamsPage == TeamsPage.Friends;
    public bool IsRequestsPage => TeamsPage == TeamsPage.Requests;
    public bool IsTeamPage => TeamsPage == TeamsPage.Team;
    public bool IsNewTeamPage => TeamsPage == TeamsPage.NewTeam;
    public bool HasTeamIcon => TeamIcon != "";
    public bool HasNewTeamIcon => NewTeamIcon != "";
    public bool IsProfileCardOpen => OpenProfile is not null;

    private bool CanCheckForUpdates() => !IsUpdateBusy;

    /// <summary>Asks the site for the newest version; a newer one shows the banner.</summary>
    [RelayCommand(CanExecute = nameof(CanCheckForUpdates))]
    private async Task CheckForUpdatesAsync()
    {
        // The busy flag is the CanExecute condition, so it is raised before the first await and
        // cleared in finally on every path.
        IsUpdateBusy = true;
        UpdateStatusText = "Checking for updates…";
        try
        {
            var info = await _updates.CheckAsync();
            _updateUrl = info.DownloadUrl;
            // The banner shows for any newer version, but the update counts as ready only when
            // there is a link to open.
            IsUpdateReady = info.IsNewer && info.DownloadUrl is not null;
            IsUpdateBannerVisible = info.IsNewer;
            UpdateBannerText = info.IsNewer ? $"Mind {info.Latest} is available." : "";
            UpdateStatusText = info.IsNewer ? $"Version {info.Latest} is available." : $"You have the newest version ({info.Latest}).";
        }
        catch (Exception ex)
        {
            ErrorLog.Record("Updates", ex);
            UpdateStatusText = "Couldn't check for updates. Try again later.";
        }
        finally { IsUpdateBusy = false; }
    }

    /// <summary>Opens the newer version's download.</summary>
    [RelayCommand]
    private void OpenUpdate()
    {
        if (_updateUrl is null) return;
        // The banner is hidden only after the launch succeeds; if opening throws, the banner stays
        // up.
        try { UrlLauncher.Open(_updateUrl); IsUpdateBannerVisible = false; }
        catch (Exception ex) { ErrorLog.Record("UI", ex, "opening the update"); }
    }

    /// <summary>
    /// Adds the expiry as a local short date only when ExpiresAt has a value; otherwise the text is
    /// just "Plan " plus the plan.
    /// </summary>
    private static string DescribePlan(PlanStatus status) => status.ExpiresAt is { } until
        ? $"Plan {status.Plan}, until {until.LocalDateTime:d}"
        : $"Plan {status.Plan}";

    private async Task RefreshPlanStatusAsync()
    {
        // Signed out, the plan is not requested and the prompt replaces any earlier text.
        if (!_sessions.IsSignedIn) { PlanStatusText = "Sign in to see your plan."; return; }
        try { PlanStatusText = DescribePlan(await _remote.GetPlanStatusAsync()); }
        catch (Exception ex)
        {
            ErrorLog.Record("Plan", ex);
            PlanStatusText = "Couldn't load your plan.";
        }
    }

    /// <summary>
    /// A code made only of whitespace counts as empty, so the command stays disabled; the same
    /// trimmed code is what gets sent.
    /// </summary>
    private bool CanRedeemLicense() => !IsRedeemingLicense && LicenseCode.Trim().Length > 0;

    /// <summary>Redeems the code through the cloud; a refused code shows the cloud's reason.</summary>
    [RelayCommand(CanExecute = nameof(CanRedeemLicense))]
    private async Task RedeemLicenseAsync()
    {
        IsRedeemingLicense = true;
        // Clears the previous outcome so an old success or refusal is not shown during the new
        // attempt.
        LicenseMessage = "";
        try
        {
            PlanStatusText = DescribePlan(await _remote.RedeemLicenseAsync(LicenseCode.Trim()));
            IsLicenseError = false;
            LicenseMessage = "Code redeemed.";
            // The code is cleared only on success; after a failure it stays so the user can
            // correct it and retry.
            LicenseCode = "";
        }
        catch (Exception ex)
        {
            // A CloudException is a refusal whose message is shown to the user and is not logged.
            // Any other exception is logged, and the user gets a generic retry message.
            if (ex is not CloudException) ErrorLog.Record("Plan", ex, "redeeming a code");
            IsLicenseError = true;
            LicenseMessage = ex is CloudException ? $"The code was refused: {ex.Message}" : "Couldn't redeem the code. Try again.";
        }
        finally { IsRedeemingLicense = false; }
    }

    private async Task LoadProfileAsync()
    {
        // Returns before the busy flag is set, so a signed-out view never shows the profile as
        // loading.
        if (!_sessions.IsSignedIn) { ProfileStatus = "Sign in to see your profile."; return; }
        IsProfileBusy = true;
        try
        {
            var profile = await _profiles.LoadAsync();
            (ProfileName, ProfileBio, ProfileAvatar, ProfileStatus) = (profile.Row.Name, profile.Row.Bio, profile.Row.AvatarUrl, profile.Row.Status);
            ActiveHat = profile.Hat;
        }
        catch (Exception ex)
        {
            ErrorLog.Record("Profile", ex);
            _snackBarService.Show("Couldn't load your profile", ex.Message);
        }
        finally { IsProfileBusy = false; }
    }

    // --- teams ---

    /// <summary>Polls the team and its tasks now and every half minute while the section is open.</summary>
    private void StartTeamsTimer()
    {
        if (_teamsTimer is null)
        {
            // Every 30 seconds; each tick awaits the poll, whose own guard skips it while an
            // earlier poll is still running.
            _teamsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _teamsTimer.Tick += async (_, _) => await PollTeamAsync();
        }
        _teamsTimer.Start();
        // Polls at once so the section does not wait for the first tick; the result is discarded
        // because PollTeamAsync catches and logs its own errors.
        _ = PollTeamAsync();
    }

    private async Task PollTeamAsync()
    {
        // The IsTeamsBusy guard stops the immediate poll and a timer tick from overlapping.
        if (!_sessions.IsSignedIn || IsTeamsBusy) return;
        IsTeamsBusy = true;
        try
        {
            var team = await _remote.GetTeamAsync();
            // With no team, the header text and both cached lists are emptied, and the shared
            // steps below then empty the faces and board too.
            if (team is null)
            {
                (TeamName, TeamIcon, TeamRoleText, TeamMoreFaces) = ("", "", "", "");
                (_teamMembers, _teamTasks) = ([], []);
            }
            else
            {
                _teamMembers = await _remote.ListTeamMembersAsync(team.Id);
                _teamTasks = await _remote.ListTeamTasksAsync(team.Id);
                (TeamName, TeamIcon) = (team.Name, team.Icon);
                // A colour string the converter cannot parse falls back to gray; other exceptions
                // reach the outer catch and are logged.
                try { TeamColor = (Brush)new BrushConverter().ConvertFromString(team.Color)!; }
                catch (FormatException) { TeamColor = Brushes.Gray; }
                // Capitalises only the first letter: "admin" becomes "Admin", and an empty role
                // stays empty.
                TeamRoleText = team.Role.Length == 0 ? "" : char.ToUpperInvariant(team.Role[0]) + team.Role[1..];
                // Owners and admins can both manage and edit; any other role gets neither.
                CanManageTeam = CanEditTeam = team.Role is "owner" or "admin";
                // Only the owner cannot leave, so an admin can manage the team and also leave it.
                CanLeaveTeam = team.Role != "owner";
                TeamMoreFaces = _teamMembers.Count > TeamFaces ? $"+{_teamMembers.Count - TeamFaces}" : "";
            }
            TeamMembers.Clear();
            // Only the first TeamFaces members get faces; the rest appear in TeamMoreFaces.
            foreach (var m in _teamMembers.Take(TeamFaces)) TeamMembers.Add(new PersonViewModel(m.UserId, m.Name, m.AvatarUrl, m.Role));
            (TeamProgress, TeamProgressText) = TeamBoard.Progress([.. _teamTasks]);
            FillBoard();
        }
        catch (Exception ex) { ErrorLog.Record("Teams", ex); }
        finally { IsTeamsBusy = false; }
    }

    /// <summary>
    /// Rebuilds Board from the cached tasks through TeamBoard.Filter, passing IsMineOnly and the
    /// current user's id (null with no session). A missing due date shows as empty, and any other
    /// date shows as a local short date. The assignee's name is looked up in the full member list,
    /// not only the five faces, and is empty when nobody matches.
    /// </summary>
    private void FillBoard()
    {
        Board.Clear();
        foreach (var t in TeamBoard.Filter(_teamTasks, IsMineOnly, _sessions.Current?.UserId))
            Board.Add(new TeamTaskViewModel(t.Id, t.Title, t.Notes, t.DueDate?.LocalDateTime.ToString("d") ?? "",
                _teamMembers.FirstOrDefault(m => m.UserId == t.AssigneeId)?.Name ?? "", t.Done));
    }
}
