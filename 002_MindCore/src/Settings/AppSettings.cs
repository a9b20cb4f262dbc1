namespace Mind.Core.Settings;

/// <summary>Un espacio de notas: su nombre y el fichero <c>.mind</c> donde vive.</summary>
public sealed record WorkspaceInfo(Guid Id, string Name, string FileName);

/// <summary>Los ajustes de la app que se guardan entre sesiones.</summary>
public sealed record AppSettings
{
    public IReadOnlyList<WorkspaceInfo> Workspaces { get; init; } = [];

    public Guid? ActiveWorkspaceId { get; init; }

    /// <summary>La identidad de este equipo, creada una vez.</summary>
    public Guid DeviceId { get; init; }

    public IReadOnlyList<Guid> OpenTabs { get; init; } = [];

    public Guid? ActiveTab { get; init; }

    /// <summary>Espacios creados o renombrados aquí que aún no se han subido.</summary>
    public IReadOnlyList<Guid> PendingWorkspaceIds { get; init; } = [];

    /// <summary>Espacios borrados aquí cuyo borrado aún no se ha subido.</summary>
    public IReadOnlyList<Guid> RemovedWorkspaceIds { get; init; } = [];
}
