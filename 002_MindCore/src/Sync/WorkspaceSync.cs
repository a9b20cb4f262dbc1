using Mind.Core.Settings;

namespace Mind.Core.Sync;

/// <summary>Cuánto falta por llevar al otro lado la lista de cuadernos.</summary>
/// <param name="Merged">
/// Lista de cuadernos para este equipo: la del servidor, con nombre al día,
/// más los que este equipo trae pendientes de subir.
/// </param>
/// <param name="ToCreateOnServer">A registrar en el servidor antes de subir sus páginas.</param>
/// <param name="ToRemoveLocally">Cuadernos borrados en el servidor que este equipo debe retirar.</param>
public sealed record WorkspacePlan(
    AppSettings Merged,
    IReadOnlyList<RemoteWorkspace> ToCreateOnServer,
    IReadOnlyList<WorkspaceInfo> ToRemoveLocally);

/// <summary>
/// Merge puro de la lista de cuadernos entre este equipo y el servidor. Las
/// páginas no entran: van por la sincronización normal, que ya resuelve los
/// conflictos — esto solo mantiene al día el índice y las marcas de borrado.
/// </summary>
/// <remarks>
/// El nombre del servidor manda solo cuando el cuaderno no tiene cambios
/// pendientes de subir; si este equipo lo renombró a oscuras, gana su
/// nombre y se re-sube.
/// </remarks>
public static class WorkspaceSync
{
    public static WorkspacePlan Plan(
        AppSettings settings, IReadOnlyList<RemoteWorkspace> remote, DateTimeOffset now)
    {
        // ToDictionary throws if the server list repeats an id.
        var remoteById = remote.ToDictionary(w => w.Id);
        var pending = settings.PendingWorkspaceIds.ToHashSet();
        var removed = settings.RemovedWorkspaceIds.ToHashSet();
        var toCreate = new List<RemoteWorkspace>();
        var toRemoveLocally = new List<WorkspaceInfo>();
        var local = new List<WorkspaceInfo>();

        foreach (WorkspaceInfo w in settings.Workspaces)
        {
            remoteById.TryGetValue(w.Id, out RemoteWorkspace? onServer);
            // A server deletion wins unless this device has pending changes for the notebook. In
            // that case it falls through and is uploaded again, which undoes the deletion.
            if (onServer?.DeletedAt is not null && !pending.Contains(w.Id))
            {
                // Lo borró otro equipo: se va de este también. Gana.
                toRemoveLocally.Add(w);
                continue;
            }
            if (onServer is null || pending.Contains(w.Id))
            {
                // Nuevo, o renombrado a oscuras: lo que manda es este equipo.
                toCreate.Add(new RemoteWorkspace(w.Id, w.Name, null));
                local.Add(w);
                continue;
            }
            // Existe en el servidor y no tiene nada pendiente aquí: su nombre manda.
            local.Add(w with { Name = onServer.Name });
        }

        // Borrados aquí todavía pendientes, pero ya en el servidor.
        foreach (Guid id in removed.Where(remoteById.ContainsKey)
            .Where(id => remoteById[id].DeletedAt is null))
        {
            // A local deletion the server hasn't seen is uploaded as a tombstone stamped with now.
            // Notebooks the server already has as deleted are left alone.
            toCreate.Add(remoteById[id] with { DeletedAt = now });
        }

        // Lo que hay en el servidor y este equipo aún no conoce: al panel,
        // como nuevos. Los que este equipo borró no vuelven.
        var knownIds = settings.Workspaces.Select(w => w.Id).ToHashSet();
        foreach (RemoteWorkspace w in remote.Where(
            w => w.DeletedAt is null && !knownIds.Contains(w.Id) && !removed.Contains(w.Id)))
        {
            // The cap applies only to notebooks discovered on the server. Local notebooks already
            // past MaxWorkspaces are kept.
            if (local.Count >= Workspaces.MaxWorkspaces)
            {
                break;
            }
            // The file name comes from the id in "N" format, for example 32 hex digits followed by
            // ".mind".
            local.Add(new WorkspaceInfo(w.Id, w.Name, $"{w.Id:N}.mind"));
        }

        // Si este equipo se queda sin nada, el primero de los borrados en el
        // servidor vuelve y se re-sube: un panel vacío no tiene salida.
        if (local.Count == 0 && toRemoveLocally.Count > 0)
        {
            local.Add(toRemoveLocally[0]);
            toCreate.Add(new RemoteWorkspace(toRemoveLocally[0].Id, toRemoveLocally[0].Name, null));
            toRemoveLocally.RemoveAt(0);
        }

        // If the previously active notebook is gone, the first one in the merged list becomes
        // active; an empty list leaves none.
        Guid? active = local.Any(w => w.Id == settings.ActiveWorkspaceId)
            ? settings.ActiveWorkspaceId
            : local.FirstOrDefault()?.Id;
        AppSettings merged = settings with
        {
            Workspaces = local,
            ActiveWorkspaceId = active,
            // Las pestañas solo valen si el cuaderno activo sigue igual; tras
            // un merge que cambió de activo, se limpian.
            OpenTabs = active == settings.ActiveWorkspaceId
                ? settings.OpenTabs
                : Array.Empty<Guid>(),
            ActiveTab = active == settings.ActiveWorkspaceId
                ? settings.ActiveTab
                : null,
        };
        return new WorkspacePlan(merged, toCreate, toRemoveLocally);
    }

    /// <summary>
    /// Quita de las marcas pendientes y de borrado lo que acaba de subirse
    /// al servidor.
    /// </summary>
    public static AppSettings MarkUploaded(AppSettings settings, IReadOnlyList<RemoteWorkspace> uploaded)
    {
        // Both pending and removed marks are cleared for every uploaded id, whether it was
        // uploaded live or as a tombstone.
        var ids = uploaded.Select(w => w.Id).ToHashSet();
        return settings with
        {
            PendingWorkspaceIds = settings.PendingWorkspaceIds.Where(id => !ids.Contains(id)).ToList(),
            RemovedWorkspaceIds = settings.RemovedWorkspaceIds.Where(id => !ids.Contains(id)).ToList(),
        };
    }
}
