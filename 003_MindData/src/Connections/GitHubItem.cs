/*
 * Carries GitHub issue or pull request fields, and a repository owner/name pair that Parse reads
 * from a URL, a github.com path or bare owner/name text.
 */
namespace Mind.Data.Connections;

public sealed record GitHubItem(
    int Number,
    string Title,
    string Author,
    string Url,
    bool IsPullRequest,
    IReadOnlyList<string> Labels);

public sealed record GitHubRepo(string Owner, string Name)
{
    public override string ToString() => $"{Owner}/{Name}";

    public static GitHubRepo? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var s = text.Trim();
        if (s.StartsWith("http", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(s, UriKind.Absolute, out var uri))
        {
            s = uri.AbsolutePath.Trim('/');
        }
        else if (s.StartsWith("github.com/", StringComparison.OrdinalIgnoreCase) || s.StartsWith("www.github.com/", StringComparison.OrdinalIgnoreCase))
        {
            s = s[(s.IndexOf('/') + 1)..];
        }
        var parts = s.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Fewer than two segments yields null.
        return parts.Length >= 2 ? new GitHubRepo(parts[0], parts[1]) : null;
    }
}
