using Mind.Core.Pages;
using Mind.Data.Connections;

namespace Mind.Platform;

// CONTRACT (issue 9): github.issues, github.pulls, github.create on the open page.
public sealed class ConnectionActions(ConnectionStore store, GitHubConnector github, PageService pages)
{
    /// <summary>Runs the action on the page and returns the message for the window.</summary>
    public Task<string> RunAsync(string key, Guid pageId, CancellationToken ct = default) => throw new NotImplementedException();
}
