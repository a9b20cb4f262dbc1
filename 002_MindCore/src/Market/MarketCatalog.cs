using Mind.Core.Connections;
using Mind.Core.Text;

namespace Mind.Core.Market;

/// <summary>
/// El escaparate de Mind. Aquí vive todo lo que se puede comprar.
/// </summary>
public static class MarketCatalog
{
    /// <summary>
    /// Display order and Spanish labels of the seven categories. Connections is listed here, but
    /// CountIn counts it from ConnectionCatalog rather than from All.
    /// </summary>
    public static readonly IReadOnlyList<MarketCategoryInfo> Categories =
    [
        new(MarketCategory.AiSkills, "Skills de IA",
            "Trabajos nuevos para el chat de Thorly."),
        new(MarketCategory.Templates, "Plantillas",
            "Páginas ya escritas para empezar antes."),
        new(MarketCategory.Widgets, "Widgets",
            "Bloques listos para meter en cualquier nota."),
        new(MarketCategory.Stickers, "Stickers",
            "Packs de imágenes para marcar tus páginas."),
        new(MarketCategory.Themes, "Temas",
            "El color de acento de toda la app."),
        new(MarketCategory.Hats, "Gorros",
            "Complementos para tu icono de Thorly."),
        new(MarketCategory.Connections, "Conexiones",
            "GitHub, Gmail, Claude y compañía, dentro de Mind.")
    ];

    public static readonly IReadOnlyList<MarketItem> All;

    /// <summary>
    /// Ids must be unique across every sub-catalog. ToDictionary throws on a duplicate key, which
    /// fails the static constructor, and every later use of MarketCatalog then throws
    /// TypeInitializationException. The comparer is Ordinal, so case matters.
    /// </summary>
    private static readonly Dictionary<string, MarketItem> ById;

    static MarketCatalog()
    {
        List<MarketItem> all = [];

        // This order sets the order of All, and so the order of InCategory and Search results.
        all.AddRange(AiSkillCatalog.All);
        all.AddRange(TemplateCatalog.All);
        all.AddRange(WidgetCatalog.All);
        all.AddRange(LookCatalog.AllStickers);
        all.AddRange(LookCatalog.AllThemes);
        all.AddRange(HatShelf.All);

        All = all;
        ById = All.ToDictionary(item => item.Id, StringComparer.Ordinal);
    }

    /// <summary>El artículo con ese Id, o <c>null</c> si no se conoce.</summary>
    public static MarketItem? Find(string? id)
        => id is not null && ById.TryGetValue(id, out MarketItem? item) ? item : null;

    public static IEnumerable<MarketItem> InCategory(MarketCategory category)
        => All.Where(item => item.Category == category);

    /// <summary>
    /// Lo que hay en una categoría. Las conexiones no se guardan como artículos, así que su
    /// recuento sale del catálogo de conectores.
    /// </summary>
    public static int CountIn(MarketCategory category)
        => category == MarketCategory.Connections ? ConnectionCatalog.All.Count : InCategory(category).Count();

    /// <summary>
    /// Lo que casa con la búsqueda, en una categoría o, con el filtro en <c>null</c>, en todas.
    /// </summary>
    public static IReadOnlyList<MarketItem> Search(MarketCategory? category, string query)
    {
        IEnumerable<MarketItem> pool = category is { } selected ? InCategory(selected) : All;
        IReadOnlyList<string> words = SearchText.Words(query);

        // A query that yields no words returns the whole pool, not an empty list.
        if (words.Count == 0)
        {
            return [.. pool];
        }

        // Each item's text is normalized again on every call. The result is a new list, so callers
        // cannot change All through it.
        return [.. pool.Where(item => SearchText.Matches(SearchText.Normalize(item.SearchText), words))];
    }
}
