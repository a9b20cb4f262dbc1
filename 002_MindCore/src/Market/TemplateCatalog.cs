/*
 * Defines the store's twelve page templates, each a MarketItem in the Templates category whose
 * Template property holds a PageTemplate built from a Markdown body. The Template helper passes
 * name and tagline both to the item and to the PageTemplate, so the two always carry the same
 * text. MarketCatalog's static constructor appends this list right after the AI skills, which
 * fixes where these items sit in MarketCatalog.All and so in InCategory and Search results. Each
 * id uses the "tpl." prefix and must be unique in the whole store, since MarketCatalog builds its
 * id index with ToDictionary, which throws on duplicates.
 */
using Mind.Core.Pages;

namespace Mind.Core.Market;

/// <summary>Plantillas listas para empezar: una página de viaje, un presupuesto, un informe de fallo.</summary>
internal static class TemplateCatalog
{
    /// <summary>
    /// isPro and usesDate both default to false, so only entries that pass them by name change
    /// either flag. usesDate reaches PageTemplate as its UsesDate argument, and nothing else in
    /// this method reads it. The icon is handed to PageTemplate as a plain string; every entry here
    /// writes it as "emoji:" followed by a hex code. Only Template is set in the object
    /// initializer.
    /// </summary>
    private static MarketItem Template(
        string id, string name, string icon, string tagline, string body, bool isPro = false, bool usesDate = false)
        => new(id, MarketCategory.Templates, name, tagline, isPro)
        {
            Template = new PageTemplate(name, icon, tagline, body, UsesDate: usesDate)
        };

    /// <summary>
    /// Three templates set usesDate (tpl.weekly, tpl.workout, tpl.budget) and three are Pro
    /// (tpl.onepager, tpl.crm, tpl.thesis). Bodies are C# raw string literals, which strip the
    /// whitespace before the closing quotes from every line. That is why headings like "## Por día"
    /// start at column zero rather than at twelve spaces, which Markdown would read as code. A
    /// non-blank content line indented less than the closing quotes fails to compile. The newline
    /// just before the closing quotes is dropped, so a body ending in one blank line, such as
    /// tpl.recipe, ends with a single "\n" after its last heading. The ``` fence lines in tpl.bug
    /// need no escaping, because the literal is delimited by quotes.
    /// </summary>
    internal static readonly IReadOnlyList<MarketItem> All =
    [
        Template("tpl.weekly", "Semana", "emoji:1f5d3", "Planifica el lunes y cierra el viernes.",
            """
            ## Las tres cosas que sí o sí

            - [ ]
            - [ ]
            - [ ]

            ## Por día

            | Día | Lo importante | Citas |
            | --- | --- | --- |
            | Lunes |  |  |
            | Martes |  |  |
            | Miércoles |  |  |
            | Jueves |  |  |
            | Viernes |  |  |

            ## Cierre de la semana

            **Lo que salió bien:**

            **Lo que se atascó:**

            **Lo que arrastro a la semana que viene:**
            """, usesDate: true),

        Template("tpl.okr", "Objetivos del trimestre", "emoji:1f3af", "Objetivos y resultados medibles.",
            """
            **Trimestre:**

            ## Objetivo 1

            *Por qué importa:*

            | Resultado | Ahora | Meta | Estado |
            | --- | --- | --- | --- |
            |  |  |  | 🟡 |
            |  |  |  | 🟡 |

            ## Objetivo 2

            *Por qué importa:*

            | Resultado | Ahora | Meta | Estado |
            | --- | --- | --- | --- |
            |  |  |  | 🟡 |

            ## Lo que decidí no hacer este trimestre

            -
            """),

        Template("tpl.book", "Ficha de lectura", "emoji:1f4da", "Lo que te llevas de un libro.",
            """
            **Autor:**
            **Terminado el:**
            **Valoración:** ⭐⭐⭐⭐☆

            ## En una frase

            ## Ideas que me llevo

            -
            -
            -

            ## Frases subrayadas

            >

            ## Qué voy a hacer con esto

            - [ ]
            """),

        Template("tpl.recipe", "Receta", "emoji:1f373", "Ingredientes, pasos y notas.",
            """
            **Para:** 2 personas · **Tiempo:** 30 min

            ## Ingredientes

            - [ ]
            - [ ]

            ## Pasos

            1.
            2.
            3.

            ## Notas para la próxima vez

            """),

        Template("tpl.trip", "Viaje", "emoji:1f9f3", "Todo el viaje en una página.",
            """
            **Destino:**
            **Fechas:**

            ## Reservas

            | Qué | Cuándo | Referencia |
            | --- | --- | --- |
            | Vuelo |  |  |
            | Alojamiento |  |  |

            ## Maleta

            - [ ] Documentación
            - [ ] Cargadores
            - [ ]

            ## Qué ver

            -

            ## Presupuesto

            | Concepto | Previsto | Real |
            | --- | --- | --- |
            |  |  |  |
            """),

        Template("tpl.workout", "Entrenamiento", "emoji:1f3cb", "La rutina y lo que vas levantando.",
            """
            **Rutina:** · **Semana:**

            | Ejercicio | Series × Reps | Peso | Sensación |
            | --- | --- | --- | --- |
            |  |  |  |  |
            |  |  |  |  |

            ## Cómo me sentí

            ## Para el próximo día

            - [ ]
            """, usesDate: true),

        Template("tpl.budget", "Presupuesto del mes", "emoji:1f4b0", "Entra, sale y queda.",
            """
            **Mes:**

            ## Entra

            | Concepto | Importe |
            | --- | --- |
            |  |  |

            ## Sale

            | Concepto | Previsto | Real |
            | --- | --- | --- |
            | Fijos |  |  |
            | Comida |  |  |
            | Transporte |  |  |
            | Ocio |  |  |

            ## Queda

            **Ahorro del mes:**

            ## Notas

            """, usesDate: true),

        Template("tpl.retro", "Retrospectiva", "emoji:1f504", "Qué mantener, qué cambiar, qué probar.",
            """
            **Periodo:**

            ## Seguir haciendo

            -

            ## Dejar de hacer

            -

            ## Empezar a hacer

            -

            ## Acuerdos

            - [ ]
            """),

        Template("tpl.onepager", "Propuesta en una página", "emoji:1f4c4", "Vender una idea sin marear.",
            """
            ## El problema

            ## La propuesta

            ## Por qué ahora

            ## Qué hace falta

            | Recurso | Cuánto |
            | --- | --- |
            |  |  |

            ## Cómo sabremos que funcionó

            -

            ## Qué pasa si no hacemos nada

            """, isPro: true),

        Template("tpl.crm", "Ficha de cliente", "emoji:1f91d", "Con quién hablas y en qué punto estás.",
            """
            **Empresa:**
            **Contacto:** · **Cargo:**
            **Estado:** 🟡 En conversación

            ## Qué necesitan

            ## Historial

            | Fecha | Qué pasó | Siguiente paso |
            | --- | --- | --- |
            |  |  |  |

            ## Objeciones

            -

            ## Próxima acción

            - [ ]
            """, isPro: true),

        Template("tpl.bug", "Informe de fallo", "emoji:1f41e", "Para que otro pueda reproducirlo.",
            """
            **Dónde pasa:** · **Versión:**
            **Gravedad:** 🔴 Alta

            ## Qué debería pasar

            ## Qué pasa en realidad

            ## Cómo reproducirlo

            1.
            2.
            3.

            ## Pistas

            ```
            ```

            ## Estado

            - [ ] Reproducido
            - [ ] Causa encontrada
            - [ ] Arreglado
            """),

        Template("tpl.thesis", "Trabajo académico", "emoji:1f393", "El esqueleto de un trabajo largo.",
            """
            **Asignatura:** · **Entrega:**

            ## Pregunta de investigación

            ## Estado

            - [ ] Bibliografía
            - [ ] Guion
            - [ ] Primer borrador
            - [ ] Revisión
            - [ ] Entregado

            ## Guion

            1. Introducción
            2. Marco teórico
            3. Metodología
            4. Resultados
            5. Conclusiones

            ## Fuentes

            | Autor y año | Qué aporta | Dónde lo uso |
            | --- | --- | --- |
            |  |  |  |

            ## Dudas para el tutor

            -
            """, isPro: true)
    ];
}
