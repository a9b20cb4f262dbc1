namespace Mind.Core.Pages;

/// <summary>
/// Las operaciones de páginas: árbol, orden, basura y búsqueda.
///
/// El criterio es sencillo: <b>todo lo que se mueve, se renombra o se cambia de orden
/// es una operación de contorno</b>. Solo escribir el cuerpo vuelve a guardar el
/// documento entero.
/// </summary>
public sealed class PageService
{
    /// <summary>Cuánto están las páginas en la papelera antes de irse de forma definitiva.</summary>
    public static readonly TimeSpan TrashRetention = TimeSpan.FromDays(30);

    /// <summary>Los títulos de una sola línea y con tope: se ven en el árbol y en los enlaces.</summary>
    private const int MaxTitleLength = 200;

    private readonly IPageRepository repository;
    private readonly TimeProvider clock;

    /// <summary>
    /// The repository and the clock are both injected, so every timestamp comes from the clock.
    /// That lets tests fix "now" for creation, edits, trash and purge.
    /// </summary>
    public PageService(IPageRepository repository, TimeProvider clock)
    {
        this.repository = repository;
        this.clock = clock;
    }

    // --- altas y cambios de contorno ---

    /// <summary>
    /// Crea una página al final de su nivel. Si se da <paramref name="parentId"/> cuelga
    /// de ella; si no, es de primer nivel.
    /// </summary>
    public async Task<Page> CreateAsync(Guid? parentId, string? title = null, CancellationToken ct = default)
    {
        var pages = await repository.ListOutlineAsync(ct);
        // A trashed parent counts as missing, so new pages never hang from a page in the trash.
        if (parentId is Guid parent && !pages.Any(p => p.Id == parent && !p.IsDeleted))
            throw new InvalidOperationException("La página padre no existe o está en la papelera.");

        // La clave va detrás de la última hermana: la página siempre aparece abajo.
        var last = Siblings(pages, parentId).LastOrDefault();
        // One instant is used for both CreatedAt and UpdatedAt, so a new page starts with equal
        // dates.
        var now = clock.GetUtcNow();

        // A new page starts at Version 1 with an empty JSON array as body and empty plain text.
        // Every later change goes through Touch, which raises the version from here.
        var page = new Page(
            Id: Guid.NewGuid(),
            ParentId: parentId, Title: NormalizeTitle(title), Icon: null,
            ContentJson: "[]", ContentText: string.Empty,
            SortKey: SortKeys.Between(last?.SortKey, null), IsFavorite: false,
            DeletedAt: null, Version: 1, CreatedAt: now, UpdatedAt: now);

        await repository.SaveAsync(page, ct);
        return page;
    }

    /// <summary>Cambia el título. Devuelve la página ya actualizada.</summary>
    public Task<PageOutline> RenameAsync(Guid id, string? title, CancellationToken ct = default)
        => ChangeOutlineAsync(id, p => p with { Title = NormalizeTitle(title) }, ct);

    /// <summary>Pone o quita el icono.</summary>
    public Task<PageOutline> SetIconAsync(Guid id, string? icon, CancellationToken ct = default)
        => ChangeOutlineAsync(id, p => p with
        {
            Icon = string.IsNullOrWhiteSpace(icon) ? null : icon.Trim()
        }, ct);

    public Task<PageOutline> ToggleFavoriteAsync(Guid id, CancellationToken ct = default)
        => ChangeOutlineAsync(id, p => p with { IsFavorite = !p.IsFavorite }, ct);

    /// <summary>
    /// Guarda el cuerpo, ya como JSON y como texto plano.
    /// </summary>
    public async Task<Page> UpdateContentAsync(
        Guid id, string contentJson, string contentText, CancellationToken ct = default)
    {
        // El JSON se guarda entero, no por partes. No se valida aquí contra el
        // esquema del editor: acepta cualquier JSON para que versiones
        // nuevas puedan guardar contenido que esta aún no entiende.
        ArgumentException.ThrowIfNullOrWhiteSpace(contentJson);

        // A trashed page rejects body edits just like a missing one. Content can change only while
        // the page is active.
        var current = await repository.GetAsync(id, ct);
        if (current is null || current.IsDeleted)
            throw new InvalidOperationException("La página no existe o está en la papelera.");

        // A null plain text is stored as empty, so ContentText is never null after a save.
        var updated = current with { ContentJson = contentJson, ContentText = contentText ?? string.Empty };

        // Misma huella: no sube la versión ni se guarda. Así no se inventan cambios.
        if (updated == current)
            return current;

        // The equality check above compares the whole record. So only a real change in body or
        // text reaches this point and bumps the version.
        var toSave = Touch(updated);
        await repository.SaveAsync(toSave, ct);
        return toSave;
    }

    /// <summary>
    /// Coloca la página bajo otro padre, justo detrás del indicado. Sin él, al principio.
    /// </summary>
    public async Task<PageOutline> MoveAsync(
        Guid id, Guid? newParentId, Guid? afterSiblingId, CancellationToken ct = default)
    {
        var pages = await repository.ListOutlineAsync(ct);
        // The page being moved must be active; a trashed page cannot be placed anywhere until it
        // is restored.
        var page = RequireActive(pages, id);

        if (newParentId is Guid parent)
        {
            RequireActive(pages, parent);
            // A page cannot go under itself or any of its descendants. Without this check the tree
            // would gain a cycle and its pages would drop out of the top-down outline.
            if (PageTree.DescendantsAndSelf(pages, id).Contains(parent))
                throw new InvalidOperationException("No se puede mover una página dentro de sí misma.");
        }

        // The moved page is left out of its new siblings. A move within the same level must not
        // use its own old key as a bound.
        var hermanas = Siblings(pages, newParentId).Where(p => p.Id != id).ToList();

        // afterSiblingId llega sin vigilar: puede no estar ya en ese nivel.
        var index = afterSiblingId is null ? -1 : hermanas.FindIndex(p => p.Id == afterSiblingId);
        if (afterSiblingId is not null && index < 0)
            throw new InvalidOperationException("La página de referencia no está en ese nivel.");

        // With no reference sibling, index is -1. Then before is null and after is the first
        // sibling's key, so the page goes to the start of the level. With three siblings and index
        // 2, after is null and the page goes last.
        var before = index >= 0 ? hermanas[index].SortKey : null;
        var after = index + 1 < hermanas.Count ? hermanas[index + 1].SortKey : null;

        var moved = Touch(page with
        {
            ParentId = newParentId,
            SortKey = SortKeys.Between(before, after)
        });

        // A move rewrites only the moved page's parent and key. Its descendants keep their
        // ParentId, so they travel with it.
        await repository.UpdateOutlineAsync(new[] { moved }, ct);
        return moved;
    }

    /// <summary>
    /// Copia una página y todo lo que cuelga de ella justo debajo, en el mismo nivel.
    /// Las copias ya no están en la papelera ni en favoritos y su fecha de creación es la
    /// actual; el resto son tal cual.
    ///
    /// La cadena entera se guarda en una sola escritura.
    /// </summary>
    public async Task<Page> DuplicateAsync(Guid id, CancellationToken ct = default)
    {
        var outline = await repository.ListOutlineAsync(ct);
        var original = RequireActive(outline, id);

        var hermanas = Siblings(outline, original.ParentId).ToList();
        var index = hermanas.FindIndex(p => p.Id == original.Id);
        // The copy's key lies between the original and its next sibling, so the copy appears right
        // below the original. If the original is last, next is null and the copy goes to the end.
        var next = index >= 0 && index + 1 < hermanas.Count ? hermanas[index + 1].SortKey : null;

        var ids = PageTree.DescendantsAndSelf(outline, id);
        // Bodies are loaded in one call for the whole subtree. Indexing by id below throws if the
        // original's body is not among the results.
        var contenido = (await repository.GetManyAsync(ids.ToList(), ct)).ToDictionary(p => p.Id);

        var copias = new List<Page>();
        // Only the root copy gets the suffix in its title. Descendant copies keep their titles.
        var raiz = Copy(contenido[original.Id], original.ParentId,
            SortKeys.Between(original.SortKey, next), CopyTitle(original.Title));
        copias.Add(raiz);

        // Children keep their original sort keys. They sit under a new parent, so those keys still
        // give the same order there.
        CopyChildren(outline, contenido, original.Id, raiz.Id, copias);

        // The whole set of copies is written in one call, so a failure partway does not leave a
        // half-copied tree from this method.
        await repository.SaveManyAsync(copias, ct);
        return raiz;
    }

    /// <summary>Copia los hijos de la página original bajo su copia, y los hijos de estos, etc.</summary>
    private void CopyChildren(
        IReadOnlyList<PageOutline> outline,
        IReadOnlyDictionary<Guid, Page> contentById,
        Guid originalParentId,
        Guid newParentId,
        List<Page> copies)
    {
        foreach (var child in Siblings(outline, originalParentId))
        {
            // Solo se copia lo que está activo: la papelera no entra en una duplicación.
            if (!contentById.TryGetValue(child.Id, out var content)) continue;

            // Recursion depth equals the depth of the subtree being copied.
            var copy = Copy(content, newParentId, child.SortKey, child.Title);
            copies.Add(copy);
            CopyChildren(outline, contentById, child.Id, copy.Id, copies);
        }
    }

    /// <summary>Nueva página a partir de otra: id, fechas y estado de partida, y el resto igual.</summary>
    private Page Copy(Page page, Guid? parentId, string sortKey, string title)
    {
        var now = clock.GetUtcNow();
        return page with
        {
            Id = Guid.NewGuid(), ParentId = parentId, Title = NormalizeTitle(title),
            SortKey = sortKey, IsFavorite = false, DeletedAt = null,
            Version = 1, CreatedAt = now, UpdatedAt = now
        };
    }

    private static string CopyTitle(string? title)
    {
        var basedOn = string.IsNullOrWhiteSpace(title) ? "Sin título" : title!;
        const string suffix = " (copia)";
        // The suffix is 8 characters and the cap is 200. A 195-character title is cut to 192
        // characters plus the suffix, so the result stays at 200 and NormalizeTitle does not cut
        // the suffix off.
        return basedOn.Length + suffix.Length <= MaxTitleLength
            ? basedOn + suffix
            : basedOn[..(MaxTitleLength - suffix.Length)] + suffix;
    }

    // --- basura ---

    /// <summary>
    /// Manda la página y todo lo que cuelga de ella a la papelera, con el mismo instante.
    /// Ese anclaje común es lo que permite recuperarlas juntas, como hace
    /// Notion: restaurar una hoja suelta dejaría un hueco en el árbol.
    /// </summary>
    public async Task MoveToTrashAsync(Guid id, CancellationToken ct = default)
    {
        var pages = await repository.ListOutlineAsync(ct);
        RequireActive(pages, id);

        var now = clock.GetUtcNow();
        var ids = PageTree.DescendantsAndSelf(pages, id);

        // Descendants already in the trash keep their earlier DeletedAt. A later restore of this
        // page will not bring them back with it.
        var trashed = pages
            .Where(p => ids.Contains(p.Id) && !p.IsDeleted)
            .Select(p => Touch(p with { DeletedAt = now }))
            .ToList();

        await repository.UpdateOutlineAsync(trashed, ct);
    }

    /// <summary>
    /// Saca la página de la papelera con toda su familia. Si su padre ya no existe o está
    /// en la papelera, pasa al final del primer nivel para no quedar colgando de una página
    /// inexistente. Devuelve la página ya actualizada, para que vista y árbol lo reflejen
    /// sin tener que releer.
    /// </summary>
    public async Task<PageOutline> RestoreAsync(Guid id, CancellationToken ct = default)
    {
        var pages = await repository.ListOutlineAsync(ct);
        var page = pages.FirstOrDefault(p => p.Id == id && p.IsDeleted)
            ?? throw new InvalidOperationException("La página no está en la papelera.");

        // A top-level page has no parent to check, so this is false and the branch below runs for
        // it as well. The page is re-keyed to the end of the top level.
        var parentIsActive = page.ParentId is Guid parent
            && pages.Any(p => p.Id == parent && !p.IsDeleted);

        var ids = PageTree.DescendantsAndSelf(pages, id);
        // Only pages sharing the root's DeletedAt come back: the ones trashed in the same
        // operation. Pages trashed on their own before that stay in the trash.
        var restored = pages
            .Where(p => ids.Contains(p.Id) && p.DeletedAt == page.DeletedAt)
            .Select(p => Touch(p.Id == id && !parentIsActive
                ? p with
                {
                    DeletedAt = null, ParentId = null,
                    SortKey = SortKeys.Between(Siblings(pages, parentId: null).LastOrDefault()?.SortKey, null)
                }
                : p with { DeletedAt = null }))
            .ToList();

        // Restored descendants keep their parent, which is the restored root or another page
        // restored here.
        await repository.UpdateOutlineAsync(restored, ct);
        return restored.First(p => p.Id == id);
    }

    /// <summary>
    /// Borra de forma definitiva lo que lleva más de <see cref="TrashRetention"/> en la
    /// papelera. Devuelve cuántas páginas se han ido.
    /// </summary>
    public Task<int> PurgeTrashAsync(CancellationToken ct = default)
        => repository.DeleteTrashedBeforeAsync(clock.GetUtcNow() - TrashRetention, ct);

    // --- enlaces entrantes ---

    /// <summary>
    /// Qué páginas enlazan con esta. Se calcula leyendo el cuerpo de cada página
    /// (<see cref="PageLinks"/>), no de una tabla de enlaces.
    /// </summary>
    public async Task<IReadOnlyList<PageOutline>> GetBacklinksAsync(
        Guid id, CancellationToken ct = default)
        => (await repository.ListLinkingAsync(id, ct))
            .Where(p => p.Id != id && !p.IsDeleted && PageLinks.Extract(p.ContentJson).Contains(id))
            .Select(p => p.Outline)
            .OrderBy(p => p.DisplayTitle, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    // --- lecturas ---

    public Task<Page?> GetAsync(Guid id, CancellationToken ct = default) => repository.GetAsync(id, ct);

    /// <summary>
    /// ListAllAsync returns full pages with bodies, unlike ListOutlineAsync.
    /// </summary>
    public Task<IReadOnlyList<Page>> ListAllAsync(CancellationToken ct = default)
        => repository.ListAllAsync(ct);

    public Task<IReadOnlyList<PageOutline>> ListOutlineAsync(CancellationToken ct = default)
        => repository.ListOutlineAsync(ct);

    /// <summary>
    /// A blank query returns no hits without touching the repository. Other queries are trimmed
    /// first.
    /// </summary>
    public async Task<IReadOnlyList<SearchHit>> SearchAsync(
        string query, int limit = 20, CancellationToken ct = default)
        => string.IsNullOrWhiteSpace(query)
            ? Array.Empty<SearchHit>()
            : await repository.SearchAsync(query.Trim(), limit, ct);

    // --- internos ---

    /// <summary>Cambia solo el contorno de una página y le sube versión y fecha.</summary>
    private async Task<PageOutline> ChangeOutlineAsync(
        Guid id, Func<PageOutline, PageOutline> change, CancellationToken ct)
    {
        // Only the outline is read and written here; the body is not loaded.
        var page = await repository.GetOutlineAsync(id, ct);
        if (page is null || page.IsDeleted)
            throw new InvalidOperationException("La página no existe o está en la papelera.");

        // If the change yields an equal record, nothing is saved and the version stays the same.
        var changed = change(page);

        // Nada cambió de verdad (p. ej. renombrar con el mismo título): ni versión ni guardado.
        if (changed == page)
            return page;

        var saved = Touch(changed);
        await repository.UpdateOutlineAsync(new[] { saved }, ct);
        return saved;
    }

    /// <summary>Sube la versión en uno y pone la fecha de edición a ahora.</summary>
    private Page Touch(Page page) => page with { Version = page.Version + 1, UpdatedAt = clock.GetUtcNow() };

    /// <summary>
    /// Both overloads bump the version by exactly one per save, so every save raises Version by
    /// one.
    /// </summary>
    private PageOutline Touch(PageOutline page)
        => page with { Version = page.Version + 1, UpdatedAt = clock.GetUtcNow() };

    /// <summary>
    /// Lookup is against the given list, so its result reflects that snapshot rather than a fresh
    /// read.
    /// </summary>
    private static PageOutline RequireActive(IReadOnlyList<PageOutline> pages, Guid id)
        => pages.FirstOrDefault(p => p.Id == id && !p.IsDeleted)
            ?? throw new InvalidOperationException("La página no existe o está en la papelera.");

    /// <summary>Las activas del nivel indicado, en su orden. <c>null</c> es el primer nivel.</summary>
    private static IEnumerable<PageOutline> Siblings(IEnumerable<PageOutline> pages, Guid? parentId)
        => pages.Where(p => p.ParentId == parentId && !p.IsDeleted)
                .OrderBy(p => p.SortKey, StringComparer.Ordinal);

    /// <summary>
    /// Título en una sola línea y con tope. No es una comprobación: un título que llegue
    /// demasiado largo no es un fallo, se recorta — más cómodo que reñir por cada carácter.
    /// </summary>
    private static string NormalizeTitle(string? title)
    {
        // Line breaks become spaces before trimming, so a multi-line title becomes one line. A
        // 205-character result keeps its first 200 characters. Null becomes an empty title.
        var normalized = (title ?? string.Empty).ReplaceLineEndings(" ").Trim();
        return normalized.Length <= MaxTitleLength ? normalized : normalized[..MaxTitleLength];
    }
}
