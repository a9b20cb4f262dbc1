using Mind.Core.Connections;

namespace Mind.Platform;

/// <summary>
/// Dónde están GitHub (sus páginas de OAuth) y su API: las direcciones del catálogo, o las de las variables
/// <c>MIND_GITHUB_URL</c> y <c>MIND_GITHUB_API_URL</c> cuando están puestas (p. ej. el sustituto de la nube).
/// </summary>
public sealed record GitHubAddresses(Uri Site, Uri Api)
{
    private const string CatalogSite = "https://github.com/";

    public static GitHubAddresses FromEnvironment() => new(
        new Uri(Environment.GetEnvironmentVariable("MIND_GITHUB_URL") is { Length: > 0 } site ? site : CatalogSite),
        new Uri(Environment.GetEnvironmentVariable("MIND_GITHUB_API_URL") is { Length: > 0 } api ? api : "https://api.github.com/"));

    /// <summary>GitHub with its OAuth addresses moved to <see cref="Site"/>; any other service as it is.</summary>
    public ConnectionService Apply(ConnectionService service)
    {
        if (service.Id != ConnectionCatalog.GitHub.Id || Site.AbsoluteUri == CatalogSite) return service;
        return new ConnectionService(service.Id, service.Name, service.Blurb, service.Logo, service.Auth, service.Actions)
        {
            DeviceUrl = Move(service.DeviceUrl),
            AuthorizeUrl = Move(service.AuthorizeUrl),
            TokenUrl = Move(service.TokenUrl)!,
            Scopes = service.Scopes,
            HelpUrl = service.HelpUrl,
            Setup = service.Setup,
            IsPro = service.IsPro,
            IsComingSoon = service.IsComingSoon,
        };
    }

    private string? Move(string? url) =>
        url?.StartsWith(CatalogSite, StringComparison.Ordinal) == true ? new Uri(Site, url[CatalogSite.Length..]).AbsoluteUri : url;
}
