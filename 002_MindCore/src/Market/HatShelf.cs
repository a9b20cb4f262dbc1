/*
 * Builds the fixed list of hats sold in the store. Each hat is a Pro MarketItem in the Hats
 * category, carrying a Hat made from an id, a name, a shape string and a hex colour. Size, Lift
 * and Rotation are set in an initializer on each Hat. The id and name are written twice, once for
 * the item and once for the Hat, so any edit has to change both.
 */
using Mind.Core.Profile;

namespace Mind.Core.Market;

/// <summary>
/// Los sombreros de la tienda, cada uno con su forma de colocarse en la cabeza.
/// </summary>
static class HatShelf
{
    /// <summary>
    /// Crea la entrada de la tienda de un sombrero, siempre de la gama Pro.
    /// </summary>
    static MarketItem Item(string id, string name, string tagline, Hat hat) =>
        new(id, MarketCategory.Hats, name, tagline, isPro: true) { Hat = hat };

    /// <summary>
    /// Size runs from 0.58 to 0.74. Lift runs from -0.02 (sunglasses, the only negative one) to
    /// 0.38. Both helmets leave Rotation at its default.
    /// </summary>
    internal static readonly IReadOnlyList<MarketItem> All =
    [
        Item("hat.king", "Corona de rey", "De oro y con piedras, para los días de victoria.",
            new Hat("hat.king", "Corona de rey", "crown", "#FBBF24") { Size = 0.58, Lift = 0.36, Rotation = -6 }),
        Item("hat.imperial", "Corona imperial", "La que llevan los jefes de equipo.",
            new Hat("hat.imperial", "Corona imperial", "crown-cross", "#A78BFA") { Size = 0.58, Lift = 0.38, Rotation = -6 }),
        Item("hat.football", "Casco de fútbol", "Para las semanas en las que todo son placajes.",
            new Hat("hat.football", "Casco de fútbol", "football-helmet", "#EF4444") { Size = 0.66, Lift = 0.30 }),
        Item("hat.batter", "Casco de bateo", "Listo para batear la lista de tareas.",
            new Hat("hat.batter", "Casco de bateo", "baseball-helmet", "#38BDF8") { Size = 0.66, Lift = 0.30 }),
        Item("hat.headphones", "Cascos", "Thorly en modo concentración.",
            new Hat("hat.headphones", "Cascos", "headphones", "#34D399") { Size = 0.74, Lift = 0.16, Rotation = 0 }),
        Item("hat.shades", "Gafas de sol", "Sin despeinarse, pase lo que pase.",
            new Hat("hat.shades", "Gafas de sol", "sunglasses", "#1F2937") { Size = 0.62, Lift = -0.02, Rotation = 0 }),
        Item("hat.cowboy", "Sombrero vaquero", "Para las notas del salvaje oeste.",
            new Hat("hat.cowboy", "Sombrero vaquero", "cowboy-hat", "#D97706") { Size = 0.72, Lift = 0.30, Rotation = -8 }),
        Item("hat.chef", "Gorro de chef", "Las recetas y los planes, bien cocinados.",
            new Hat("hat.chef", "Gorro de chef", "chef-hat", "#E5E7EB") { Size = 0.64, Lift = 0.38, Rotation = -10 }),
    ];
}
