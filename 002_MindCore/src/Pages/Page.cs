namespace Mind.Core.Pages;

/// <summary>Una página entera, con su contenido.</summary>
public sealed record Page(
    Guid Id,
    Guid? ParentId,
    string Title,
    string? Icon,
    string ContentJson,
    string ContentText,
    string SortKey,
    bool IsFavorite,
    DateTimeOffset? DeletedAt,
    long Version,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt)
{
    /// <summary>Si está en la papelera.</summary>
    public bool IsDeleted => DeletedAt is not null;

    /// <summary>La página sin su contenido.</summary>
    public PageOutline Outline =>
        new(Id, ParentId, Title, Icon, SortKey, IsFavorite, DeletedAt, Version, CreatedAt, UpdatedAt);
}

/// <summary>Lo que el árbol necesita de una página: todo menos el contenido.</summary>
public sealed record PageOutline(
    Guid Id,
    Guid? ParentId,
    string Title,
    string? Icon,
    string SortKey,
    bool IsFavorite,
    DateTimeOffset? DeletedAt,
    long Version,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt)
{
    /// <summary>Si está en la papelera.</summary>
    public bool IsDeleted => DeletedAt is not null;

    /// <summary>El título, o "Sin título" si está en blanco.</summary>
    public string DisplayTitle => string.IsNullOrWhiteSpace(Title) ? "Sin título" : Title;
}

/// <summary>Un nodo del árbol de páginas, con sus hijas en orden.</summary>
public sealed record PageNode(PageOutline Page, IReadOnlyList<PageNode> Children);

/// <summary>Una página encontrada por la búsqueda, con el fragmento donde aparece.</summary>
public sealed record SearchHit(Guid PageId, string Title, string Snippet);

/// <summary>Una plantilla de página: su icono (<c>emoji:hex</c>) y su cuerpo en Markdown.</summary>
public sealed record PageTemplate(
    string Name,
    string Icon,
    string Description,
    string Body,
    bool OpenInEditMode = false,
    bool UsesDate = false);
