namespace Mind.Data.Cloud;

/// <summary>El perfil de una cuenta (tabla <c>profiles</c>): nombre, presentación, foto, estado y sombrero.</summary>
public sealed record ProfileRow(Guid UserId, string Name, string Bio, string AvatarUrl, string Status, string? HatId);

/// <summary>El equipo de la cuenta (tabla <c>teams</c>) con el papel que tiene en él.</summary>
public sealed record TeamRow(Guid Id, string Name, string Icon, string Color, string Role);

/// <summary>Una persona del equipo (tabla <c>team_members</c>).</summary>
public sealed record TeamMemberRow(Guid UserId, string Name, string AvatarUrl, string Role);

/// <summary>Una tarea del tablero del equipo (tabla <c>team_tasks</c>).</summary>
public sealed record TeamTaskRow(Guid Id, string Title, string Notes, DateTimeOffset? DueDate, Guid? AssigneeId, bool Done);
