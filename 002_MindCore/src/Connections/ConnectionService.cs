namespace Mind.Core.Connections;

/// <summary>Cómo se conecta un servicio.</summary>
public enum ConnectionAuth
{
    DeviceCode,
    AuthorizationCode,
    ApiKey,
}

/// <summary>Una cosa que Mind sabe hacer con un servicio.</summary>
public sealed record ConnectionAction(string Id, string Name, string Description);

/// <summary>Las credenciales de aplicación de un servicio.</summary>
public sealed record ConnectionClient(string? ClientId, string? ClientSecret);

/// <summary>Una conexión hecha: el acceso a un servicio y cuándo caduca.</summary>
public sealed record ConnectionAccount(string ServiceId, string Label, string AccessToken, DateTimeOffset ConnectedAt)
{
    public string? RefreshToken { get; init; }

    public DateTimeOffset? ExpiresAt { get; init; }

    public string? Scopes { get; init; }
}

/// <summary>Un servicio al que Mind sabe llegar, con las direcciones de su OAuth.</summary>
public sealed class ConnectionService(
    string id,
    string name,
    string blurb,
    string logo,
    ConnectionAuth auth,
    IReadOnlyList<ConnectionAction> actions)
{
    public string Id { get; } = id;

    public string Name { get; } = name;

    public string Blurb { get; } = blurb;

    /// <summary><c>brand:nombre</c> o <c>icon:phosphor</c>.</summary>
    public string Logo { get; } = logo;

    public ConnectionAuth Auth { get; } = auth;

    public IReadOnlyList<ConnectionAction> Actions { get; } = actions;

    public string? DeviceUrl { get; init; }

    public string? AuthorizeUrl { get; init; }

    public string TokenUrl { get; init; } = string.Empty;

    public string Scopes { get; init; } = string.Empty;

    public string? HelpUrl { get; init; }

    public string Setup { get; init; } = string.Empty;

    public bool IsPro { get; init; }

    public bool IsComingSoon { get; init; }

    /// <summary>El texto donde se busca: el nombre, la frase y las acciones.</summary>
    public string SearchText =>
        string.Join(' ', Actions.Select(action => $"{action.Name} {action.Description}").Prepend(Blurb).Prepend(Name));
}
