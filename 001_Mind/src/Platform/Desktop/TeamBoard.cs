using Mind.Data.Cloud;

namespace Mind.Platform;

/// <summary>The teams section's board: which tasks show and how far the team is.</summary>
public static class TeamBoard
{
    /// <summary>Open tasks first, then by due date (undated last); with mineOnly only those assigned to the user.</summary>
    public static IReadOnlyList<TeamTaskRow> Filter(IEnumerable<TeamTaskRow> tasks, bool mineOnly, Guid? userId) =>
        [.. tasks.Where(t => !mineOnly || (userId is { } me && t.AssigneeId == me))
            .OrderBy(t => t.Done)
            .ThenBy(t => t.DueDate ?? DateTimeOffset.MaxValue)];

    /// <summary>The share of done tasks (0 to 1) and its text.</summary>
    public static (double Share, string Text) Progress(IReadOnlyCollection<TeamTaskRow> tasks)
    {
        var done = tasks.Count(t => t.Done);
        return tasks.Count == 0 ? (0, "No tasks yet") : ((double)done / tasks.Count, $"{done} of {tasks.Count} done");
    }
}
