using Mind.Core.Ai;
using Mind.Core.Pages;
using Mind.Core.Profile;

namespace Mind.Core.Market;

/// <summary>Las secciones de la tienda, en su orden.</summary>
public enum MarketCategory
{
    AiSkills,
    Templates,
    Widgets,
    Stickers,
    Themes,
    Hats,
    Connections,
}

/// <summary>Una sección de la tienda con su nombre y su explicación.</summary>
public sealed record MarketCategoryInfo(MarketCategory Category, string Label, string Description);

/// <summary>Un color de acento: el del tema oscuro y el del claro (#RRGGBB).</summary>
public sealed record MarketAccent(string Dark, string Light);

/// <summary>Una imagen de un pack; el nombre del fichero solo es único dentro de su carpeta.</summary>
public sealed record Sticker(string Folder, string File, string Label);

/// <summary>Un artículo de la tienda; lleva lo que instala según su categoría.</summary>
public sealed class MarketItem(string id, MarketCategory category, string name, string tagline, bool isPro)
{
    public string Id { get; } = id;

    public MarketCategory Category { get; } = category;

    public string Name { get; } = name;

    public string Tagline { get; } = tagline;

    public bool IsPro { get; } = isPro;

    public AiTask? Skill { get; init; }

    public PageTemplate? Template { get; init; }

    public string? Snippet { get; init; }

    public IReadOnlyList<Sticker>? Stickers { get; init; }

    public MarketAccent? Accent { get; init; }

    public Hat? Hat { get; init; }

    /// <summary>El texto donde se busca: el nombre y la frase.</summary>
    public string SearchText => $"{Name} {Tagline}";
}
