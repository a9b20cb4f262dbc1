namespace Mind.Data.Cloud;

// CONTRACT (issue 7): rows of profiles, teams, team_members, team_tasks; fields may be added.
public sealed record ProfileRow(Guid UserId, string Name, string Bio, string AvatarUrl, string Status, string? HatId);

public sealed record TeamRow(Guid Id, string Name, string Icon, string Color, string Role);

public sealed record TeamMemberRow(Guid UserId, string Name, string AvatarUrl, string Role);

public sealed record TeamTaskRow(Guid Id, string Title, string Notes, DateTimeOffset? DueDate, Guid? AssigneeId, bool Done);
