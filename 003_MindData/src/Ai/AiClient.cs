using Mind.Data.Cloud;

namespace Mind.Data.Ai;

// CONTRACT (issue 8): signatures fixed; bodies to be written.
public sealed record AiTurn(string Role, string Text)
{
    public const string User = "user";
    public const string Assistant = "assistant";
}

/// <summary>A refused or failed model call, with a message the panel can show.</summary>
public sealed class AiException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// The model client: the site's /api/ai with the signed-in session (tokens recorded after), or the user's own
/// Claude key (ownKey) when there is one and the call is not cloudOnly.
/// </summary>
public sealed class AiClient(HttpClient http, Uri siteUrl, Uri modelApiUrl, SessionManager sessions, SupabaseSyncRemote remote, Func<string?> ownKey)
{
    public IAsyncEnumerable<string> StreamAsync(string system, IReadOnlyList<AiTurn> turns, bool cloudOnly, CancellationToken ct = default) => throw new NotImplementedException();

    public Task<AiQuota> GetQuotaAsync(CancellationToken ct = default) => throw new NotImplementedException();

    /// <summary>One call to the model API with this key; throws AiException when it is refused.</summary>
    public Task CheckKeyAsync(string apiKey, CancellationToken ct = default) => throw new NotImplementedException();
}
