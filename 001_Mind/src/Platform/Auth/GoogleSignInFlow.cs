namespace Mind.Platform.Auth;

// CONTRACT (issue 7)
public sealed record GoogleToken(string AccessToken, DateTimeOffset ExpiresAtUtc, string UserId, string Email, string Name, string Role);

public sealed class GoogleSignInFlow(string cloudUrl, Action<string>? openBrowser = null)
{
    /// <summary>Throws OperationCanceledException when cancelled or timed out.</summary>
    public Task<GoogleToken> SignInAsync(CancellationToken ct = default) => throw new NotImplementedException();
}
