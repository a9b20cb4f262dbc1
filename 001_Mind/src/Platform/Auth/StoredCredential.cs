namespace Mind.Platform.Auth;

// CONTRACT (issue 7)
public sealed class StoredCredential
{
    public const string GoogleProvider = "google";

    public string Provider { get; set; } = "";
    public string CloudUrl { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public DateTimeOffset ExpiresAtUtc { get; set; }
    public string UserId { get; set; } = "";
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
}
