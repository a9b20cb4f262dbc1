/*
 * Defines the fourteen widgets, each a MarketItem in the Widgets category whose Snippet is a short
 * Markdown fragment. MarketCatalog appends them right after the templates, and that insertion
 * order is the order InCategory and Search return them in.
 */
namespace Mind.Core.Market;

/// <summary>Widgets: pedazos pequeños de Markdown que se meten en cualquier nota.</summary>
internal static class WidgetCatalog
{
    /// <summary>
    /// Unlike the template helper, this one wraps nothing: the tagline goes to the item unchanged,
    /// and the snippet is stored as given in Snippet. isPro defaults to false.
    /// </summary>
    private static MarketItem Widget(string id, string name, string tagline, string snippet, bool isPro = false)
        => new(id, MarketCategory.Widgets, name, tagline, isPro) { Snippet = snippet };

    /// <summary>
    /// wdg.progress is an ordinary one-line string whose ten bar cells, five of them filled, match
    /// the "50 %" after them. Nothing in the string links the two, so changing one means editing
    /// the other as well. The rest are raw string literals, which strip the closing quotes'
    /// indentation so tables and quote blocks begin at column zero. Only wdg.gantt and wdg.swot are
    /// Pro. Every id uses the "wdg." prefix and must not clash with any other store id, since
    /// MarketCatalog indexes all items with ToDictionary.
    /// </summary>
    internal static readonly IReadOnlyList<MarketItem> All =
    [
        Widget("wdg.progress", "Barra de progreso", "Cuánto llevas hecho, de un vistazo.",
            "**Progreso:** ▰▰▰▰▰▱▱▱▱▱ 50 %"),

        Widget("wdg.kanban", "Tablero de tareas", "Por hacer, haciendo y hecho.",
            """
            | 📥 Por hacer | 🔧 Haciendo | ✅ Hecho |
            | --- | --- | --- |
            |  |  |  |
            |  |  |  |
            """),

        Widget("wdg.eisenhower", "Matriz de urgencias", "Urgente e importante, en cuatro cuadrantes.",
            """
            |  | **Urgente** | **No urgente** |
            | --- | --- | --- |
            | **Importante** | Hazlo ya | Ponle fecha |
            | **No importante** | Delégalo | Quítalo |
            """),

        Widget("wdg.pros", "Pros y contras", "Dos columnas para decidir.",
            """
            | 👍 A favor | 👎 En contra |
            | --- | --- |
            |  |  |
            |  |  |
            """),

        Widget("wdg.habits", "Seguimiento de hábitos", "Una casilla por día de la semana.",
            """
            | Hábito | L | M | X | J | V | S | D |
            | --- | --- | --- | --- | --- | --- | --- | --- |
            |  | ☐ | ☐ | ☐ | ☐ | ☐ | ☐ | ☐ |
            |  | ☐ | ☐ | ☐ | ☐ | ☐ | ☐ | ☐ |
            """),

        Widget("wdg.callout", "Aviso destacado", "Una nota que no se puede pasar por alto.",
            """
            > ⚠️ **Ojo:** lo que no quieres que se te olvide.
            """),

        Widget("wdg.decision", "Decisión tomada", "Qué se decidió, quién y por qué.",
            """
            > 🧾 **Decisión:**
            > **Fecha:** · **Quién decide:**
            > **Por qué:**
            > **Qué se descartó:**
            """),

        Widget("wdg.meeting", "Cabecera de reunión", "Fecha, gente y objetivo en tres líneas.",
            """
            > 🕑 **Fecha:** · **Duración:**
            > 👥 **Asistentes:**
            > 🎯 **Objetivo de la reunión:**
            """),

        Widget("wdg.code", "Bloque de código", "Con su explicación encima.",
            """
            *Qué hace:*

            ```
            ```
            """),

        Widget("wdg.rating", "Valoración", "Puntúa lo que sea con criterios.",
            """
            | Criterio | Nota | Comentario |
            | --- | --- | --- |
            |  | ⭐⭐⭐☆☆ |  |
            |  | ⭐⭐⭐☆☆ |  |
            """),

        Widget("wdg.gantt", "Calendario del proyecto", "Fases y fechas en una tabla.",
            """
            | Fase | Empieza | Termina | Quién | Estado |
            | --- | --- | --- | --- | --- |
            |  |  |  |  | 🟡 |
            |  |  |  |  | ⚪ |

            *Estados:* ⚪ sin empezar · 🟡 en marcha · 🟢 terminado · 🔴 atascado
            """, isPro: true),

        Widget("wdg.swot", "DAFO", "Debilidades, amenazas, fortalezas y oportunidades.",
            """
            |  | **Ayuda** | **Estorba** |
            | --- | --- | --- |
            | **Dentro** | 💪 Fortalezas | 🩹 Debilidades |
            | **Fuera** | 🌤️ Oportunidades | ⛈️ Amenazas |
            """, isPro: true),

        Widget("wdg.daily", "Registro del día", "Tres preguntas para cerrar la jornada.",
            """
            **☀️ Lo mejor de hoy:**

            **🪨 Lo que costó:**

            **🎯 Lo primero de mañana:**
            """),

        Widget("wdg.contacts", "Agenda de contactos", "Quién es quién en un proyecto.",
            """
            | Nombre | Rol | Contacto | Para qué |
            | --- | --- | --- | --- |
            |  |  |  |  |
            """)
    ];
}
