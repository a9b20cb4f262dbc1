namespace Mind.Core.Pages;

/// <summary>
/// Plantillas de páginas: estructura ya escrita, igual que las de Notion.
///
/// El cuerpo va en <b>Markdown</b>, que es escribible y comprobable a ojo.
/// </summary>
public static class PageTemplates
{
    /// <summary>
    /// Bodies use CRLF line endings throughout. Only the first template sets OpenInEditMode to
    /// true.
    /// </summary>
    public static readonly IReadOnlyList<PageTemplate> All =
    [
        new("Diario", "emoji:1f4d3", "Cómo ha ido el día, en tres preguntas.",
            "## Lo que ha pasado\r\n" +
            "\r\n" +
            "## Lo que he aprendido\r\n" +
            "\r\n" +
            "## Para mañana\r\n" +
            "\r\n" +
            "- [ ]",
            OpenInEditMode: true),

        new("Reunión", "emoji:1f5d3", "Asistentes, temas y acuerdos.",
            "**Fecha:**\r\n" +
            "**Asistentes:**\r\n" +
            "\r\n" +
            "## Temas\r\n" +
            "\r\n" +
            "## Acuerdos\r\n" +
            "\r\n" +
            "## Tareas\r\n" +
            "\r\n" +
            "- [ ]",
            OpenInEditMode: false),

        new("Proyecto", "emoji:1f3af", "Objetivo, pasos y riesgos.",
            "## Objetivo\r\n" +
            "\r\n" +
            "## Pasos\r\n" +
            "\r\n" +
            "- [ ]\r\n" +
            "- [ ]\r\n" +
            "\r\n" +
            "## Riesgos\r\n" +
            "\r\n" +
            "## Notas",
            OpenInEditMode: false),

        new("Clase", "emoji:1f393", "Apuntes de una clase o tema.",
            "## Ideas principales\r\n" +
            "\r\n" +
            "## Detalles\r\n" +
            "\r\n" +
            "## Dudas\r\n" +
            "\r\n" +
            "## Para repasar\r\n" +
            "\r\n" +
            "- [ ]",
            OpenInEditMode: false),

        new("Lista de tareas", "emoji:2705", "Una lista y ya está.",
            "- [ ]\r\n" +
            "- [ ]\r\n" +
            "- [ ]",
            OpenInEditMode: false),

        // Cada idea como negrita arriba y su explicación debajo, desplazada con espacios.
        // En Markdown hay que partir con una línea en blanco: sin ella se fundirían el
        // texto de arriba y su explicación.
        new("Lista explicada", "emoji:1f9e0", "Cada idea en negrita y su explicación debajo.",
            "## Tema\r\n" +
            "\r\n" +
            "- **Primera idea**\r\n" +
            "\r\n" +
            "  Explica aquí qué es, cómo se hace o por qué funciona.\r\n" +
            "\r\n" +
            "- **Segunda idea**\r\n" +
            "\r\n" +
            "  Su explicación.",
            OpenInEditMode: false),

        // El método Cornell: un cuaderno pensado para repasar sin reescribir nada.
        new("Apuntes Cornell", "emoji:1f4dd", "Preguntas clave, notas y resumen para estudiar.",
            "## Preguntas clave\r\n" +
            "\r\n" +
            "1. ¿?\r\n" +
            "\r\n" +
            "## Notas\r\n" +
            "\r\n" +
            "### Tema\r\n" +
            "\r\n" +
            "## Resumen",
            OpenInEditMode: false),

        // Cada idea es una pregunta con su respuesta separada (FAQ).
        new("Preguntas y respuestas", "emoji:2753", "Cada idea como una pregunta con su respuesta.",
            "### ¿Primera pregunta?\r\n" +
            "\r\n" +
            "Respuesta.\r\n" +
            "\r\n" +
            "### ¿Segunda pregunta?\r\n" +
            "\r\n" +
            "Respuesta.",
            OpenInEditMode: false),
    ];
}
