/*
 * Exercises Workspaces, whose calls each return changed AppSettings, and WorkspaceSync, which
 * merges the local list with the server's. Settings pass from one call into the next, so each step
 * sees the pending, removed, active and open-tab fields the one before left. Pending ids mark
 * workspaces the server still needs. Removed ids come back from Plan as uploads carrying a
 * deletion time.
 */
using Mind.Core.Settings;
using Mind.Core.Sync;

namespace Mind.Core.Tests;

public class WorkspaceTests
{
    /// <summary>
    /// A fixed clock value passed to Plan, so tombstones carry a known DeletedAt.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 5, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Add_rename_activate_and_remove_a_workspace()
    {
        // EnsureDefault turns empty settings into one Personal workspace, makes it active, and
        // gives the device a non-empty id.
        var settings = Workspaces.EnsureDefault(new AppSettings());
        var personal = Assert.Single(settings.Workspaces);
        Assert.Equal(("Personal", "personal.mind"), (personal.Name, personal.FileName));
        Assert.Equal(personal.Id, settings.ActiveWorkspaceId);
        Assert.NotEqual(Guid.Empty, settings.DeviceId);

        // The spaces and newline around the name are trimmed. The file name comes from the id in N
        // format, and the new workspace is marked pending.
        var (added, work) = Workspaces.Add(settings, "  Trabajo\n");
        Assert.Equal(("Trabajo", $"{work.Id:N}.mind"), (work.Name, work.FileName));
        Assert.Equal([work.Id], added.PendingWorkspaceIds);

        // Pending is cleared first, so the assert shows that a rename marks the workspace pending
        // again.
        var renamed = Workspaces.Rename(added with { PendingWorkspaceIds = [] }, work.Id, "Oficina");
        Assert.Equal("Oficina", renamed.Workspaces[1].Name);
        Assert.Equal([work.Id], renamed.PendingWorkspaceIds);

        // Activating another workspace empties the open tabs.
        var active = Workspaces.Activate(renamed with { OpenTabs = [Guid.NewGuid()] }, work.Id);
        Assert.Equal(work.Id, active.ActiveWorkspaceId);
        Assert.Empty(active.OpenTabs);

        // Removing the active workspace falls back to Personal, records the id as removed and
        // drops it from pending.
        var (left, removed) = Workspaces.Remove(active, work.Id);
        Assert.Equal(work.Id, removed.Id);
        Assert.Equal(personal.Id, left.ActiveWorkspaceId);
        Assert.Equal([work.Id], left.RemovedWorkspaceIds);
        Assert.Empty(left.PendingWorkspaceIds);
    }

    [Fact]
    public void Workspace_rules_refuse_what_cannot_be()
    {
        var settings = Workspaces.EnsureDefault(new AppSettings());
        // The last workspace can't be removed, an unknown id can't be renamed, a blank name is
        // refused, and names are cut to 60 characters.
        Assert.Throws<InvalidOperationException>(() => Workspaces.Remove(settings, settings.Workspaces[0].Id));
        Assert.Throws<InvalidOperationException>(() => Workspaces.Rename(settings, Guid.NewGuid(), "x"));
        Assert.Throws<InvalidOperationException>(() => Workspaces.Add(settings, "   "));
        Assert.Equal(60, Workspaces.NormalizeName(new string('a', 80)).Length);

        // The loop starts at 1 because Personal already counts toward MaxWorkspaces, which is 20.
        for (var i = 1; i < Workspaces.MaxWorkspaces; i++) settings = Workspaces.Add(settings, $"E{i}").Settings;
        Assert.Equal(20, settings.Workspaces.Count);
        Assert.Throws<InvalidOperationException>(() => Workspaces.Add(settings, "uno más"));

        // A file name with a parent-folder step is not kept, and EnsureDefault leaves a single
        // fresh Personal instead.
        var unsafeList = new AppSettings { Workspaces = [new WorkspaceInfo(Guid.NewGuid(), "x", "../x.mind")] };
        Assert.Equal("personal.mind", Assert.Single(Workspaces.EnsureDefault(unsafeList).Workspaces).FileName);
    }

    [Fact]
    public void Plan_merges_local_and_remote_and_mark_uploaded_clears_pending()
    {
        var settings = Workspaces.EnsureDefault(new AppSettings());
        var personal = settings.Workspaces[0];
        (settings, var local) = Workspaces.Add(settings, "Local");
        // Three server rows: a rename of Personal, a workspace made elsewhere, and one deleted on
        // the server that this device still lists.
        var renamedThere = new RemoteWorkspace(personal.Id, "Casa", null);
        var fromOther = new RemoteWorkspace(Guid.NewGuid(), "Del portátil", null);
        var deletedThere = new RemoteWorkspace(Guid.NewGuid(), "Viejo", Now);
        settings = settings with { Workspaces = [.. settings.Workspaces, new WorkspaceInfo(deletedThere.Id, "Viejo", "viejo.mind")] };

        var plan = WorkspaceSync.Plan(settings, [renamedThere, fromOther, deletedThere], Now);

        // For shared ids the remote name wins. The local-only workspace keeps its place, the
        // server-only one is appended, and the deleted one is left out.
        Assert.Equal(["Casa", "Local", "Del portátil"], plan.Merged.Workspaces.Select(w => w.Name));
        // Only the pending local workspace is offered for upload, with no deletion time.
        Assert.Equal([new RemoteWorkspace(local.Id, "Local", null)], plan.ToCreateOnServer);
        Assert.Equal(deletedThere.Id, Assert.Single(plan.ToRemoveLocally).Id);

        var uploaded = WorkspaceSync.MarkUploaded(plan.Merged, plan.ToCreateOnServer);
        Assert.Empty(uploaded.PendingWorkspaceIds);

        var (afterRemove, _) = Workspaces.Remove(uploaded, local.Id);
        // Removing a workspace that is already uploaded makes the next plan upload it again, with
        // DeletedAt set to now.
        var tombstone = WorkspaceSync.Plan(afterRemove, [renamedThere, fromOther, new RemoteWorkspace(local.Id, "Local", null)], Now);
        Assert.Equal([new RemoteWorkspace(local.Id, "Local", Now)], tombstone.ToCreateOnServer);

        // With no local workspaces and only a deleted remote one, the merged list is empty and no
        // workspace is active.
        var empty = WorkspaceSync.Plan(new AppSettings(), [deletedThere], Now);
        Assert.Empty(empty.Merged.Workspaces);
        Assert.Null(empty.Merged.ActiveWorkspaceId);
    }
}
