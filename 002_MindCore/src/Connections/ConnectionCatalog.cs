/*
 * Defines the fixed catalog of external services as static ConnectionService instances. Each is
 * built from constructor arguments (id, name, blurb, logo, auth kind, actions) plus initializer
 * settings for endpoints, scopes, help and setup text, and flags. All lists them in a set order,
 * Working and Search filter that list, and Find looks one up by id. C# runs static field
 * initializers in textual order, so All must stay below the service fields and Working below All;
 * moved above them, they would read nulls.
 */
using Mind.Core.Text;

namespace Mind.Core.Connections;

/// <summary>
/// Every service Mind knows how to reach. Those marked
/// <see cref="ConnectionService.IsComingSoon"/> are listed but left out of
/// <see cref="Working"/>.
/// </summary>
public static class ConnectionCatalog
{
    /// <summary>
    /// Uses the device-code flow, so it sets DeviceUrl rather than AuthorizeUrl. It is one of only
    /// two entries here that leave IsComingSoon unset, so it lands in Working.
    /// </summary>
    public static readonly ConnectionService GitHub = new(
        id: "cx.github",
        name: "GitHub",
        blurb: "Trae issues y pull requests a tus notas, y saca issues de tus tareas.",
        logo: "brand:github",
        auth: ConnectionAuth.DeviceCode,
        actions: new[]
        {
            Act("github.issues", "Traer issues", "Mete en la página los issues abiertos de un repositorio."),
            Act("github.pulls", "Traer pull requests", "Lo mismo con los pull requests pendientes de revisar."),
            Act("github.create", "Crear un issue", "La página abierta se convierte en un issue del repositorio."),
        })
    {
        // Scopes is one space-separated string holding two scopes.
        DeviceUrl = "https://github.com/login/device/code",
        TokenUrl = "https://github.com/login/oauth/access_token",
        Scopes = "repo read:user",
        HelpUrl = "https://github.com/settings/developers",
        Setup = "Crea una OAuth App en GitHub (Settings → Developer settings → OAuth Apps), activa «Device flow» y pega aquí su Client ID.",
    };

    /// <summary>
    /// Authorization-code flow, so it sets AuthorizeUrl instead of DeviceUrl. Because IsComingSoon
    /// is set, it stays in All and can still be found by Find and Search, but it is dropped from
    /// Working.
    /// </summary>
    public static readonly ConnectionService Gmail = new(
        id: "cx.gmail",
        name: "Gmail",
        blurb: "Manda la página por correo sin salir de Mind.",
        logo: "brand:gmail",
        auth: ConnectionAuth.AuthorizationCode,
        actions: new[]
        {
            Act("gmail.send", "Enviar la página", "Abre un borrador con la nota ya escrita y la manda desde tu cuenta."),
            Act("gmail.draft", "Guardar como borrador", "Lo deja en borradores para que lo repases en Gmail."),
        })
    {
        // These endpoint strings are repeated literally in Calendar and Drive; editing one entry
        // leaves the others unchanged.
        AuthorizeUrl = "https://accounts.google.com/o/oauth2/v2/auth",
        TokenUrl = "https://oauth2.googleapis.com/token",
        Scopes = "https://www.googleapis.com/auth/gmail.compose openid email",
        HelpUrl = "https://console.cloud.google.com/apis/credentials",
        Setup = "Crea unas credenciales de tipo «Aplicación de escritorio» en Google Cloud y añade http://127.0.0.1:47821/conexiones/ como URI de redirección.",
        IsComingSoon = true,
    };

    /// <summary>
    /// Also coming soon, so it is listed in All but left out of Working.
    /// </summary>
    public static readonly ConnectionService Calendar = new(
        id: "cx.calendar",
        name: "Google Calendar",
        blurb: "Las tareas con fecha se convierten en eventos.",
        logo: "brand:googlecalendar",
        auth: ConnectionAuth.AuthorizationCode,
        actions: new[]
        {
            Act("calendar.create", "Crear un evento", "De una tarea de la página, con su día y su hora si los tiene."),
            Act("calendar.day", "Traer la agenda", "Mete en la nota lo que tienes hoy o el día que elijas."),
        })
    {
        AuthorizeUrl = "https://accounts.google.com/o/oauth2/v2/auth",
        TokenUrl = "https://oauth2.googleapis.com/token",
        Scopes = "https://www.googleapis.com/auth/calendar.events openid email",
        HelpUrl = "https://console.cloud.google.com/apis/credentials",
        Setup = "Las mismas credenciales de escritorio que Gmail; basta con activar también la API de Calendar.",
        IsComingSoon = true,
    };

    /// <summary>
    /// Uses API-key auth, so it has no endpoints or scopes. ConnectionClients.IsConfigured counts
    /// ApiKey services as configured even when no client id is stored.
    /// </summary>
    public static readonly ConnectionService Claude = new(
        id: "cx.claude",
        name: "Claude",
        blurb: "Usa tu propia clave de Anthropic en vez del cupo de Obmetro.",
        logo: "brand:claude",
        auth: ConnectionAuth.ApiKey,
        actions: new[]
        {
            Act("claude.key", "Cupo propio", "Con tu clave, los trabajos de IA dejan de gastar tokens de tu plan de Mind."),
        })
    {
        // Only help and setup text are set, since the key-based flow needs no endpoints.
        HelpUrl = "https://console.anthropic.com/settings/keys",
        Setup = "Saca una clave en console.anthropic.com → API Keys y pégala aquí. Se guarda cifrada en este PC.",
    };

    /// <summary>
    /// Sets no Scopes, unlike the other authorization-code services in this catalog.
    /// </summary>
    public static readonly ConnectionService Notion = new(
        id: "cx.notion",
        name: "Notion",
        blurb: "Trae páginas de Notion a Mind sin copiar y pegar.",
        logo: "brand:notion",
        auth: ConnectionAuth.AuthorizationCode,
        actions: new[]
        {
            Act("notion.import", "Importar una página", "La convierte en una página de Mind con su formato."),
            Act("notion.search", "Buscar", "Busca en tu Notion y enlaza el resultado."),
        })
    {
        AuthorizeUrl = "https://api.notion.com/v1/oauth/authorize",
        TokenUrl = "https://api.notion.com/v1/oauth/token",
        HelpUrl = "https://www.notion.so/my-integrations",
        Setup = "Crea una integración pública en notion.so/my-integrations y apunta su URI de redirección a http://127.0.0.1:47821/conexiones/.",
        IsComingSoon = true,
    };

    /// <summary>
    /// Its logo uses the "icon:" prefix, while every other entry uses "brand:". It is flagged both
    /// IsPro and IsComingSoon.
    /// </summary>
    public static readonly ConnectionService Slack = new(
        id: "cx.slack",
        name: "Slack",
        blurb: "Manda una nota a un canal tal y como está.",
        logo: "icon:slack-logo",
        auth: ConnectionAuth.AuthorizationCode,
        actions: new[]
        {
            Act("slack.post", "Mandar al canal", "Publica la página en el canal que elijas."),
            Act("slack.save", "Guardar un mensaje", "Trae un mensaje de Slack a la página."),
        })
    {
        // Scopes is a space-separated string, the same convention used by the other entries.
        AuthorizeUrl = "https://slack.com/oauth/v2/authorize",
        TokenUrl = "https://slack.com/api/oauth.v2.access",
        Scopes = "chat:write channels:read",
        HelpUrl = "https://api.slack.com/apps",
        Setup = "Crea una app en api.slack.com/apps y añade http://127.0.0.1:47821/conexiones/ a sus Redirect URLs.",
        IsPro = true,
        IsComingSoon = true,
    };

    /// <summary>
    /// Flagged both Pro and coming soon, so it is absent from Working.
    /// </summary>
    public static readonly ConnectionService Linear = new(
        id: "cx.linear",
        name: "Linear",
        blurb: "Tus issues de Linear, dentro de la nota.",
        logo: "brand:linear",
        auth: ConnectionAuth.AuthorizationCode,
        actions: new[]
        {
            Act("linear.issues", "Traer issues", "Los que tienes asignados, con su estado."),
            Act("linear.create", "Crear un issue", "De una tarea de la página."),
        })
    {
        AuthorizeUrl = "https://linear.app/oauth/authorize",
        TokenUrl = "https://api.linear.app/oauth/token",
        Scopes = "read write",
        HelpUrl = "https://linear.app/settings/api/applications",
        Setup = "Crea una aplicación en Linear → Settings → API y pon http://127.0.0.1:47821/conexiones/ como callback.",
        IsPro = true,
        IsComingSoon = true,
    };

    /// <summary>
    /// Flagged both Pro and coming soon, so it is absent from Working.
    /// </summary>
    public static readonly ConnectionService Drive = new(
        id: "cx.drive",
        name: "Google Drive",
        blurb: "Guarda una copia de tus notas en tu Drive.",
        logo: "brand:googledrive",
        auth: ConnectionAuth.AuthorizationCode,
        actions: new[]
        {
            Act("drive.export", "Subir una copia", "Deja el espacio entero en una carpeta de tu Drive."),
            Act("drive.attach", "Adjuntar un archivo", "Enlaza un archivo de Drive en la página."),
        })
    {
        AuthorizeUrl = "https://accounts.google.com/o/oauth2/v2/auth",
        TokenUrl = "https://oauth2.googleapis.com/token",
        Scopes = "https://www.googleapis.com/auth/drive.file openid email",
        HelpUrl = "https://console.cloud.google.com/apis/credentials",
        Setup = "Las mismas credenciales de escritorio que Gmail, con la API de Drive activada.",
        IsPro = true,
        IsComingSoon = true,
    };

    /// <summary>
    /// This order is the order Search returns and the order Working keeps. With the flags set
    /// above, Working holds only GitHub and Claude.
    /// </summary>
    public static readonly IReadOnlyList<ConnectionService> All = new[]
    {
        GitHub, Gmail, Calendar, Claude, Notion, Slack, Linear, Drive,
    };

    /// <summary>
    /// The ones the dialog is allowed to connect: every service that is not
    /// coming soon.
    /// </summary>
    public static readonly IReadOnlyList<ConnectionService> Working =
        [.. All.Where(service => !service.IsComingSoon)];

    /// <summary>
    /// Helper that keeps the action arrays above short. It only forwards its three arguments to the
    /// ConnectionAction constructor.
    /// </summary>
    private static ConnectionAction Act(string id, string name, string description)
        => new(id, name, description);

    /// <summary>
    /// Uses string ==, an ordinal, case-sensitive comparison. It returns null when no id matches,
    /// and the first match if ids were ever duplicated. Coming-soon services are found too.
    /// </summary>
    public static ConnectionService? Find(string id)
        => All.FirstOrDefault(service => service.Id == id);

    /// <summary>
    /// Searches All rather than Working, so coming-soon services appear in results.
    /// </summary>
    public static IReadOnlyList<ConnectionService> Search(string query)
    {
        // Splits the query through SearchText.Words; the words are then matched against each
        // service's normalized text.
        var words = SearchText.Words(query);
        // A query that yields no words matches everything.
        if (words.Count == 0)
        {
            // Returns the All instance itself, not a copy.
            return All;
        }

        // Normalizes each service's SearchText again on every call. The result is a new list that
        // keeps All's order.
        return [.. All.Where(service => SearchText.Matches(SearchText.Normalize(service.SearchText), words))];
    }
}
