/*
 * Defines the page-rewriting styles as ready-made AiTask values. Each style supplies its own
 * instructions with a literal Markdown example, and Style() appends the shared rules and a fixed
 * rewrite request. All collects them in one list. The examples are raw string literals, so the
 * indentation of the closing quotes is stripped from every line and only the relative indentation
 * reaches the model.
 */
using System.Collections.Generic;

namespace Mind.Core.Ai;

/// <summary>Estilos de redacción: reorganizan toda la página en el estilo elegido,
/// sin saltarse ninguna de sus ideas. Son AiTask con un ejemplo de formato dentro
/// de las instrucciones, para que el modelo copie la forma y no la adivine.</summary>
public static class AiStyles
{
    // Style() la añade al final de las instrucciones de todos los estilos de abajo.
    private const string Common =
        "Reglas de todos los estilos:\n" +
        "- Reorganiza TODA la página en este estilo, de principio a fin. No te dejes ninguna idea, dato, nombre, cifra, enlace ni imagen.\n" +
        "- Si hay apuntes telegráficos, conviértelos en frases completas para que encajen en el estilo, pero sin inventar datos.\n" +
        "- No resumas: el resultado debe decir al menos lo mismo que la página original, normalmente con más claridad y más detalle.\n" +
        "- Escribe el Markdown exactamente con la forma del ejemplo: los saltos de línea y la sangría de dos espacios importan.\n" +
        "- No pongas el título de la página como primer encabezado.";

    /// <summary>
    /// Builds every style the same way: own instructions, a newline, then Common, so the shared
    /// rules always come last. The request quotes the label between «», e.g. «Esquema» for Outline.
    /// Each style is fixed to AiTaskScope.Rewrite and IncludeTitle: false, which goes with Common's
    /// rule about not opening with the page title.
    /// </summary>
    private static AiTask Style(string id, string label, string description, string instructions) =>
        new(id,
            label,
            description,
            instructions + "\n" + Common,
            $"Reorganiza toda esta página con el estilo «{label}».",
            AiTaskScope.Rewrite,
            IncludeTitle: false);

    /// <summary>
    /// The explanation sits two spaces in because Markdown only keeps a paragraph inside a "- "
    /// bullet when it is indented to the bullet's text; with no indent it would end the list. The
    /// blank lines around it are part of the shape that Common asks the model to copy.
    /// </summary>
    public static readonly AiTask ExplainedList = Style(
        "style.explained",
        "Lista explicada",
        "Cada idea en negrita y su explicación debajo, sangrada.",
        """
        Estilo: lista explicada. Cada idea es una viñeta con un titular corto en negrita, y debajo, sangrado, un párrafo que la explica.
        - El titular dice la idea en pocas palabras (de 3 a 10), empieza por un verbo o un sustantivo y no lleva punto final.
        - La explicación es un párrafo de 2 a 4 frases: qué es, cómo se hace o por qué funciona, y un ejemplo si ayuda.
        - Si la página tiene varios temas, sepáralos con "## Tema" y pon su lista debajo.
        - Forma exacta (repite el bloque para cada idea, con una línea en blanco entre bloques):

        ## Tema (solo si hay más de uno)

        - **Titular de la idea**

          Párrafo que la explica, sangrado con dos espacios para que quede dentro de la viñeta.

        - **Siguiente idea**

          Su explicación.
        """);

    /// <summary>
    /// Child bullets use the same two-space indent as the ExplainedList paragraphs, which nests
    /// them one level under their parent. The instructions cap nesting at three levels, and the "##
    /// " and "### " headings give the two levels above the bullets.
    /// </summary>
    public static readonly AiTask Outline = Style(
        "style.outline",
        "Esquema",
        "Jerarquía de títulos y viñetas cortas, para ver todo de un vistazo.",
        """
        Estilo: esquema. Todo en jerarquía, con frases cortas.
        - "## " para cada bloque grande y "### " para sus partes.
        - Debajo, viñetas de una línea. Los detalles de una viñeta van como viñetas hijas sangradas con dos espacios.
        - Máximo tres niveles de viñetas. Cada viñeta, una sola idea, sin punto final.
        - Pon en **negrita** la palabra clave de cada viñeta.
        - Forma exacta:

        ## Bloque

        ### Parte

        - **Clave**: idea en una línea
          - detalle
          - detalle
        """);

    /// <summary>
    /// The instructions fix three "## " sections in a set order: questions, notes, summary. Only
    /// the notes section is meant to carry the full detail, so the "don't summarise" rule in Common
    /// is met there while the summary stays short.
    /// </summary>
    public static readonly AiTask Cornell = Style(
        "style.cornell",
        "Apuntes Cornell",
        "Preguntas clave, notas y un resumen final: para estudiar.",
        """
        Estilo: apuntes Cornell, pensados para estudiar y repasar.
        - "## Preguntas clave": entre 4 y 10 preguntas que se respondan con la página, numeradas.
        - "## Notas": el contenido completo, con "### " por cada tema y párrafos cortos o viñetas. Aquí va todo el detalle.
        - "## Resumen": un párrafo de 4 a 6 frases que conecte las ideas principales.
        - Forma exacta:

        ## Preguntas clave

        1. ¿Pregunta?

        ## Notas

        ### Tema

        Explicación.

        ## Resumen

        Párrafo.
        """);

    /// <summary>
    /// Each question becomes its own "### " heading, so it can sit under an optional "## Tema"
    /// group and stays one level below it.
    /// </summary>
    public static readonly AiTask QuestionsAndAnswers = Style(
        "style.qa",
        "Preguntas y respuestas",
        "Todo convertido en preguntas con su respuesta.",
        """
        Estilo: preguntas y respuestas. Cada idea de la página se convierte en una pregunta natural y su respuesta.
        - Cada pregunta es un "### ¿…?" y debajo va la respuesta en uno o dos párrafos completos.
        - Ordena de lo general a lo concreto. Si hay varios temas, agrupa con "## Tema".
        - La respuesta sale solo de la página; no añadas datos.
        - Forma exacta:

        ### ¿Pregunta?

        Respuesta completa en uno o dos párrafos.
        """);

    /// <summary>
    /// This example uses three spaces instead of two because the marker "1. " is three characters
    /// wide, and the paragraph must line up with the text after it to stay inside the numbered
    /// step. A two-digit step such as "10. " is four characters wide.
    /// </summary>
    public static readonly AiTask Steps = Style(
        "style.steps",
        "Paso a paso",
        "Lista numerada: cada paso con su título y cómo hacerlo.",
        """
        Estilo: paso a paso. Convierte el contenido en una secuencia numerada que se pueda seguir en orden.
        - Cada paso: número, titular en negrita y, debajo y sangrado, cómo se hace en un párrafo.
        - Si un paso tiene condiciones o advertencias, añádelas al final de su párrafo empezando por "Ojo:".
        - Si al principio hace falta algo (materiales, requisitos), ponlo en "## Antes de empezar" como viñetas.
        - Forma exacta:

        1. **Titular del paso**

           Cómo hacerlo, sangrado con tres espacios para que quede dentro del paso.

        2. **Siguiente paso**

           Cómo hacerlo.
        """);

    /// <summary>
    /// The example table starts with a header row and then a "| --- |" separator row, which
    /// Markdown needs before it will treat the lines as a table. The "## Detalles" section holds
    /// whatever does not fit in a cell, so that nothing from the page is lost.
    /// </summary>
    public static readonly AiTask ComparisonTable = Style(
        "style.table",
        "Tabla comparativa",
        "Lo que se compara, en una tabla por criterios.",
        """
        Estilo: tabla comparativa. Pon en una tabla las cosas que la página compara o enumera, una fila por elemento y una columna por criterio.
        - Elige entre 3 y 6 columnas con los criterios que salen en la página. La primera columna es el nombre del elemento.
        - Celdas cortas; si una idea no cabe, resúmela en la celda y desarróllala debajo de la tabla.
        - Debajo de la tabla, "## Detalles" con lo que no quepa en ella, en viñetas, para no perder nada.
        - Forma exacta:

        | Elemento | Criterio 1 | Criterio 2 |
        | --- | --- | --- |
        | Nombre | valor | valor |

        ## Detalles

        - Lo que no cabe en la tabla.
        """);

    /// <summary>
    /// Anything that is not a term goes into "## Notas" at the end, which keeps explanations and
    /// conclusions that have no name to sort by.
    /// </summary>
    public static readonly AiTask Glossary = Style(
        "style.glossary",
        "Glosario",
        "Términos en negrita con su definición, en orden alfabético.",
        """
        Estilo: glosario. Saca cada término, concepto, persona o idea con nombre propio y defínelo.
        - Una viñeta por término, en orden alfabético, con el término en negrita, dos puntos y la definición.
        - Si el término tiene un ejemplo en la página, añádelo como viñeta hija sangrada que empiece por "Ejemplo:".
        - Lo que no sea un término (explicaciones, conclusiones) va al final en "## Notas", en párrafos, para no perderlo.
        - Forma exacta:

        - **Término**: definición en una o dos frases.
          - Ejemplo: …
        """);

    /// <summary>
    /// The blank line before "---" matters: in Markdown, "---" right under a paragraph line turns
    /// that line into a heading instead of drawing a horizontal rule.
    /// </summary>
    public static readonly AiTask StudyCards = Style(
        "style.cards",
        "Fichas",
        "Una ficha por concepto: idea, explicación y ejemplo.",
        """
        Estilo: fichas. Cada concepto de la página es una ficha independiente que se entiende sola.
        - Cada ficha: "### Concepto", un párrafo que lo explica y una cita con el ejemplo o la aplicación.
        - Si la página no trae ejemplo para un concepto, pon en la cita cómo se reconoce o se usa, sin inventar datos.
        - Separa las fichas con una línea horizontal.
        - Forma exacta:

        ### Concepto

        Explicación en un párrafo.

        > 💡 Ejemplo o cómo se aplica.

        ---
        """);

    /// <summary>
    /// Static field initializers run in textual order, so this list must stay after the eight
    /// styles it names, or it would hold nulls. A new style is only part of All if it is also added
    /// here.
    /// </summary>
    public static readonly IReadOnlyList<AiTask> All =
    [ExplainedList, Outline, Cornell, QuestionsAndAnswers, Steps, ComparisonTable, Glossary, StudyCards];
}
