using Mind.Core.Pages;

namespace Mind.Core.Sync;

/// <summary>
/// Sincronización incremental de páginas entre la BD local y el servidor.
/// Protocolo: primero envía los cambios locales pendientes y después pide
/// los remotos posteriores al último cursor visto. Ante cambios simultáneos,
/// gana el más reciente y la otra versión se conserva como copia con
/// sufijo <see cref="ConflictSuffix"/> — nunca se descarta nada en silencio.
/// </summary>
public sealed class SyncEngine
{
    /// <summary>Sufijo que marca la copia conservada ante un conflicto.</summary>
    public const string ConflictSuffix = " (copia en conflicto)";

    private const int BatchSize = 100;

    private const int TitleMaxLength = 200;

    private readonly ISyncLocalStore local;
    private readonly ISyncRemote remote;
    private readonly TimeProvider clock;

    public SyncEngine(ISyncLocalStore local, ISyncRemote remote, TimeProvider clock)
    {
        this.local = local;
        this.remote = remote;
        this.clock = clock;
    }

    public async Task<SyncReport> SyncAsync(Guid workspaceId, CancellationToken ct = default)
    {
        int pushed = await PushAsync(workspaceId, ct);

        var changed = new List<Guid>();
        var (pulled, conflicts) = await PullAsync(workspaceId, changed, ct);

        // Lo que llegó del servidor versionado por encima puede haber dejado
        // una página local sin sincronizar (conflictos): se vuelve a empujar.
        if (conflicts > 0)
        {
            // The second push sends the conflict copies and the re-versioned local pages that
            // ApplyAsync just saved, so they reach the server in this same sync.
            pushed += await PushAsync(workspaceId, ct);
        }

        return new SyncReport(pushed, pulled, conflicts, changed);
    }

    /// <summary>Empuja las páginas sucias en lotes y marca las aceptadas.</summary>
    private async Task<int> PushAsync(Guid workspaceId, CancellationToken ct)
    {
        IReadOnlyList<SyncedPage> dirty = await local.ListDirtyAsync(ct);
        int accepted = 0;

        foreach (SyncedPage[] batch in dirty.Chunk(BatchSize))
        {
            IReadOnlyList<PushResult> results = await remote.PushPagesAsync(
                batch.Select(p => new PagePush(p.Page, workspaceId, p.SyncedVersion)).ToList(), ct);

            // This captures the version that was actually sent. MarkSyncedAsync then records that
            // version rather than whatever the page holds by the time the response arrives.
            var versions = batch.ToDictionary(p => p.Page.Id, p => p.Page.Version);
            // Only accepted results whose id belongs to this batch are marked. Any other page
            // stays dirty and is pushed again on a later sync.
            foreach (PushResult r in results.Where(r => r.Status == PushStatus.Accepted && versions.ContainsKey(r.PageId)))
            {
                await local.MarkSyncedAsync(r.PageId, versions[r.PageId], ct);
                accepted++;
            }
        }
        return accepted;
    }

    /// <summary>Descarga los cambios remotos posteriores al cursor y los aplica.</summary>
    private async Task<(int Pulled, int Conflicts)> PullAsync(
        Guid workspaceId, List<Guid> changed, CancellationToken ct)
    {
        int pulled = 0;
        int conflicts = 0;
        DateTimeOffset? cursor = await local.GetCursorAsync(ct);

        while (true)
        {
            IReadOnlyList<RemotePage> batch = await remote.PullPagesAsync(workspaceId, cursor, BatchSize, ct);
            if (batch.Count == 0)
            {
                break;
            }

            foreach (RemotePage incoming in batch)
            {
                ApplyOutcome outcome = await ApplyAsync(incoming.Page, ct);
                if (outcome != ApplyOutcome.Skipped)
                {
                    pulled++;
                    changed.Add(incoming.Page.Id);
                    if (outcome == ApplyOutcome.Conflict)
                    {
                        conflicts++;
                    }
                }
            }

            // El pull avanza por server_updated_at: el cursor pasa a la fecha
            // más alta del lote recibido.
            cursor = batch.Max(p => p.ServerUpdatedAt);
            // The cursor is saved after every batch, so a cancelled or failed pull resumes after
            // the last fully applied batch instead of starting over.
            await local.SetCursorAsync(cursor.Value, ct);

            // A batch shorter than BatchSize means the server has nothing newer. An exactly full
            // last batch costs one extra request that comes back empty.
            if (batch.Count < BatchSize)
            {
                break;
            }
        }

        return (pulled, conflicts);
    }

    /// <summary>Aplica una página remota sobre la copia local respetando cambios locales.</summary>
    private async Task<ApplyOutcome> ApplyAsync(Page incoming, CancellationToken ct)
    {
        SyncedPage? current = await local.GetSyncedAsync(incoming.Id, ct);

        // Ya refleja esa versión: nada que hacer.
        if (current is not null && incoming.Version == current.SyncedVersion)
        {
            return ApplyOutcome.Skipped;
        }
        // With no unsent local edits, the remote version simply overwrites the local one.
        if (current is null || !current.IsDirty)
        {
            await local.ApplyRemoteAsync(incoming, ct);
            return ApplyOutcome.Applied;
        }

        // Cambio simultáneo: el más reciente gana; la otra versión se conserva.
        if (incoming.UpdatedAt > current.Page.UpdatedAt)
        {
            await local.SaveLocalAsync(ConflictCopy(current.Page), ct); // versión propia → copia
            await local.ApplyRemoteAsync(incoming, ct);                 // gana la remota
        }
        else
        {
            await local.SaveLocalAsync(ConflictCopy(incoming), ct);     // versión remota → copia
            await local.ApplyRemoteAsync(incoming, ct);
            // Conserva la nuestra como versión siguiente, aún sin sincronizar.
            await local.SaveLocalAsync(current.Page with { Version = incoming.Version + 1 }, ct);
        }
        return ApplyOutcome.Conflict;
    }

    /// <summary>Copia de conflicto: página nueva con título marcado e id propio.</summary>
    private Page ConflictCopy(Page page)
    {
        string title = string.IsNullOrWhiteSpace(page.Title) ? "Sin título" : page.Title;
        // With the 21-character suffix, max is 179. A 250-character title is cut to 179
        // characters, and with the suffix the result is exactly 200.
        int max = TitleMaxLength - ConflictSuffix.Length;
        DateTimeOffset now = clock.GetUtcNow();
        // The new id and version 1 make the copy a separate page, so saving it never overwrites
        // the original.
        return page with
        {
            Id = Guid.NewGuid(),
            Title = (title.Length > max ? title[..max] : title) + ConflictSuffix,
            IsFavorite = false,
            Version = 1,
            CreatedAt = now,
            UpdatedAt = now,
        };
    }

    private enum ApplyOutcome { Skipped, Applied, Conflict }
}
