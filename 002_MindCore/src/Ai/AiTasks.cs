/*
 * Holds a fixed catalogue of guided AI tasks as static readonly AiTask instances. Each one is
 * built from seven values: an id string, a short label, a one-line description, a multi-line
 * Spanish instruction block, a default user request, an AiTaskScope and a boolean flag. BuiltIn
 * gathers all of them into one list, and ById resolves an id by scanning that list. The prompts
 * refer to tags such as <titulo>, <nota> and <pagina_nueva>, so any change to a tag name must
 * match whatever reads the model's reply.
 */
namespace Mind.Core.Ai;

/// <summary>
/// Catalogo de tareas guiadas. Cada una es solo el texto del encargo.
/// </summary>
public static class AiTasks
{
    /// <summary>
    /// Rewrites the whole page in place (Rewrite scope) and asks the model to keep the structure
    /// and order unchanged. Its final flag is true, as it is for Proofread, Organize and Expand.
    /// Shorten is the only Rewrite task here whose flag is false.
    /// </summary>
    public static readonly AiTask Improve = new(
        "ai.improve",
        "Mejorar redacción",
        "Deja la página bien escrita sin cambiar lo que dice.",
        """
        Trabajo: mejorar la redacción de la página entera.
        - Arregla ortografía, tildes, puntuación, concordancia y frases que se entiendan a medias.
        - Corta las frases largas, quita muletillas y repeticiones, y usa un vocabulario preciso.
        - Respeta el significado, los datos, los nombres propios, las cifras y el idioma original.
        - Respeta la estructura: los mismos títulos, listas, tareas, tablas y bloques de código, en el mismo orden.
        - No añadas información nueva ni opiniones. No resumas: la página debe seguir diciendo lo mismo.
        - Si el título está mal escrito o no describe la página, propón uno mejor en <titulo>.
        """,
        "Mejora la redacción de toda la página.",
        AiTaskScope.Rewrite,
        true);

    /// <summary>
    /// Limits the model to fixing errors and tells it to leave correct sentences exactly as they
    /// are. It also asks for a short list of the changes in the chat, so the edits are described
    /// there rather than in the page text.
    /// </summary>
    public static readonly AiTask Proofread = new(
        "ai.proofread",
        "Corregir",
        "Solo ortografía y gramática, sin tocar el estilo.",
        """
        Trabajo: corregir la página sin reescribirla.
        - Cambia únicamente lo que está mal: ortografía, tildes, mayúsculas, puntuación y concordancia.
        - No cambies el estilo, ni el vocabulario, ni el orden de las frases, ni la estructura.
        - Si una frase está bien escrita, déjala exactamente igual.
        - Al final del chat, enumera en pocas líneas los cambios que hiciste.
        """,
        "Corrige la ortografía y la gramática de la página.",
        AiTaskScope.Rewrite,
        true);

    /// <summary>
    /// Uses Add scope, so the summary comes as new content rather than as a replacement. The prompt
    /// fixes the heading to "## Resumen" and the length to 3–6 points, or one short paragraph for a
    /// brief page.
    /// </summary>
    public static readonly AiTask Summarize = new(
        "ai.summarize",
        "Resumir",
        "Un resumen corto al final de la página.",
        """
        Trabajo: resumir la página.
        - Escribe un título de sección "## Resumen" y debajo el resumen.
        - Entre 3 y 6 puntos, o un párrafo corto si la página es breve.
        - Solo lo que está en la página: no inventes datos, fechas ni conclusiones.
        - Si la página tiene decisiones, cifras o fechas, que aparezcan en el resumen.
        """,
        "Resume esta página.",
        AiTaskScope.Add,
        false);

    /// <summary>
    /// Asks for "### Fase N · nombre" headings with "- [ ]" checkbox items, ordered by dependency.
    /// It adds a closing "### Riesgos" section only when the page gives grounds for it, and it
    /// forbids inventing dates.
    /// </summary>
    public static readonly AiTask Plan = new(
        "ai.plan",
        "Planificar",
        "Convierte lo que hay escrito en un plan por fases.",
        """
        Trabajo: sacar un plan de trabajo de lo que hay en la página.
        - Empieza con "## Plan" y, si se deduce de la página, una línea con el objetivo.
        - Divide el trabajo en fases con "### Fase 1 · nombre". Cada fase lleva sus tareas como - [ ].
        - Cada tarea empieza por un verbo, es concreta y se puede terminar de una sentada.
        - Ordena por dependencias: lo que hay que hacer antes va antes.
        - Si la página menciona fechas o plazos, ponlos junto a la fase. Si no, no te los inventes.
        - Termina con "### Riesgos" y 2 o 3 cosas que pueden salir mal, solo si la página da pistas para ello.
        """,
        "Saca un plan de trabajo a partir de esta página.",
        AiTaskScope.Add,
        false);

    /// <summary>
    /// The id is "ai.study", not a form of the field name. Any ById lookup must use that literal.
    /// </summary>
    public static readonly AiTask StudyPlan = new(
        "ai.study",
        "Plan de estudio",
        "Reparte el temario en sesiones con repasos.",
        """
        Trabajo: convertir los apuntes de la página en un plan de estudio.
        - Empieza con "## Plan de estudio".
        - Reparte el contenido en sesiones de entre 45 y 60 minutos, cada una con "### Sesión N · tema".
        - En cada sesión: qué leer o repasar, qué hacer (ejercicio, esquema, resumen) y cómo comprobar que quedó aprendido.
        - Intercala repasos de lo anterior siguiendo repetición espaciada (repaso al día siguiente, a la semana y al mes).
        - Marca con ⚠️ los temas que en la página aparezcan como dudas o como difíciles.
        - Usa solo el temario que hay en la página.
        """,
        "Hazme un plan de estudio con lo que hay en esta página.",
        AiTaskScope.Add,
        false);

    /// <summary>
    /// Asks for one infinitive-led checkbox per line, with the owner or deadline in parentheses
    /// when the page gives them. When the page has no tasks, the model is told to say so in the
    /// chat and not to propose a note.
    /// </summary>
    public static readonly AiTask Tasks = new(
        "ai.tasks",
        "Sacar tareas",
        "Todo lo que hay que hacer, como casillas.",
        """
        Trabajo: extraer las tareas pendientes de la página.
        - Empieza con "## Tareas" y una lista de - [ ].
        - Una tarea por línea, empezando por un verbo en infinitivo y diciendo qué hay que hacer exactamente.
        - Si la página dice quién se encarga o para cuándo es, ponlo al final entre paréntesis.
        - Incluye también lo que está implícito ("hay que hablar con X", "falta decidir Y").
        - No inventes tareas que la página no sugiere. Si no hay ninguna, dilo en el chat y no propongas nota.
        """,
        "Extrae las tareas pendientes de esta página.",
        AiTaskScope.Add,
        false);

    /// <summary>
    /// Another full-page Rewrite task. It may only reorder and reformat the page, never drop
    /// content, and it may propose a new title in &lt;titulo&gt;.
    /// </summary>
    public static readonly AiTask Organize = new(
        "ai.organize",
        "Ordenar",
        "Reorganiza la página con títulos y secciones.",
        """
        Trabajo: reorganizar la página sin perder nada.
        - Agrupa por temas y pon títulos "##" (y "###" si hace falta) que describan cada sección.
        - Convierte en listas lo que sea una enumeración, y en tabla lo que compare cosas por varios criterios.
        - Junta lo que esté repetido y deja el orden más lógico para leerla de arriba abajo.
        - Conserva todas las ideas, datos, enlaces e imágenes: solo cambia el orden y el formato.
        - Propón en <titulo> un título que describa la página si el actual no lo hace.
        """,
        "Reorganiza esta página con títulos claros y un orden lógico.",
        AiTaskScope.Rewrite,
        true);

    /// <summary>
    /// Has Add scope, but the prompt asks for between 2 and 20 &lt;pagina_nueva titulo="..."&gt;
    /// blocks instead of a &lt;nota&gt;. A single-topic page should produce no blocks, just a
    /// message in the chat.
    /// </summary>
    public static readonly AiTask Split = new(
        "ai.split",
        "Separar en páginas",
        "Reparte los apuntes en varias páginas, una por tema.",
        """
        Trabajo: repartir los apuntes de la página en varias páginas nuevas, una por tema.
        - Lee la página entera y decide qué temas distintos hay. Cada tema va a su propia página.
        - Por cada página escribe <pagina_nueva titulo="Título">contenido</pagina_nueva>, con un título corto que diga de qué trata.
        - Dentro de cada página ordena su parte con títulos "##", listas y tablas en Markdown, sin el título como primer encabezado.
        - No pierdas nada: cada idea, dato, enlace e imagen de la página tiene que acabar en alguna de las nuevas.
        - No resumas ni recortes. Si algo sirve para dos temas, ponlo en el que más encaje.
        - Entre 2 y 20 páginas. Si la página solo trata un tema, dilo en el chat y no crees ninguna.
        - No uses <nota>: la página abierta se queda como está y las nuevas se crean dentro de ella.
        """,
        "Reparte mis apuntes en varias páginas, una por tema.",
        AiTaskScope.Add,
        false);

    /// <summary>
    /// Asks the model to pick up exactly where the page ends, in the same tone and language,
    /// without repeating or summarising what is already written. When the direction of the page is
    /// unclear, the model states its guess in one chat line.
    /// </summary>
    public static readonly AiTask Continue = new(
        "ai.continue",
        "Continuar",
        "Sigue escribiendo por donde lo dejaste.",
        """
        Trabajo: continuar la página.
        - Sigue justo por donde termina, con el mismo tono, el mismo idioma y el mismo nivel de detalle.
        - No repitas lo que ya está escrito ni lo resumas: escribe lo que vendría después.
        - Escribe una continuación de verdad: varios párrafos, o todos los puntos que le faltan a la lista o a la sección,
          hasta cerrar la idea que se estaba desarrollando.
        - Si no está claro hacia dónde va la página, escribe lo más razonable y dilo en una línea en el chat.
        """,
        "Continúa escribiendo esta página siguiendo su estilo y su tema.",
        AiTaskScope.Add,
        false);

    /// <summary>
    /// In a raw string literal, the whitespace in front of the closing quotes is removed from every
    /// line. The example bullet therefore keeps its relative layout: the bold idea sits on the
    /// bullet, and the body is indented two more spaces below it. The prompt sets a minimum of
    /// three times the original length.
    /// </summary>
    public static readonly AiTask Expand = new(
        "ai.expand",
        "Desarrollar",
        "Convierte los apuntes sueltos en texto completo.",
        """
        Trabajo: desarrollar a fondo la página. El resultado tiene que ser mucho más largo y completo que el original:
        como mínimo el triple de texto. Quedarse corto es el error más grave de este trabajo.
        - Recorre cada título, viñeta y apunte en el mismo orden y desarrolla cada uno por separado. No te saltes ninguno
          ni juntes varios en un solo párrafo.
        - Para cada punto escribe entre uno y tres párrafos completos: qué significa, por qué importa o por qué ocurre,
          cómo se ve en la práctica y un ejemplo concreto.
        - Explica lo que está abreviado y define los términos técnicos la primera vez que aparecen.
        - Conserva la estructura: los mismos títulos y el mismo orden. Si un punto es una viñeta, deja la idea en negrita en la
          viñeta y pon el desarrollo debajo, sangrado con dos espacios, para que quede dentro de ella:

          - **La idea**

            Su desarrollo en uno o varios párrafos.

        - Puedes añadir contexto, explicaciones y ejemplos de conocimiento general. No inventes cifras, fechas, citas ni
          nombres que no estén en la página.
        - Si un apunte no se entiende, desarróllalo con la interpretación más razonable y márcalo con ❓.
        - No cierres con un resumen ni con conclusiones de relleno: cada párrafo tiene que aportar algo nuevo.
        """,
        "Desarrolla a fondo toda esta página: cada punto con su explicación completa, sin saltarte ninguno.",
        AiTaskScope.Rewrite,
        true);

    /// <summary>
    /// Targets roughly half the original length while keeping every fact and heading. It is a
    /// Rewrite task whose final flag is false, unlike the other Rewrite tasks.
    /// </summary>
    public static readonly AiTask Shorten = new(
        "ai.shorten",
        "Acortar",
        "La misma página, pero a la mitad.",
        """
        Trabajo: acortar la página.
        - Deja la página aproximadamente a la mitad sin perder ninguna idea, dato, cifra ni decisión.
        - Quita rodeos, repeticiones, ejemplos de más y frases que no aportan.
        - Conserva los títulos y la estructura; recorta dentro de cada sección.
        - No cambies el idioma ni el tono.
        """,
        "Acorta esta página a la mitad sin perder información.",
        AiTaskScope.Rewrite,
        false);

    /// <summary>
    /// Requires the heading "## En palabras sencillas" and a closing "### Lo mínimo que hay que
    /// recordar" section with exactly three points. The explanations may only cover what the page
    /// itself contains.
    /// </summary>
    public static readonly AiTask Explain = new(
        "ai.explain",
        "Explicar fácil",
        "Lo difícil de la página, contado en simple.",
        """
        Trabajo: explicar de forma sencilla lo que hay en la página.
        - Empieza con "## En palabras sencillas".
        - Explica los conceptos difíciles como se los explicarías a alguien que se acaba de asomar al tema.
        - Usa comparaciones del día a día y frases cortas. Nada de jerga sin traducir.
        - Al final, "### Lo mínimo que hay que recordar" con 3 puntos.
        - Explica solo lo que aparece en la página.
        """,
        "Explícame de forma sencilla lo que hay en esta página.",
        AiTaskScope.Add,
        false);

    /// <summary>
    /// Asks for 6 to 12 numbered questions, ordered from easy to hard, followed by a "###
    /// Respuestas" section. Each answer is keyed by its question's number and must be deducible
    /// from the page.
    /// </summary>
    public static readonly AiTask Quiz = new(
        "ai.quiz",
        "Preguntas de examen",
        "Se autoevalúa con lo que hay escrito.",
        """
        Trabajo: crear preguntas para repasar la página.
        - Empieza con "## Preguntas de repaso".
        - Entre 6 y 12 preguntas numeradas, de lo más fácil a lo más difícil, sobre lo que hay en la página.
        - Mezcla preguntas de definición, de relación entre ideas y de aplicar lo aprendido a un caso.
        - Después, "### Respuestas" con la respuesta de cada una, breve y con el número delante.
        - Todas las respuestas tienen que poder deducirse de la página.
        """,
        "Hazme preguntas de repaso sobre esta página, con sus respuestas.",
        AiTaskScope.Add,
        false);

    /// <summary>
    /// Static fields are initialized in textual order, so this list must stay below every task it
    /// names. If it were moved above them, it would capture null entries. The list order differs
    /// from the declaration order, and it contains all 13 declared tasks.
    /// </summary>
    public static readonly IReadOnlyList<AiTask> BuiltIn =
    [
        Improve, Summarize, Plan, Tasks, Organize, Split, Continue, Proofread,
        Explain, StudyPlan, Quiz, Expand, Shorten,
    ];

    /// <summary>
    /// Does a linear scan with ordinal, case-sensitive string equality and returns the first match,
    /// or null when no id matches. For example, "ai.study" returns StudyPlan, but "AI.study" or
    /// "ai.studyplan" return null. The shown ids are all distinct and non-null, so a null argument
    /// also yields null.
    /// </summary>
    public static AiTask? ById(string id) => BuiltIn.FirstOrDefault(t => t.Id == id);
}
