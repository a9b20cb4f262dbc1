using System.Collections.Frozen;

namespace Mind.Core.Pages;

/// <summary>
/// Rehace el árbol a partir de las ubicaciones.
/// </summary>
/// <remarks>
/// El árbol no se guarda: es una vista, y dos copias del mismo dato siempre
/// acaban por desincronizarse. El orden de aparición en cada hijo es el
/// <see cref="PageOutline.SortKey"/> de cada uno, de modo que mover una página
/// es cambiarle la clave y todo el árbol se recoloca solo.
/// </remarks>
public static class PageTree
{
    /// <summary>
    /// Construye el árbol de páginas activas.
    /// </summary>
    /// <remarks>
    /// Las páginas de la papelera no aparecen, y las que cuelgan de una página
    /// que no está quedan en la raíz.
    /// </remarks>
    public static IReadOnlyList<PageNode> Build(IEnumerable<PageOutline> pages)
    {
        // Trashed pages are dropped before the id set is built, so a child of a trashed page finds
        // no parent and falls to the root.
        var active = pages.Where(p => !p.IsDeleted).ToList();
        var ids = active.Select(p => p.Id).ToHashSet();

        // Pages whose parent is missing or trashed are grouped under null with the real roots,
        // then stored under Guid.Empty; each group is ordered by ordinal key, the same order
        // SortKeys produces.
        var byParent = active
            .GroupBy(p => p.ParentId is { } parent && ids.Contains(parent) ? (Guid?)parent : null)
            .ToDictionary(g => g.Key ?? Guid.Empty, g => g.OrderBy(p => p.SortKey, StringComparer.Ordinal).ToList());

        // The visited set is shared across the whole walk, so a page reached twice, as in a parent
        // cycle, appears only once.
        return BuildLevel(Guid.Empty, byParent, visited: []);
    }

    /// <summary>
    /// Construye el árbol a partir de los envoltorios de dominio.
    /// </summary>
    public static IReadOnlyList<PageNode> Build(IEnumerable<Page> pages) =>
        Build(pages.Select(p => p.Outline));

    /// <summary>
    /// Conjunto formado por una página y todas sus descendientes.
    /// </summary>
    /// <remarks>
    /// Se recorre con una pila y no con recursividad, para que un árbol muy
    /// profundo no desborde la pila de llamadas.
    /// </remarks>
    public static IReadOnlySet<Guid> DescendantsAndSelf(
        IEnumerable<PageOutline> pages,
        Guid rootId)
    {
        // Trashed pages are not filtered here, so descendants are followed through trashed pages
        // as well.
        var children = pages
            .Where(p => p.ParentId is not null)
            .ToLookup(p => p.ParentId!.Value, p => p.Id);

        // The root is added first, so it is in the result even when it has no children or is not
        // in the list at all.
        var result = new HashSet<Guid> { rootId };
        var stack = new Stack<Guid>();
        stack.Push(rootId);

        while (stack.Count is > 0)
        {
            foreach (var child in children[stack.Pop()])
            {
                // A false Add means the page was already reached, which stops cycles from looping
                // forever.
                if (result.Add(child))
                {
                    stack.Push(child);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Conjunto formado por una página y todas sus descendientes, a partir de
    /// los envoltorios de dominio.
    /// </summary>
    public static IReadOnlySet<Guid> DescendantsAndSelf(
        IEnumerable<Page> pages,
        Guid rootId) =>
        DescendantsAndSelf(pages.Select(p => p.Outline), rootId);

    private static IReadOnlyList<PageNode> BuildLevel(
        Guid parentKey,
        IReadOnlyDictionary<Guid, List<PageOutline>> byParent,
        HashSet<Guid> visited)
    {
        // A page with no entry in the dictionary has no children and becomes a leaf.
        if (!byParent.TryGetValue(parentKey, out var children))
        {
            return [];
        }

        var nodes = new List<PageNode>(children.Count);
        foreach (var child in children)
        {
            // Un `Add` falso es un ciclo, y se corta en vez de colgarse.
            if (visited.Add(child.Id))
            {
                nodes.Add(new PageNode(child, BuildLevel(child.Id, byParent, visited)));
            }
        }

        return nodes;
    }
}
