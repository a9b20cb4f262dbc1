/*
 * Reads the signed-in account's profile and team data from the Nube's REST tables and turns each
 * JSON row into a record. The profile and team lookups take the user id from the current session.
 * The team lookup is two queries: first the membership row, then the team by that row's id.
 * Members and tasks are fetched by a team id the caller passes. Text columns that are null,
 * missing or not strings are read as empty strings by Text.
 */
using System.Text.Json;

namespace Mind.Data.Cloud;

/// <summary>Lo que leen de la Nube los ajustes (el perfil) y la sección de equipos (el equipo, su gente y sus tareas).</summary>
public sealed partial class SupabaseSyncRemote
{
    /// <summary>The signed-in user's profile; a blank one with the session's name until the row exists.</summary>
    public async Task<ProfileRow> GetProfileAsync(CancellationToken ct = default)
    {
        // The session's user id filters the query down to the signed-in account's own row.
        AuthSession session = await sessions.GetValidSessionAsync(false, ct);
        using JsonDocument doc = await SendJsonAsync(HttpMethod.Get,
            $"rest/v1/profiles?select=id,name,bio,avatar_url,status,hat_id&id=eq.{session.UserId:D}", null, ct);
        // Only the first row is used. With no row, a blank profile is returned with the session
        // name (or empty) and no hat. A hat_id that is JSON null becomes null rather than an empty
        // string.
        return doc.RootElement.EnumerateArray().Select(p => new ProfileRow(
                   p.GetProperty("id").GetGuid(), Text(p, "name"), Text(p, "bio"), Text(p, "avatar_url"), Text(p, "status"),
                   p.TryGetProperty("hat_id", out JsonElement hat) && hat.ValueKind == JsonValueKind.String ? hat.GetString() : null))
                   .FirstOrDefault()
               ?? new ProfileRow(session.UserId, session.Name ?? string.Empty, string.Empty, string.Empty, string.Empty, null);
    }

    /// <summary>The signed-in user's team, or null without one.</summary>
    public async Task<TeamRow?> GetTeamAsync(CancellationToken ct = default)
    {
        AuthSession session = await sessions.GetValidSessionAsync(false, ct);
        using JsonDocument membership = await SendJsonAsync(HttpMethod.Get,
            $"rest/v1/team_members?select=team_id,role&user_id=eq.{session.UserId:D}", null, ct);
        // Only the first membership row counts. An empty array means the account has no team, so
        // the method returns null.
        if (membership.RootElement.EnumerateArray().FirstOrDefault() is not { ValueKind: JsonValueKind.Object } member)
        {
            return null;
        }

        Guid teamId = member.GetProperty("team_id").GetGuid();
        using JsonDocument team = await SendJsonAsync(HttpMethod.Get,
            $"rest/v1/teams?select=id,name,icon,color&id=eq.{teamId:D}", null, ct);
        // The role comes from the membership row, not from the teams row. If the teams query finds
        // nothing, the result is still null.
        return team.RootElement.EnumerateArray()
            .Select(t => new TeamRow(teamId, Text(t, "name"), Text(t, "icon"), Text(t, "color"), Text(member, "role")))
            .FirstOrDefault();
    }

    public async Task<IReadOnlyList<TeamMemberRow>> ListTeamMembersAsync(Guid teamId, CancellationToken ct = default)
    {
        using JsonDocument doc = await SendJsonAsync(HttpMethod.Get,
            $"rest/v1/team_members?select=user_id,name,avatar_url,role&team_id=eq.{teamId:D}&order=created_at.asc", null, ct);
        // The query asks for created_at ascending, so rows come oldest first.
        return doc.RootElement.EnumerateArray().Select(m => new TeamMemberRow(
            m.GetProperty("user_id").GetGuid(), Text(m, "name"), Text(m, "avatar_url"), Text(m, "role"))).ToList();
    }

    public async Task<IReadOnlyList<TeamTaskRow>> ListTeamTasksAsync(Guid teamId, CancellationToken ct = default)
    {
        using JsonDocument doc = await SendJsonAsync(HttpMethod.Get,
            $"rest/v1/team_tasks?select=id,title,notes,due_date,assignee_id,done&team_id=eq.{teamId:D}&order=created_at.asc", null, ct);
        // The assignee stays null unless the column is a string. Done is true only for a JSON
        // true, so null or a missing value reads as not done.
        return doc.RootElement.EnumerateArray().Select(t => new TeamTaskRow(
            t.GetProperty("id").GetGuid(), Text(t, "title"), Text(t, "notes"), ReadDate(t, "due_date"),
            t.TryGetProperty("assignee_id", out JsonElement assignee) && assignee.ValueKind == JsonValueKind.String ? assignee.GetGuid() : null,
            t.TryGetProperty("done", out JsonElement done) && done.ValueKind == JsonValueKind.True)).ToList();
    }

    /// <summary>A text column, empty when it is null or missing.</summary>
    private static string Text(JsonElement row, string property) =>
        row.TryGetProperty(property, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : string.Empty;
}
