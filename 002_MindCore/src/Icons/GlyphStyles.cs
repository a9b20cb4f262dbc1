namespace Mind.Core.Icons;

/// <summary>
/// Los dibujos que el repertorio da en más de una forma: los estilos de emoji y los grosores de icono, con
/// el estilo y el grosor por defecto.
/// </summary>
public static class GlyphStyles
{
    /// <summary>El tamaño de cada emoji en la hoja, en píxeles.</summary>
    public const int EmojiSize = 48;

    /// <summary>De columnas la hoja de cada estilo.</summary>
    public const int EmojiColumns = 40;

    /// <summary>El estilo por el que sale Mind.</summary>
    public const string DefaultEmojiStyle = "twemoji";

    /// <summary>El grosor por el que sale el directorio.</summary>
    public const string DefaultIconWeight = "regular";

    /// <summary>Los tres estilos de emoji, en su orden: plano, dibujado a mano y redondo.</summary>
    public static readonly IReadOnlyList<EmojiStyle> EmojiStyles =
    [
        new("twemoji", "Plano", "Limpio y de colores planos. El de Twitter y Discord."),
        new("openmoji", "Dibujado", "Trazo a mano, con personalidad."),
        new("noto", "Redondo", "Con volumen y degradados. El de Android."),
    ];

    /// <summary>Los seis grosores de icono.</summary>
    public static readonly IReadOnlyList<IconWeight> IconWeights =
    [
        new("thin", "Fino"),
        new("light", "Ligero"),
        new("regular", "Normal"),
        new("bold", "Negrita"),
        new("fill", "Relleno"),
        new("duotone", "Dúotono"),
    ];

    /// <summary>El estilo con ese id, o el de por defecto si no está.</summary>
    public static EmojiStyle EmojiStyleOrDefault(string id) =>
        EmojiStyles.FirstOrDefault(s => s.Id == id) ?? EmojiStyles.First(s => s.Id == DefaultEmojiStyle);

    /// <summary>El grosor con ese id, o el de por defecto si no está.</summary>
    public static IconWeight IconWeightOrDefault(string id) =>
        IconWeights.FirstOrDefault(w => w.Id == id) ?? IconWeights.First(w => w.Id == DefaultIconWeight);
}
