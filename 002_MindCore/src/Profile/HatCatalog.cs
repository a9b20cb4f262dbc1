using System.Collections.Generic;
using System.Linq;

namespace Mind.Core.Profile;

/// <summary>Los sombreros que ofrece la app.</summary>
public static class HatCatalog
{
    /// <summary>Sin sombrero.</summary>
    public const string NoneId = "";

    /// <summary>
    /// Hex RGB colors passed as each hat's color.
    /// </summary>
    private const string Slate = "#94A3B8";
    private const string Blue = "#3B82F6";
    private const string Amber = "#F59E0B";
    private const string Rose = "#F43F5E";

    /// <summary>
    /// Ids must be unique, because Find returns the first match and checks Free before installed
    /// hats. Free hats therefore shadow installed ones that share an id.
    /// </summary>
    public static readonly IReadOnlyList<Hat> Free = new[]
    {
        new Hat("hat.cap", "Gorra", "baseball-cap", Blue) { Lift = 0.30 },
        new Hat("hat.beanie", "Gorro de lana", "beanie", Rose) { Lift = 0.32 },
        new Hat("hat.graduate", "Birrete", "graduation-cap", Slate) { Size = 0.66, Lift = 0.36 },
        new Hat("hat.crown", "Corona", "crown-simple", Amber) { Size = 0.56, Lift = 0.36, Rotation = -8 },
    };

    /// <summary>
    /// Busca uno entre los de la app y los descargados; null si no está.
    /// </summary>
    public static Hat? Find(string id, IEnumerable<Hat>? installed = null)
        => string.IsNullOrWhiteSpace(id)
            ? null
            : Free.FirstOrDefault(hat => hat.Id == id)
              ?? installed?.FirstOrDefault(hat => hat.Id == id);
}
