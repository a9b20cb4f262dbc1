using System;
using System.IO;
using System.Linq;

namespace Mind.Core.Settings;

/// <summary>
/// Espacios de la app: cada uno tiene su propio archivo .mind y sus propias
/// pestañas abiertas.
/// </summary>
public static class Workspaces
{
    /// <summary>Espacio que creamos la primera vez.</summary>
    public const string DefaultName = "Personal";
    /// <summary>
    /// Only the first workspace created by EnsureDefault uses this fixed name; later ones are named
    /// after their id.
    /// </summary>
    public const string DefaultFileName = "personal.mind";

    /// <summary>Margen de nombre: uno demasiado largo se recorta.</summary>
    public const int MaxNameLength = 60;

    /// <summary>Límite razonable para no liarnos.</summary>
    public const int MaxWorkspaces = 20;

    /// <summary>
    /// La app siempre tiene espacios y uno activo. También asegura la identidad de
    /// este equipo.
    /// </summary>
    public static AppSettings EnsureDefault(AppSettings settings)
    {
        // Entries with an empty id or an unsafe file name are dropped, and for repeated ids only
        // the first is kept.
        var list = settings.Workspaces
            .Where(w => w.Id != Guid.Empty && IsSafeFileName(w.FileName))
            .DistinctBy(w => w.Id).ToList();

        // An empty or fully filtered list gets a fresh default, so the list is never empty
        // afterwards.
        if (list.Count == 0) list.Add(new WorkspaceInfo(Guid.NewGuid(), DefaultName, DefaultFileName));

        // An active id that no longer matches a kept workspace falls back to the first one.
        var active = list.Any(w => w.Id == settings.ActiveWorkspaceId)
            ? settings.ActiveWorkspaceId : list[0].Id;

        // The device id is created once and then kept, because a non-empty id passes through
        // unchanged.
        var device = settings.DeviceId == Guid.Empty ? Guid.NewGuid() : settings.DeviceId;

        return settings with { Workspaces = list, ActiveWorkspaceId = active, DeviceId = device };
    }

    public static (AppSettings Settings, WorkspaceInfo Workspace) Add(AppSettings settings, string name)
    {
        // The count is checked before anything is added, so the list can reach MaxWorkspaces and
        // no further.
        if (settings.Workspaces.Count >= MaxWorkspaces)
            throw new InvalidOperationException($"Puedes tener hasta {MaxWorkspaces} espacios.");

        var id = Guid.NewGuid();
        // The file name comes from the id in N format (32 hex digits plus ".mind"), so it always
        // passes IsSafeFileName whatever the display name is.
        var w = new WorkspaceInfo(id, NormalizeName(name), $"{id:N}.mind");

        var next = settings with
        {
            Workspaces = settings.Workspaces.Append(w).ToArray(),
            PendingWorkspaceIds = settings.PendingWorkspaceIds.Append(id).ToArray(),
        };
        return (next, w);
    }

    public static AppSettings Rename(AppSettings settings, Guid id, string name)
    {
        // Require throws on an unknown id before any change is made, so a failed call leaves the
        // settings as they were.
        Require(settings, id);
        return settings with
        {
            Workspaces = settings.Workspaces
                .Select(w => w.Id == id ? w with { Name = NormalizeName(name) } : w).ToList(),
            PendingWorkspaceIds = settings.PendingWorkspaceIds.Append(id).Distinct().ToList(),
        };
    }

    /// <summary>
    /// Borra el espacio, cierra las pestañas si era el activo y lo apunta entre los borrados.
    /// </summary>
    public static (AppSettings Settings, WorkspaceInfo Removed) Remove(AppSettings settings, Guid id)
    {
        var removed = Require(settings, id);
        // Removing the last workspace would leave none active, so it is refused.
        if (settings.Workspaces.Count == 1)
            throw new InvalidOperationException("Necesitas al menos un espacio.");

        var left = settings.Workspaces.Where(w => w.Id != id).ToList();
        // left is not empty here, because at least two workspaces existed before the removal.
        var active = settings.ActiveWorkspaceId == id ? left[0].Id : settings.ActiveWorkspaceId;

        var next = settings with
        {
            Workspaces = left,
            ActiveWorkspaceId = active,
            OpenTabs = active == settings.ActiveWorkspaceId ? settings.OpenTabs : Array.Empty<Guid>(),
            ActiveTab = active == settings.ActiveWorkspaceId ? settings.ActiveTab : null,
            PendingWorkspaceIds = settings.PendingWorkspaceIds.Where(p => p != id).ToList(),
            RemovedWorkspaceIds = settings.RemovedWorkspaceIds.Append(id).Distinct().ToList(),
        };
        return (next, removed);
    }

    public static AppSettings Activate(AppSettings settings, Guid id)
    {
        Require(settings, id);
        // Activating the current workspace returns the same instance and keeps its tabs; a real
        // switch clears them.
        return settings.ActiveWorkspaceId == id
            ? settings
            : settings with { ActiveWorkspaceId = id, OpenTabs = Array.Empty<Guid>(), ActiveTab = null };
    }

    /// <summary>Nombre recortado o lanza.</summary>
    public static string NormalizeName(string? name)
    {
        // Line breaks become spaces first, so a name like "a\nb" turns into "a b" and no name
        // spans lines. A null or blank name throws, and a 75-character name is cut to its first
        // 60.
        var n = (name ?? string.Empty).ReplaceLineEndings(" ").Trim();
        if (n.Length == 0) throw new InvalidOperationException("El espacio necesita un nombre.");
        return n.Length <= MaxNameLength ? n : n[..MaxNameLength];
    }

    /// <summary>
    /// Solo aceptamos un nombre de archivo simple, sin rutas, para no salirnos de
    /// la carpeta de la app.
    /// </summary>
    public static bool IsSafeFileName(string? fileName)
        => !string.IsNullOrWhiteSpace(fileName)
           && fileName.EndsWith(".mind", StringComparison.OrdinalIgnoreCase)
           && fileName.IndexOfAny(['/', '\\', ':']) < 0
           && !fileName.Contains("..", StringComparison.Ordinal)
           && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    /// <summary>
    /// Throws on an unknown id, so callers can rely on the returned workspace not being null.
    /// </summary>
    private static WorkspaceInfo Require(AppSettings settings, Guid id)
        => settings.Workspaces.FirstOrDefault(w => w.Id == id)
           ?? throw new InvalidOperationException("Ese espacio no existe.");
}
