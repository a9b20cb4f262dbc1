using System.Text.RegularExpressions;
using Mind.Core.Connections;
using Mind.Core.Editor;
using Mind.Core.Pages;
using Mind.Data.Connections;

namespace Mind.Platform;

/// <summary>
/// Las acciones de GitHub sobre la página abierta: traer sus issues o sus pull requests abiertos a la página
/// (<c>github.issues</c>, <c>github.pulls</c>) y hacer de la página un issue (<c>github.create</c>). El repositorio
/// es el que nombra la página, con una dirección de GitHub o como <c>dueño/nombre</c> en una línea.
/// </summary>
public sealed partial class ConnectionActions(ConnectionStore store, GitHubConnector github, PageService pages)
{
    /// <summary>Runs the action on the page and returns the message for the window.</summary>
    public async Task<string> RunAsync(string key, Guid pageId, CancellationToken ct = default)
    {
        if (key is not ("github.issues" or "github.pulls" or "github.create")) return $"Mind aún no sabe hacer «{key}».";
        var page = await pages.GetAsync(pageId, ct) ?? throw new InvalidOperationException("La página no existe.");
        if (RepositoryOf(page) is not { } repo)
            return "La página no nombra ningún repositorio: escribe su dirección de GitHub o dueño/nombre.";
        if (store.Get(ConnectionCatalog.GitHub.Id)?.AccessToken is not { Length: > 0 } token)
            return "Conecta GitHub primero.";

        if (key == "github.create")
        {
            var url = await github.CreateIssueAsync(token, repo, page.Outline.DisplayTitle, page.ContentText, ct);
            return $"Issue creado en {repo}: {url}";
        }

        var pulls = key == "github.pulls";
        var items = await github.OpenItemsAsync(token, repo, pulls, ct);
        var markdown = GitHubConnector.ToMarkdown(repo, items, pulls);
        var (json, text) = NoteContent.Apply(page.ContentJson, page.ContentText, markdown, NoteApplyMode.Append);
        await pages.UpdateContentAsync(page.Id, json, text, ct);
        return $"{(pulls ? "Pull requests" : "Issues")} abiertos de {repo} en la página: {items.Count}.";
    }

    /// <summary>A GitHub address anywhere in the title or the body first, else a line that is only owner/name.</summary>
    private static GitHubRepo? RepositoryOf(Page page)
    {
        var text = $"{page.Title}\n{NoteContent.Markdown(page.ContentJson)}";
        var match = Address().Match(text) is { Success: true } address ? address : OwnerAndName().Match(text);
        return match.Success ? GitHubRepo.Parse(match.Value) : null;
    }

    [GeneratedRegex(@"(?:https?://)?(?:www\.)?github\.com/[\w.-]+/[\w.-]*[\w-]", RegexOptions.IgnoreCase)]
    private static partial Regex Address();

    [GeneratedRegex(@"^[ \t]*[\w.-]+/[\w.-]+[ \t]*$", RegexOptions.Multiline)]
    private static partial Regex OwnerAndName();
}
