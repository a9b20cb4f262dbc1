/*
 * Builds the store's sticker packs and accent-colour themes as two fixed lists of MarketItem.
 * MarketCatalog's static constructor appends these lists after the skills, templates and widgets
 * and before the hats. Pack turns each (File, Label) tuple into a Sticker that also carries the
 * pack's folder, and appends one of three style names to the tagline. Theme wraps a pair of hex
 * colours in a MarketAccent. Both helpers set the category themselves, so an entry here cannot be
 * filed under another category. Ids must stay unique across the whole store, because MarketCatalog
 * indexes every item with ToDictionary, which throws on a repeated key.
 */
namespace Mind.Core.Market;

/// <summary>Los packs de stickers y los temas de color del escaparate.</summary>
internal static class LookCatalog
{
    /// <summary>
    /// The style names reach every pack tagline through Pack's "{tagline} · {style}" format, so
    /// "Cómo va cada cosa." with Ilustrado becomes "Cómo va cada cosa. · Ilustrado a mano". Because
    /// they are consts, they are inlined into AllStickers, and no field initialisation order can
    /// leave them unset.
    /// </summary>
    private const string Ilustrado = "Ilustrado a mano";
    /// <summary>
    /// Used by the five packs from stk.marcas to stk.animo; editing this text changes all five
    /// taglines at once.
    /// </summary>
    private const string Linea = "Trazo sobre placa blanca";
    /// <summary>
    /// Used by the last five packs, stk.reacciones to stk.deporte.
    /// </summary>
    private const string Plano = "Vector de color plano";

    // ============================================================================================
    //  Stickers
    // ============================================================================================

    private static MarketItem Pack(
        string id, string name, string tagline, string style, string folder,
        (string File, string Label)[] stickers, bool isPro = false)
        => new(id, MarketCategory.Stickers, name, $"{tagline} · {style}", isPro)
        {
            Stickers = [.. stickers.Select(s => new Sticker(folder, s.File, s.Label))]
        };

    /// <summary>
    /// Sixteen packs of eight stickers each; MarketCatalog.CountIn(Stickers) counts packs, so it
    /// returns 16, not 128. Five packs (celebracion, prioridad, animo, viaje, deporte) pass isPro:
    /// true, and the rest keep the default false. In every pack the folder argument repeats the
    /// part of the id after "stk.", but Pack does not derive one from the other. File names such as
    /// "corazon", "cafe", "duda", "portatil" and "montana" occur in two packs each, and each
    /// occurrence carries its own folder. This list order is the order InCategory and Search return
    /// these items in.
    /// </summary>
    internal static readonly IReadOnlyList<MarketItem> AllStickers =
    [
        Pack("stk.estados", "Estados", "Cómo va cada cosa.", Ilustrado, "estados",
        [
            ("hecho", "Hecho"), ("en-curso", "En curso"), ("bloqueado", "Bloqueado"), ("pendiente", "Pendiente"),
            ("revisar", "Revisar"), ("aprobado", "Aprobado"), ("cancelado", "Cancelado"), ("urgente", "Urgente")
        ]),

        Pack("stk.estudio", "Estudio", "Para apuntes, dudas y repasos.", Ilustrado, "estudio",
        [
            ("idea", "Idea"), ("duda", "Duda"), ("examen", "Examen"), ("repasar", "Repasar"),
            ("clave", "Clave"), ("definicion", "Definición"), ("ejemplo", "Ejemplo"), ("truco", "Truco")
        ]),

        Pack("stk.trabajo", "Trabajo", "Reuniones, entregas y clientes.", Ilustrado, "trabajo",
        [
            ("reunion", "Reunión"), ("entrega", "Entrega"), ("cliente", "Cliente"), ("presupuesto", "Presupuesto"),
            ("decision", "Decisión"), ("riesgo", "Riesgo"), ("seguimiento", "Seguimiento"), ("acuerdo", "Acuerdo")
        ]),

        Pack("stk.avisos", "Avisos", "Lo que no se puede pasar por alto.", Ilustrado, "avisos",
        [
            ("ojo", "¡Ojo!"), ("no-olvidar", "No olvidar"), ("leer-esto", "Leer esto"), ("preguntar", "Preguntar"),
            ("verificar", "Verificar"), ("borrador", "Borrador"), ("final", "Final"), ("actualizar", "Actualizar")
        ]),

        Pack("stk.celebracion", "Celebración", "Cuando algo sale bien.", Ilustrado, "celebracion",
        [
            ("genial", "¡Genial!"), ("logrado", "Logrado"), ("record", "Récord"), ("hito", "Hito"),
            ("nivel-up", "Nivel up"), ("top", "Top"), ("mas-uno", "+1"), ("fin", "Fin")
        ], isPro: true),

        Pack("stk.prioridad", "Prioridad", "P0, P1 y cuándo toca cada cosa.", Ilustrado, "prioridad",
        [
            ("p0", "P0 · ahora"), ("p1", "P1 · alta"), ("p2", "P2 · media"), ("p3", "P3 · baja"),
            ("hoy", "Hoy"), ("esta-semana", "Esta semana"), ("algun-dia", "Algún día"), ("esperando", "Esperando")
        ], isPro: true),

        Pack("stk.marcas", "Marcas", "Para señalar sin colorear la página.", Linea, "marcas",
        [
            ("check", "Correcto"), ("cruz", "Incorrecto"), ("estrella", "Destacado"), ("fuego", "Caliente"),
            ("rayo", "Rápido"), ("corazon", "Favorito"), ("chincheta", "Fijado"), ("bandera", "Marcado")
        ]),

        Pack("stk.flechas", "Flechas", "Para conectar ideas y marcar dirección.", Linea, "flechas",
        [
            ("derecha", "Sigue"), ("izquierda", "Vuelve"), ("arriba", "Sube"), ("abajo", "Baja"),
            ("sube", "Mejora"), ("baja", "Empeora"), ("repetir", "Repetir"), ("sumar", "Añadir")
        ]),

        Pack("stk.oficina", "Oficina", "El día a día del escritorio.", Linea, "oficina",
        [
            ("portatil", "Portátil"), ("cafe", "Café"), ("agenda", "Agenda"), ("carpeta", "Carpeta"),
            ("telefono", "Teléfono"), ("grafico", "Gráfico"), ("reloj", "Reloj"), ("clip", "Clip")
        ]),

        Pack("stk.naturaleza", "Naturaleza", "Para diarios y notas tranquilas.", Linea, "naturaleza",
        [
            ("arbol", "Árbol"), ("flor", "Flor"), ("sol", "Sol"), ("luna", "Luna"),
            ("montana", "Montaña"), ("ola", "Ola"), ("hoja", "Hoja"), ("nube", "Nube")
        ]),

        Pack("stk.animo", "Ánimo", "Cómo te pilló el día.", Linea, "animo",
        [
            ("contento", "Contento"), ("pensando", "Pensando"), ("sorpresa", "Sorpresa"), ("cansado", "Cansado"),
            ("enfadado", "Enfadado"), ("tranquilo", "Tranquilo"), ("guino", "Guiño"), ("apurado", "Apurado")
        ], isPro: true),

        Pack("stk.reacciones", "Reacciones", "Para responder en un vistazo.", Plano, "reacciones",
        [
            ("bien", "Bien"), ("mal", "Mal"), ("corazon", "Me encanta"), ("risa", "Risa"),
            ("fiesta", "Fiesta"), ("duda", "Duda"), ("asombro", "Asombro"), ("aplauso", "Aplauso")
        ]),

        Pack("stk.tecnologia", "Tecnología", "Para notas de desarrollo y cacharros.", Plano, "tecnologia",
        [
            ("portatil", "Portátil"), ("movil", "Móvil"), ("teclado", "Teclado"), ("raton", "Ratón"),
            ("enchufe", "Enchufe"), ("disquete", "Guardar"), ("satelite", "Señal"), ("robot", "Robot")
        ]),

        Pack("stk.comida", "Comida", "Recetas, menús y listas de la compra.", Plano, "comida",
        [
            ("cafe", "Café"), ("pizza", "Pizza"), ("manzana", "Manzana"), ("croissant", "Croissant"),
            ("chocolate", "Chocolate"), ("ramen", "Ramen"), ("ensalada", "Ensalada"), ("vino", "Vino")
        ]),

        Pack("stk.viaje", "Viaje", "Para planear escapadas.", Plano, "viaje",
        [
            ("avion", "Avión"), ("playa", "Playa"), ("mapa", "Mapa"), ("mochila", "Mochila"),
            ("coche", "Coche"), ("montana", "Montaña"), ("maleta", "Maleta"), ("foto", "Foto")
        ], isPro: true),

        Pack("stk.deporte", "Deporte", "Entrenos, marcas y competición.", Plano, "deporte",
        [
            ("futbol", "Fútbol"), ("correr", "Correr"), ("pesas", "Pesas"), ("bici", "Bici"),
            ("tenis", "Tenis"), ("baloncesto", "Baloncesto"), ("medalla", "Medalla"), ("natacion", "Natación")
        ], isPro: true)
    ];

    // ============================================================================================
    //  Temas
    // ============================================================================================

    private static MarketItem Theme(string id, string name, string tagline, string dark, string light, bool isPro = false)
        => new(id, MarketCategory.Themes, name, tagline, isPro) { Accent = new MarketAccent(dark, light) };

    /// <summary>
    /// Ten themes; only thm.neon, thm.magenta and thm.oro are Pro. The first colour goes to
    /// MarketAccent's dark parameter and the second to light, both as #RRGGBB strings; for example,
    /// thm.violeta passes "#A78BFA" and "#7C3AED". Unlike Pack, Theme leaves the tagline as
    /// written, and it sets Accent instead of Stickers. MarketCatalog appends this list after
    /// AllStickers, so themes follow every sticker pack in MarketCatalog.All and in a Search with
    /// no category.
    /// </summary>
    internal static readonly IReadOnlyList<MarketItem> AllThemes =
    [
        Theme("thm.violeta", "Violeta", "Morado eléctrico sobre el fondo oscuro.", "#A78BFA", "#7C3AED"),
        Theme("thm.ambar", "Ámbar", "Cálido, como una lámpara de escritorio.", "#FBBF24", "#B45309"),
        Theme("thm.cielo", "Cielo", "Azul limpio para leer sin cansarte.", "#60A5FA", "#2563EB"),
        Theme("thm.coral", "Coral", "Rojo suave con carácter.", "#FB7185", "#E11D48"),
        Theme("thm.menta", "Menta", "Un verde más fresco que el de serie.", "#5EEAD4", "#0D9488"),
        Theme("thm.arena", "Arena", "Tonos tierra para notas sin ruido.", "#D6BC94", "#92400E"),
        Theme("thm.neon", "Neón", "Verde lima de terminal antigua.", "#A3E635", "#4D7C0F", isPro: true),
        Theme("thm.magenta", "Magenta", "Rosa intenso, para las notas personales.", "#F472B6", "#DB2777", isPro: true),
        Theme("thm.acero", "Acero", "Gris azulado, discreto del todo.", "#94A3B8", "#475569"),
        Theme("thm.oro", "Oro", "Dorado sobrio para la versión Pro.", "#E3C27E", "#A16207", isPro: true)
    ];
}
