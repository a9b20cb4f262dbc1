namespace Mind.Data.Cloud;

// CONTRACT (issue 7): the cloud reads of the settings and teams sections.
public sealed partial class SupabaseSyncRemote
{
    public Task<ProfileRow> GetProfileAsync(CancellationToken ct = default) => throw new NotImplementedException();

    /// <summary>The signed-in user's team, or null without one.</summary>
    public Task<TeamRow?> GetTeamAsync(CancellationToken ct = default) => throw new NotImplementedException();

    public Task<IReadOnlyList<TeamMemberRow>> ListTeamMembersAsync(Guid teamId, CancellationToken ct = default) => throw new NotImplementedException();

    public Task<IReadOnlyList<TeamTaskRow>> ListTeamTasksAsync(Guid teamId, CancellationToken ct = default) => throw new NotImplementedException();
}
