using Mind.Core.Pages;

namespace Mind.Core.Sync;

/// <summary>Un espacio tal como está en la nube; <c>DeletedAt</c> es su lápida.</summary>
public sealed record RemoteWorkspace(Guid Id, string Name, DateTimeOffset? DeletedAt);

/// <summary>Una página local con la versión que la nube ya tiene.</summary>
public sealed record SyncedPage(Page Page, long SyncedVersion)
{
    /// <summary>Si tiene cambios que la nube no ha visto.</summary>
    public bool IsDirty => Page.Version != SyncedVersion;
}

/// <summary>Una página que se sube, con la versión de la nube sobre la que se cambió.</summary>
public sealed record PagePush(Page Page, Guid WorkspaceId, long BaseVersion);

/// <summary>Lo que la nube respondió a una página subida.</summary>
public sealed record PushResult(Guid PageId, PushStatus Status);

public enum PushStatus
{
    /// <summary>La nube la guardó.</summary>
    Accepted,

    /// <summary>Otro equipo la cambió antes.</summary>
    Conflict,
}

/// <summary>Una página bajada de la nube, con el momento en que la nube la guardó.</summary>
public sealed record RemotePage(Page Page, Guid WorkspaceId, DateTimeOffset ServerUpdatedAt);

/// <summary>Lo que hizo una sincronización.</summary>
public sealed record SyncReport(int Pushed, int Pulled, int Conflicts, IReadOnlyList<Guid> Changed);

/// <summary>La nube donde se sincronizan las páginas.</summary>
public interface ISyncRemote
{
    Task<IReadOnlyList<PushResult>> PushPagesAsync(IReadOnlyList<PagePush> pages, CancellationToken ct = default);

    /// <summary>Las guardadas después de <paramref name="since"/>, de la más antigua a la más nueva.</summary>
    Task<IReadOnlyList<RemotePage>> PullPagesAsync(Guid workspaceId, DateTimeOffset? since, int limit, CancellationToken ct = default);
}

/// <summary>Lo que la sincronización necesita del almacén local.</summary>
public interface ISyncLocalStore
{
    Task<IReadOnlyList<SyncedPage>> ListDirtyAsync(CancellationToken ct = default);

    Task<SyncedPage?> GetSyncedAsync(Guid id, CancellationToken ct = default);

    Task MarkSyncedAsync(Guid id, long version, CancellationToken ct = default);

    /// <summary>Guarda lo que vino de la nube y lo da por sincronizado.</summary>
    Task ApplyRemoteAsync(Page page, CancellationToken ct = default);

    /// <summary>Guarda y la deja pendiente de subir.</summary>
    Task SaveLocalAsync(Page page, CancellationToken ct = default);

    Task<DateTimeOffset?> GetCursorAsync(CancellationToken ct = default);

    Task SetCursorAsync(DateTimeOffset cursor, CancellationToken ct = default);
}
