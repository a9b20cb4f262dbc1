using Mind.Core.Sync;
using Mind.Data;
using Mind.Data.Cloud;

namespace Mind.Platform;

// CONTRACT (issue 7)
public sealed class SyncCoordinator(SqlitePageRepository local, SupabaseSyncRemote remote, SessionManager sessions, Guid workspaceId, TimeProvider clock)
{
    /// <summary>For the window's status text: what the last run pushed, pulled and conflicted, or why it failed.</summary>
    public string StatusText => throw new NotImplementedException();

    public SyncReport? LastReport => throw new NotImplementedException();

    public event EventHandler? StatusChanged;

    public Task RefreshAndPullAsync() => throw new NotImplementedException();

    public Task SyncNowAsync() => throw new NotImplementedException();

    /// <summary>Cancels a run in progress (sign-out).</summary>
    public void Stop() => throw new NotImplementedException();
}
