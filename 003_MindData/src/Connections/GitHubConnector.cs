using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mind.Data.Connections;

/// <summary>
/// Starts a piece of work on GitHub: open a repository, see what is in it
/// and open a new issue.
/// </summary>
/// <remarks>
/// <para>
/// This is the problem it solves: when this assistant is the next screen over,
/// the work that needs opening often starts in a repository. "Open PRs of this
/// repo" should be answered without leaving the app, and "open an issue"
/// should not mean tabbing into a browser.
/// </para>
/// <para>
/// GitHub's issues endpoint also returns pull requests, and this says so
/// rather than guessing. Telling the difference matters, because a pull
/// request arrives with a proposed change attached and wants a review, not a
/// fix.
/// </para>
/// </remarks>
public sealed class GitHubConnector
{
    /// <summary>
    /// The version of the REST API the requests are written against.
    /// </summary>
    private const string ApiVersion = "2022-11-28";
    private const int PageSize = 30;

    private readonly HttpClient http;
    private readonly string api;

    /// <summary>Creates a connector around an HTTP client.</summary>
    /// <param name="http">The HTTP client.</param>
    /// <param name="api">The REST API's address; GitHub's own when not given.</param>
    public GitHubConnector(HttpClient http, Uri? api = null)
    {
        this.http = http;
        this.api = (api?.ToString() ?? "https://api.github.com/").TrimEnd('/');
    }

    /// <summary>
    /// Lists the open items of a repository, newest first.
    /// </summary>
    /// <remarks>
    /// GitHub puts issues and pull requests in the same list, so the caller
    /// asks for one or the other and this keeps whichever was asked for. A
    /// response that parses to nothing yields an empty list.
    /// </remarks>
    /// <param name="token">The bearer token.</param>
    /// <param name="repo">The repository.</param>
    /// <param name="pullRequests">true for pull requests, false for issues.</param>
    /// <param name="ct">Cancelation support.</param>
    /// <returns>The items. Empty when there are none.</returns>
    public async Task<IReadOnlyList<GitHubItem>> OpenItemsAsync(
        string token, GitHubRepo repo, bool pullRequests, CancellationToken ct = default)
    {
        // Escaping keeps an owner or name that contains "/" or "?" inside its own path segment
        // instead of changing the route.
        string url = $"{api}/repos/{Uri.EscapeDataString(repo.Owner)}/" +
                     $"{Uri.EscapeDataString(repo.Name)}/issues?state=open&per_page={PageSize}";
        List<IssueResponse> response = new();
        for (int page = 1; ; page++)
        {
            IssueResponse[] batch = await SendAsync<IssueResponse[]>(
                    HttpMethod.Get, $"{url}&page={page}", token, body: null, ct) ?? Array.Empty<IssueResponse>();
            response.AddRange(batch);
            // A short page is the last one; otherwise pages are read until PageSize items of the
            // asked kind are in.
            if (batch.Length < PageSize || response.Count(i => (i.PullRequest is not null) == pullRequests) >= PageSize)
            {
                break;
            }
        }

        List<GitHubItem> items = new();
        foreach (IssueResponse issue in response)
        {
            // GitHub only sets pull_request on a pull request. That is the one
            // field that tells the two apart, so it decides where the item goes.
            bool isPull = issue.PullRequest is not null;
            if (isPull != pullRequests)
            {
                continue;
            }

            // Missing text becomes empty strings and a missing user becomes "ghost". Labels
            // without a name are dropped, so every label passed on is non-empty.
            items.Add(new GitHubItem(
                issue.Number,
                issue.Title ?? string.Empty,
                issue.User?.Login ?? "ghost",
                issue.HtmlUrl ?? string.Empty,
                isPull,
                (issue.Labels ?? new List<LabelResponse>())
                    .Select(static label => label.Name ?? string.Empty)
                    .Where(static name => name.Length > 0)
                    .ToList()));
        }

        return items;
    }

    /// <summary>
    /// Creates an issue and returns its address.
    /// </summary>
    /// <remarks>
    /// GitHub also answers a refused request worth reading, so that is
    /// translated rather than left as whatever the transport reports when a
    /// status is not success.
    /// </remarks>
    /// <param name="token">The bearer token.</param>
    /// <param name="repo">The repository.</param>
    /// <param name="title">The issue title. Required.</param>
    /// <param name="body">The issue body. May be empty.</param>
    /// <param name="ct">Cancelation support.</param>
    /// <returns>The address of the new issue.</returns>
    public async Task<string> CreateIssueAsync(
        string token, GitHubRepo repo, string title, string body, CancellationToken ct = default)
    {
        string url = $"{api}/repos/{Uri.EscapeDataString(repo.Owner)}/" +
                     $"{Uri.EscapeDataString(repo.Name)}/issues";
        string json = JsonSerializer.Serialize(new { title, body }, Json);

        IssueResponse? response = await SendAsync<IssueResponse>(
            HttpMethod.Post, url, token, json, ct);

        // By this point the issue already exists on GitHub. The exception only reports a missing
        // address, so retrying the call would open a second issue.
        return response?.HtmlUrl
            ?? throw new ConnectionException("GitHub creó el issue pero no devolvió su dirección.", null);
    }

    /// <summary>The login of the token's account, as a readable name.</summary>
    /// <param name="token">The bearer token.</param>
    /// <param name="ct">Cancelation support.</param>
    /// <returns>The login, or "GitHub" when none is readable.</returns>
    public async Task<string> WhoAmIAsync(string token, CancellationToken ct = default)
    {
        UserResponse? response = await SendAsync<UserResponse>(
            HttpMethod.Get, $"{api}/user", token, body: null, ct);
        return response?.Login ?? "GitHub";
    }

    /// <summary>
    /// Renders a list of items as markdown for a document.
    /// </summary>
    /// <remarks>
    /// An empty repository still returns something worth saving, so an empty
    /// result reads as an empty result rather than a blank page.
    /// </remarks>
    /// <param name="repo">The repository.</param>
    /// <param name="items">The items.</param>
    /// <param name="pullRequests">true for pull requests, false for issues.</param>
    /// <returns>The markdown.</returns>
    public static string ToMarkdown(GitHubRepo repo, IReadOnlyList<GitHubItem> items, bool pullRequests)
    {
        StringBuilder md = new();
        md.Append("## ").Append(pullRequests ? "Pull requests abiertos" : "Issues abiertos")
          .Append(" · ").AppendLine(repo.ToString());
        md.AppendLine();

        // The heading is still written for an empty list, so the saved document names the
        // repository and says that nothing is open.
        if (items.Count == 0)
        {
            md.AppendLine(pullRequests ? "No hay ningún pull request abierto." : "No hay ningún issue abierto.");
            return md.ToString();
        }

        foreach (GitHubItem item in items)
        {
            // Invariant culture keeps the rendering of the number independent of the user's
            // regional settings.
            md.Append("- [ ] [#").Append(item.Number.ToString(System.Globalization.CultureInfo.InvariantCulture))
              .Append(' ').Append(item.Title).Append("](").Append(item.Url).Append(") · ").Append(item.Author);
            // The separator is only written when labels exist, so a line never ends in a dangling
            // " · ".
            if (item.Labels.Count > 0)
            {
                md.Append(" · ").Append(string.Join(", ", item.Labels));
            }
            md.AppendLine();
        }

        return md.ToString();
    }

    private async Task<T?> SendAsync<T>(
        HttpMethod method, string url, string token, string? body, CancellationToken ct)
        where T : class
    {
        using HttpRequestMessage request = new(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        // GitHub rejects requests without a User-Agent, and the version header
        // is what keeps the response shape from changing underneath this.
        request.Headers.Add("X-GitHub-Api-Version", ApiVersion);
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("MindByObmetro", "1.0"));

        if (body is not null)
        {
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }

        HttpResponseMessage response;
        try
        {
            // Only HttpRequestException is translated. A cancellation of ct, or an HttpClient
            // timeout, reaches the caller as its own exception, unwrapped.
            response = await http.SendAsync(request, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new ConnectionException("No se pudo contactar con GitHub. Comprueba tu conexión.", ex);
        }

        // The response is disposed when this block ends, so the body has to be read inside it.
        using (response)
        {
            // The status is checked before the body is read, so the body of a refused request is
            // never parsed into T.
            if (!response.IsSuccessStatusCode)
            {
                throw Explain(response.StatusCode);
            }

            // A body that is the JSON literal null yields null here. Each caller supplies its own
            // fallback for that case.
            return await response.Content.ReadFromJsonAsync<T>(Json, ct);
        }
    }

    /// <summary>Turns a refused status into something worth showing.</summary>
    private static ConnectionException Explain(System.Net.HttpStatusCode status)
    {
        // GitHub uses 403 both for missing permission and for hitting the rate limit, and the
        // status alone cannot tell them apart. The message therefore names both.
        return status switch
        {
            System.Net.HttpStatusCode.Unauthorized =>
                new ConnectionException("GitHub rechazó el acceso. Vuelve a conectar la cuenta.", null),
            System.Net.HttpStatusCode.Forbidden =>
                new ConnectionException("Tu cuenta de GitHub no tiene permiso para esto, o llegaste al límite de peticiones.", null),
            System.Net.HttpStatusCode.NotFound =>
                new ConnectionException("No se encontró ese repositorio. Comprueba el nombre y si tu cuenta puede verlo.", null),
            _ => new ConnectionException($"GitHub respondió con un error ({(int)status}).", null)
        };
    }

    /// <summary>
    /// Web defaults match property names case-insensitively and write camelCase. That lets Number,
    /// Title, User and Labels bind without attributes, and it makes the anonymous issue payload
    /// serialize as "title" and "body". Snake_case names such as html_url still need
    /// JsonPropertyName.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record IssueResponse
    {
        public int Number { get; init; }

        public string? Title { get; init; }

        [JsonPropertyName("html_url")]
        public string? HtmlUrl { get; init; }

        public UserResponse? User { get; init; }

        public List<LabelResponse>? Labels { get; init; }

        [JsonPropertyName("pull_request")]
        public JsonElement? PullRequest { get; init; }
    }

    private sealed record UserResponse(
        [property: JsonPropertyName("login")] string? Login);

    private sealed record LabelResponse(
        [property: JsonPropertyName("name")] string? Name);
}
