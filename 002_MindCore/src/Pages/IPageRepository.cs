namespace Mind.Core.Pages;

/// <summary>Dónde viven las páginas de un espacio.</summary>
public interface IPageRepository
{
    Task<Page?> GetAsync(Guid id, CancellationToken ct = default);

    Task<PageOutline?> GetOutlineAsync(Guid id, CancellationToken ct = default);

    /// <summary>Las que existen de esos ids, en cualquier orden.</summary>
    Task<IReadOnlyList<Page>> GetManyAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct = default);

    Task<IReadOnlyList<Page>> ListAllAsync(CancellationToken ct = default);

    /// <summary>Todas, también las de la papelera.</summary>
    Task<IReadOnlyList<PageOutline>> ListOutlineAsync(CancellationToken ct = default);

    Task SaveAsync(Page page, CancellationToken ct = default);

    /// <summary>Todas en una sola escritura.</summary>
    Task SaveManyAsync(IReadOnlyCollection<Page> pages, CancellationToken ct = default);

    /// <summary>Solo las columnas del árbol; el contenido no se toca.</summary>
    Task UpdateOutlineAsync(IReadOnlyCollection<PageOutline> pages, CancellationToken ct = default);

    /// <summary>Borra para siempre lo que entró en la papelera antes de ese momento; devuelve cuántas.</summary>
    Task<int> DeleteTrashedBeforeAsync(DateTimeOffset limit, CancellationToken ct = default);

    Task DeleteForeverAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct = default);

    /// <summary>Las que pueden enlazar a esa página; puede traer de más.</summary>
    Task<IReadOnlyList<Page>> ListLinkingAsync(Guid target, CancellationToken ct = default);

    Task<IReadOnlyList<SearchHit>> SearchAsync(string query, int limit, CancellationToken ct = default);
}
