/*
 * Builds the fixed, read-only list of AI skills offered in the store. Each entry is a MarketItem
 * in the AiSkills category, with an AiTask attached. The task carries the instructions the
 * assistant receives and the short request sent with them. The same id, name and tagline go to
 * both objects through one helper, so the store entry and its task cannot drift apart. The list is
 * static and filled once, in declaration order.
 */
using Mind.Core.Ai;

namespace Mind.Core.Market;

/// <summary>
/// Las habilidades de IA de la tienda: cada una lleva las instrucciones y la
/// petición que se le dan al asistente.
/// </summary>
static class AiSkillCatalog
{
    /// <summary>
    /// Passes isPro only to the MarketItem and renamesTitle only to the AiTask. Both default to
    /// false, so an entry that omits them is a free skill that leaves the page title alone. For
    /// example, "skill.meeting" sets renamesTitle: true and stays non-Pro, while "skill.flashcards"
    /// sets isPro: true and keeps the title. The task is set through an object initializer after
    /// the item is constructed.
    /// </summary>
    static MarketItem Skill(
        string id,
        string name,
        string tagline,
        string instructions,
        string request,
        AiTaskScope scope,
        bool isPro = false,
        bool renamesTitle = false) =>
        new(id, MarketCategory.AiSkills, name, tagline, isPro)
        {
            Skill = new AiTask(id, name, tagline, instructions, request, scope, renamesTitle),
        };

    /// <summary>
    /// Holds eighteen entries in a collection expression, and the store gets them in this order.
    /// Five use AiTaskScope.Rewrite: the meeting, English translation, both tone and step-by-step
    /// skills. Of those, only the meeting, translation and step-by-step entries rename the title.
    /// The other thirteen use AiTaskScope.Add, and most of their instructions start the output
    /// under a fixed "##" heading. Pro is set on five: flashcards, social posts, critique, risks
    /// and weekly split. Instruction texts are raw string literals, so their lines reach the task
    /// with the common indentation stripped.
    /// </summary>
    internal static readonly IReadOnlyList<MarketItem> All =
    [
        Skill(
            "skill.meeting",
            "Acta de reunión",
            "Convierte las notas de una reunión en un acta ordenada.",
            """
            Trabajo: convertir las notas sueltas de una reunión en un acta.
            - Estructura fija: "## Asistentes", "## Temas tratados", "## Decisiones", "## Tareas" y "## Pendiente de decidir".
            - En "Decisiones", una línea por decisión, en pasado y sin rodeos ("Se aprobó…", "Se descartó…").
            - En "Tareas", casillas - [ ] con el responsable entre paréntesis si la página lo dice.
            - Si un apartado no tiene nada, escribe "—" debajo en vez de quitarlo.
            - No inventes asistentes, fechas ni acuerdos que no estén en las notas.
            """,
            "Convierte estas notas en un acta de reunión.",
            AiTaskScope.Rewrite,
            renamesTitle: true),

        Skill(
            "skill.translate.en",
            "Traducir al inglés",
            "La página entera en inglés, con el mismo formato.",
            """
            Trabajo: traducir la página al inglés.
            - Traduce todo el texto manteniendo exactamente la misma estructura de bloques.
            - No traduzcas nombres propios, marcas, nombres de archivo ni el contenido de los bloques de código.
            - Usa inglés natural, no traducción literal: lo que suene raro en inglés se reformula.
            - Deja los enlaces y las imágenes tal cual.
            - Propón en <titulo> el título traducido.
            """,
            "Traduce esta página al inglés.",
            AiTaskScope.Rewrite,
            renamesTitle: true),

        Skill(
            "skill.tone.pro",
            "Tono profesional",
            "Sube el registro para que se pueda enseñar en el trabajo.",
            """
            Trabajo: pasar la página a un registro profesional.
            - Quita coloquialismos, emojis sueltos, exclamaciones y comentarios personales.
            - Usa frases completas, voz activa y vocabulario preciso del ámbito del que habla la página.
            - Mantén todos los datos, decisiones y cifras. No añadas relleno corporativo vacío.
            - Conserva la estructura de secciones y listas.
            """,
            "Pasa esta página a un tono profesional.",
            AiTaskScope.Rewrite),

        Skill(
            "skill.tone.friendly",
            "Tono cercano",
            "Baja el registro para que se lea fácil.",
            """
            Trabajo: pasar la página a un tono cercano y directo.
            - Tutea al lector, usa frases cortas y palabras del día a día.
            - Sustituye la jerga por su equivalente sencillo; si un término técnico hace falta, explícalo entre paréntesis la primera vez.
            - Mantén todos los datos y el orden. No caigas en el exceso de simpatía ni metas emojis por meterlos.
            """,
            "Pasa esta página a un tono cercano y fácil de leer.",
            AiTaskScope.Rewrite),

        Skill(
            "skill.table",
            "Tabla comparativa",
            "Saca una tabla con las opciones que aparecen en la página.",
            """
            Trabajo: comparar en una tabla las opciones que menciona la página.
            - Empieza con "## Comparativa" y una tabla en Markdown.
            - Las filas son las opciones; las columnas, los criterios que la propia página usa para valorarlas.
            - Rellena solo con lo que dice la página; lo que no diga, con "—".
            - Debajo de la tabla, una línea con la opción que sale mejor parada y por qué, si la página da base para decirlo.
            """,
            "Compara en una tabla las opciones de esta página.",
            AiTaskScope.Add),

        Skill(
            "skill.flashcards",
            "Fichas de memoria",
            "Pregunta y respuesta para repasar en voz alta.",
            """
            Trabajo: crear fichas de memoria con el contenido de la página.
            - Empieza con "## Fichas".
            - Cada ficha es una tabla de dos columnas con las cabeceras "Pregunta" y "Respuesta", o una lista "**P:** … / **R:** …".
            - Entre 10 y 20 fichas, una idea por ficha, sin preguntas que se contesten con sí o no.
            - Las respuestas, de una o dos frases, en las palabras más simples posibles.
            - Ordena de lo básico a lo específico. Todo debe salir de la página.
            """,
            "Hazme fichas de memoria con esta página.",
            AiTaskScope.Add,
            isPro: true),

        Skill(
            "skill.outline",
            "Esquema",
            "El índice jerárquico de todo lo que hay escrito.",
            """
            Trabajo: sacar el esquema de la página.
            - Empieza con "## Esquema".
            - Lista anidada con hasta tres niveles que refleje la jerarquía real de las ideas, no el orden en que están escritas.
            - Cada punto, de cinco palabras o menos.
            - Si detectas ideas sueltas que no encajan en ninguna rama, agrúpalas al final bajo "Sin clasificar".
            """,
            "Sácame el esquema de esta página.",
            AiTaskScope.Add),

        Skill(
            "skill.email",
            "Convertir en correo",
            "Un correo listo para enviar con lo que hay en la página.",
            """
            Trabajo: escribir un correo con lo que cuenta la página.
            - Empieza con "## Correo" y dentro: "**Asunto:**", un saludo, el cuerpo y una despedida.
            - El cuerpo, de tres párrafos como mucho, con lo importante en el primero.
            - Si hay peticiones o tareas, ponlas como lista al final del cuerpo.
            - No pongas datos de contacto, nombres ni fechas que no estén en la página: deja [ ] para que el usuario los rellene.
            """,
            "Escribe un correo con lo que hay en esta página.",
            AiTaskScope.Add),

        Skill(
            "skill.social",
            "Post para redes",
            "Tres versiones del mismo mensaje, cada una a su red.",
            """
            Trabajo: convertir la página en publicaciones para redes.
            - Empieza con "## Publicaciones" y escribe tres versiones bajo "### LinkedIn", "### X" y "### Instagram".
            - LinkedIn: hasta 1200 caracteres, primer renglón que enganche, párrafos de una o dos líneas y un cierre con pregunta.
            - X: hasta 280 caracteres, una sola idea.
            - Instagram: texto de pie de foto, tono cercano, con una llamada a la acción y hasta cinco etiquetas al final.
            - Nada de promesas ni cifras que la página no respalde.
            """,
            "Convierte esta página en publicaciones para redes.",
            AiTaskScope.Add,
            isPro: true),

        Skill(
            "skill.critique",
            "Abogado del diablo",
            "Busca los agujeros de lo que has escrito.",
            """
            Trabajo: criticar con rigor lo que propone la página.
            - Empieza con "## Lo que no cuadra".
            - Entre 4 y 8 objeciones, cada una con "**Objeción:**" y debajo "**Por qué importa:**" y "**Qué lo arreglaría:**".
            - Ataca supuestos sin comprobar, datos que faltan, riesgos ignorados y alternativas que no se consideraron.
            - Sé concreto y duro con las ideas, nunca con quien las escribió. No inventes hechos para reforzar una objeción.
            """,
            "Critica lo que propongo en esta página y busca sus fallos.",
            AiTaskScope.Add,
            isPro: true),

        Skill(
            "skill.decision",
            "Matriz de decisión",
            "Pesa las opciones con criterios y puntuación.",
            """
            Trabajo: montar una matriz de decisión con lo que plantea la página.
            - Empieza con "## Decisión" y una línea con la pregunta que hay que decidir.
            - Tabla en Markdown: una fila por opción, una columna por criterio y una última columna "Total".
            - Puntúa cada criterio de 1 a 5 basándote solo en lo que dice la página; si falta información, pon "?" y avísalo.
            - Debajo: "### Qué haría yo" con la opción recomendada en dos frases, y "### Qué falta saber" con lo que habría que averiguar antes.
            """,
            "Monta una matriz de decisión con las opciones de esta página.",
            AiTaskScope.Add),

        Skill(
            "skill.glossary",
            "Glosario",
            "Define los términos difíciles que aparecen.",
            """
            Trabajo: hacer el glosario de la página.
            - Empieza con "## Glosario" y una lista ordenada alfabéticamente.
            - Cada entrada: "**Término** — definición de una o dos frases", en el sentido concreto en que la página lo usa.
            - Incluye siglas, tecnicismos y palabras del ámbito que alguien de fuera no entendería.
            - No incluyas palabras corrientes ni términos que la página no use.
            """,
            "Hazme un glosario de los términos de esta página.",
            AiTaskScope.Add),

        Skill(
            "skill.timeline",
            "Línea de tiempo",
            "Ordena en el tiempo lo que cuenta la página.",
            """
            Trabajo: ordenar cronológicamente lo que cuenta la página.
            - Empieza con "## Línea de tiempo".
            - Una línea por hito: "**fecha o momento** — qué pasó", de lo más antiguo a lo más reciente.
            - Si una fecha es aproximada, escríbela como la página la dé ("a principios de curso"); no la conviertas en una fecha exacta.
            - Lo que no tenga fecha va al final bajo "### Sin fecha".
            """,
            "Ordena en una línea de tiempo lo que cuenta esta página.",
            AiTaskScope.Add),

        Skill(
            "skill.brainstorm",
            "Lluvia de ideas",
            "Veinte ideas nuevas a partir de lo que ya hay.",
            """
            Trabajo: proponer ideas nuevas a partir del tema de la página.
            - Empieza con "## Ideas" y una lista numerada de 20 ideas.
            - Agrúpalas en "### Lo seguro", "### Lo interesante" y "### Lo atrevido", con ideas cada vez más arriesgadas.
            - Cada idea, una línea: qué es y por qué encaja con lo que ya hay en la página.
            - No repitas ideas que la página ya proponga: señala esas aparte al final en una línea.
            """,
            "Dame ideas nuevas a partir de esta página.",
            AiTaskScope.Add),

        Skill(
            "skill.steps",
            "Paso a paso",
            "Convierte la explicación en instrucciones numeradas.",
            """
            Trabajo: convertir la página en un instructivo paso a paso.
            - Empieza con "## Antes de empezar" (lo que hace falta tener) y sigue con "## Pasos" numerados.
            - Cada paso empieza por un verbo en imperativo y hace una sola cosa.
            - Debajo de un paso que tenga truco, una línea en cursiva con el aviso.
            - Termina con "## Cómo saber que salió bien".
            - Usa únicamente la información de la página; si falta un paso, márcalo como "[falta: …]".
            """,
            "Convierte esta página en instrucciones paso a paso.",
            AiTaskScope.Rewrite,
            renamesTitle: true),

        Skill(
            "skill.risks",
            "Riesgos y plan B",
            "Qué puede salir mal y qué hacer si pasa.",
            """
            Trabajo: analizar los riesgos de lo que plantea la página.
            - Empieza con "## Riesgos" y una tabla con las columnas "Riesgo", "Probabilidad", "Impacto" y "Qué hacer si pasa".
            - Probabilidad e impacto, en Alta/Media/Baja, razonados a partir de lo que dice la página.
            - Entre 5 y 8 riesgos, ordenados del más grave al menos grave.
            - Después, "### Señales de alarma": qué habría que vigilar para enterarse a tiempo.
            """,
            "Analiza los riesgos de lo que propongo en esta página.",
            AiTaskScope.Add,
            isPro: true),

        Skill(
            "skill.sprint",
            "Reparto semanal",
            "Reparte las tareas en las semanas que tengas.",
            """
            Trabajo: repartir en semanas el trabajo que describe la página.
            - Empieza con "## Reparto" y una sección "### Semana N" por cada semana.
            - En cada semana, entre 3 y 5 tareas como - [ ], con una carga parecida en todas las semanas.
            - Respeta las dependencias y pon primero lo que desbloquea a lo demás.
            - Si la página dice cuántas semanas hay, úsalas; si no, reparte en cuatro y dilo en el chat.
            - Termina con "### Lo que se queda fuera" si no cabe todo.
            """,
            "Reparte en semanas el trabajo de esta página.",
            AiTaskScope.Add,
            isPro: true),

        Skill(
            "skill.research",
            "Qué investigar",
            "Las preguntas que faltan por responder.",
            """
            Trabajo: señalar lo que falta por averiguar en la página.
            - Empieza con "## Qué falta por saber".
            - Entre 5 y 10 preguntas concretas, cada una con una línea debajo: "*Dónde buscarlo:*" y un sitio o método razonable.
            - Ordena de lo que más bloquea a lo que menos.
            - Señala aparte, bajo "### Afirmaciones sin respaldo", las frases de la página que se dan por ciertas sin fuente.
            """,
            "Dime qué falta por investigar en esta página.",
            AiTaskScope.Add),
    ];
}
