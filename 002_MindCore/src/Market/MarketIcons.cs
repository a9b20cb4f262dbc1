namespace Mind.Core.Market;

/// <summary>
/// Una marca curada para un anuncio: el nombre de su icono en el font Phosphor y un color de acento, con el que
/// la ficha lo muestra —primer plano— sobre un fondo suave derivado del mismo color.
/// </summary>
public sealed record MarketLook(string Icon, string Color);

/// <summary>
/// La marca visible de cada anuncio. Los nombres siguen el catálogo de Phosphor. Los anuncios sin marca propia
/// caen en la marca genérica de su <see cref="MarketCategory"/>.
/// </summary>
public static class MarketIcons
{
    /// <summary>
    /// Every look draws its accent from these eight "#RRGGBB" constants. The card uses the same
    /// string for the foreground and to derive its soft background, so a new colour should keep
    /// this six-digit hex form.
    /// </summary>
    private const string Green = "#10B981";   // emerald-500
    private const string Blue = "#3B82F6";    // blue-500
    private const string Violet = "#8B5CF6";  // violet-500
    private const string Amber = "#F59E0B";   // amber-500
    private const string Rose = "#F43F5E";    // rose-500
    private const string Cyan = "#06B6D4";    // cyan-500
    private const string Orange = "#F97316";  // orange-500
    private const string Slate = "#64748B";   // slate-500

    /// <summary>
    /// Keys are compared ordinally, so a listing id must match exactly, including case;
    /// "skill.Meeting" would not match and would fall back to its category's look. The indexer
    /// initializer lets a repeated key silently overwrite the earlier entry instead of throwing.
    /// Several listings deliberately share an icon, such as "scales" and "list-numbers", so icon
    /// names need not be unique. A listing that is missing here is not an error, because For falls
    /// back to the category's look.
    /// </summary>
    private static readonly Dictionary<string, MarketLook> ById = new(StringComparer.Ordinal)
    {
        // IA — recetas y automatizaciones.
        ["skill.meeting"] = new("users-three", Blue),
        ["skill.translate.en"] = new("translate", Cyan),
        ["skill.tone.pro"] = new("briefcase", Slate),
        ["skill.tone.friendly"] = new("smiley", Amber),
        ["skill.table"] = new("table", Green),
        ["skill.flashcards"] = new("cards", Violet),
        ["skill.outline"] = new("tree-structure", Blue),
        ["skill.email"] = new("envelope-simple", Rose),
        ["skill.social"] = new("megaphone", Orange),
        ["skill.critique"] = new("scales", Slate),
        ["skill.decision"] = new("git-fork", Violet),
        ["skill.glossary"] = new("book-bookmark", Cyan),
        ["skill.timeline"] = new("clock-counter-clockwise", Blue),
        ["skill.brainstorm"] = new("lightbulb-filament", Amber),
        ["skill.steps"] = new("list-numbers", Green),
        ["skill.risks"] = new("shield-warning", Rose),
        ["skill.sprint"] = new("calendar-check", Blue),
        ["skill.research"] = new("magnifying-glass-plus", Violet),

        // Plantillas de documento.
        ["tpl.weekly"] = new("calendar-dots", Blue),
        ["tpl.okr"] = new("target", Rose),
        ["tpl.book"] = new("book-open-text", Amber),
        ["tpl.recipe"] = new("cooking-pot", Orange),
        ["tpl.trip"] = new("airplane-tilt", Cyan),
        ["tpl.workout"] = new("barbell", Green),
        ["tpl.budget"] = new("wallet", Green),
        ["tpl.retro"] = new("arrows-counter-clockwise", Violet),
        ["tpl.onepager"] = new("file-text", Slate),
        ["tpl.crm"] = new("address-book", Blue),
        ["tpl.bug"] = new("bug", Rose),
        ["tpl.thesis"] = new("graduation-cap", Violet),

        // Bloques.
        ["wdg.progress"] = new("chart-bar-horizontal", Green),
        ["wdg.kanban"] = new("kanban", Blue),
        ["wdg.eisenhower"] = new("squares-four", Rose),
        ["wdg.pros"] = new("scales", Slate),
        ["wdg.habits"] = new("check-square-offset", Green),
        ["wdg.callout"] = new("warning-circle", Amber),
        ["wdg.decision"] = new("gavel", Violet),
        ["wdg.meeting"] = new("presentation", Blue),
        ["wdg.code"] = new("code-block", Slate),
        ["wdg.rating"] = new("star-half", Amber),
        ["wdg.gantt"] = new("chart-line", Cyan),
        ["wdg.swot"] = new("grid-four", Orange),
        ["wdg.daily"] = new("sun-horizon", Amber),
        ["wdg.contacts"] = new("user-list", Blue),

        // Stickers — sus temas.
        ["stk.estados"] = new("traffic-signal", Green),
        ["stk.estudio"] = new("student", Violet),
        ["stk.trabajo"] = new("briefcase-metal", Blue),
        ["stk.avisos"] = new("warning", Rose),
        ["stk.marcas"] = new("seal-check", Green),
        ["stk.flechas"] = new("arrows-out-cardinal", Cyan),
        ["stk.celebracion"] = new("confetti", Amber),
        ["stk.prioridad"] = new("list-numbers", Orange),
        ["stk.oficina"] = new("desk", Slate),
        ["stk.naturaleza"] = new("tree", Green),
        ["stk.animo"] = new("smiley-wink", Amber),
        ["stk.reacciones"] = new("hand-heart", Rose),
        ["stk.tecnologia"] = new("circuitry", Cyan),
        ["stk.comida"] = new("cooking-pot", Orange),
        ["stk.viaje"] = new("airplane-tilt", Blue),
        ["stk.deporte"] = new("soccer-ball", Violet),

        // Sombreros de mascota.
        ["hat.king"] = new("crown", Amber),
        ["hat.imperial"] = new("crown-cross", Violet),
        ["hat.football"] = new("football-helmet", Rose),
        ["hat.batter"] = new("baseball-helmet", Blue),
        ["hat.headphones"] = new("headphones", Green),
        ["hat.shades"] = new("sunglasses", Slate),
        ["hat.cowboy"] = new("cowboy-hat", Orange),
        ["hat.chef"] = new("chef-hat", Cyan),
    };

    /// <summary>
    /// Every MarketCategory value needs an entry here. For and ForCategory both index this map
    /// directly, so a category without an entry throws KeyNotFoundException instead of falling
    /// back. Adding a value to MarketCategory therefore means adding its look here too.
    /// </summary>
    private static readonly Dictionary<MarketCategory, MarketLook> ByCategory = new()
    {
        [MarketCategory.AiSkills] = new MarketLook("sparkle", Violet),
        [MarketCategory.Templates] = new MarketLook("file-text", Blue),
        [MarketCategory.Widgets] = new MarketLook("puzzle-piece", Green),
        [MarketCategory.Stickers] = new MarketLook("sticker", Amber),
        [MarketCategory.Themes] = new MarketLook("palette", Rose),
        [MarketCategory.Hats] = new MarketLook("baseball-cap", Orange),
        [MarketCategory.Connections] = new MarketLook("plugs-connected", Cyan),
    };

    /// <summary>La marca del anuncio: la suya, o la genérica de su categoría.</summary>
    public static MarketLook For(string id, MarketCategory category) =>
        ById.TryGetValue(id, out var look) ? look : ByCategory[category];

    /// <summary>La marca genérica de una categoría; sin categoría, una cuadrícula neutra.</summary>
    public static string ForCategory(MarketCategory? category) =>
        category.HasValue ? ByCategory[category.Value].Icon : "squares-four";
}
