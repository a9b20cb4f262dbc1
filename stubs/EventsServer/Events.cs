// Stand-in for the events server the mobile app calls (RestService), which can't be reached from here. It
// answers the app's routes over its own data file of users, events, invitations, sessions and files, kept
// in memory while it runs: the login checks the password, an answer changes the stored invitation, and
// attendance is recorded and returns the participant. Every answer is {status, title, message, data} with
// HTTP 200, as the app reads it; unknown ids and wrong passwords get an error status and message. A doubled
// slash in the path is folded, as the server in front of the app does.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace EventsServer;

public sealed class Events(string dataFile)
{
    private readonly object _gate = new();
    private readonly JsonObject _data = (JsonObject)JsonNode.Parse(File.ReadAllText(dataFile))!;

    /// <summary>Attendance recorded: (session or null for the whole event, event, participant).</summary>
    public List<(int? Sesion, int Evento, int Participante)> Asistencias { get; } = [];

    public WebApplication Build(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        app.Use((context, next) =>
        {
            context.Request.Path = new PathString(Regex.Replace(context.Request.Path.Value ?? "/", "/{2,}", "/"));
            return next(context);
        });
        // Routing runs after the fold, so a folded path finds its route.
        app.UseRouting();

        app.MapPost("/usuarios/login", (Delegate)Login);
        app.MapGet("/api/evento/usuario_movil/{usuario:int}", (int usuario) => Answer(() => EventosDe(usuario)));
        app.MapPost("/api/evento/invitacion/{respuesta}/{evento:int}/{usuario:int}", (string respuesta, int evento, int usuario) => Answer(() => Responde(respuesta, evento, usuario)));
        app.MapGet("/api/archivos/{usuario:int}", (int usuario) => Answer(() => ArchivosDe(usuario)));
        app.MapGet("/api/sesiones/evento-landing/{evento:int}", (int evento) => Answer(() => Programa(evento)));
        app.MapPut("/api/sesiones/sesion/asistencia", (Delegate)AsistenciaSesion);
        app.MapPut("/api/evento/asistencia", (Delegate)AsistenciaEvento);
        app.MapGet("/api/archivos/download/{archivo:int}/{usuario:int}", (Delegate)Descarga);
        return app;
    }

    private sealed class Refused(int status, string title, string message) : Exception(message)
    {
        public int Status { get; } = status;
        public string Title { get; } = title;
    }

    private IResult Answer(Func<(string Title, string Message, JsonNode? Data)> work)
    {
        lock (_gate)
        {
            try
            {
                var (title, message, data) = work();
                return Results.Json(new JsonObject { ["status"] = 200, ["title"] = title, ["message"] = message, ["data"] = data });
            }
            catch (Refused refused)
            {
                return Results.Json(new JsonObject { ["status"] = refused.Status, ["title"] = refused.Title, ["message"] = refused.Message, ["data"] = null });
            }
        }
    }

    private async Task<IResult> Login(HttpContext context)
    {
        var body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject ?? [];
        var name = (string?)body["usuario"] ?? "";
        return Answer(() =>
        {
            var user = Table("usuarios").FirstOrDefault(u => string.Equals((string?)u["usuario"], name, StringComparison.OrdinalIgnoreCase)
                                                            || string.Equals((string?)u["email"], name, StringComparison.OrdinalIgnoreCase))
                ?? throw new Refused(404, "Credenciales", "El usuario no existe.");
            if ((string?)user["contrasena"] != (string?)body["contrasena"]) throw new Refused(401, "Credenciales", "La contraseña no es correcta.");
            return ("Bienvenido", $"Hola, {user["nombre"]}", Usuario(user, withRol: true));
        });
    }

    private (string, string, JsonNode?) EventosDe(int usuario)
    {
        User(usuario);
        var eventos = Invitaciones(usuario).Select(invitacion =>
        {
            var evento = Evento((int)invitacion["evento"]!);
            evento["invitaciones"] = new JsonArray(Invitacion(invitacion));
            evento["archivos"] = new JsonArray([.. Table("archivos").Where(a => (int?)a["evento"] == (int)evento["id"]!).Select(ArchivoEvento)]);
            evento["grupos"] = new JsonArray();
            return evento;
        });
        return ("Eventos", "Tus eventos", new JsonArray([.. eventos]));
    }

    private (string, string, JsonNode?) Responde(string respuesta, int evento, int usuario)
    {
        if (respuesta is not ("aceptar" or "declinar")) throw new Refused(400, "Invitación", "Respuesta no válida.");
        var invitacion = Invitaciones(usuario).FirstOrDefault(i => (int)i["evento"]! == evento)
            ?? throw new Refused(404, "Invitación", "No tienes invitación a ese evento.");
        invitacion["asistencia"] = respuesta == "aceptar";
        return ("Invitación", respuesta == "aceptar" ? "Asistencia confirmada" : "Asistencia declinada", Invitacion(invitacion));
    }

    private (string, string, JsonNode?) ArchivosDe(int usuario)
    {
        User(usuario);
        var eventos = Invitaciones(usuario).Select(i => (int)i["evento"]!).ToHashSet();
        var archivos = Table("archivos").Where(a => a["evento"] is null || eventos.Contains((int)a["evento"]!)).Select(a =>
            new JsonObject
            {
                ["id"] = (int)a["id"]!, ["nombre"] = (string?)a["nombre"], ["tamanio"] = (string?)a["tamanio"], ["sesion"] = (string?)a["sesion"],
                ["evento"] = a["evento"] is null ? null : Evento((int)a["evento"]!),
            });
        return ("Archivos", "Tus archivos", new JsonArray([.. archivos]));
    }

    private (string, string, JsonNode?) Programa(int evento)
    {
        Evento(evento);
        var sesiones = Table("sesiones").Where(s => (int)s["evento"]! == evento).Select(s =>
        {
            var sesion = (JsonObject)s.DeepClone();
            sesion["horaInicioMostrar"] = ((string)s["hora_inicio"]!)[..5];
            sesion["horaFinMostrar"] = ((string)s["hora_fin"]!)[..5];
            sesion["cancelado"] = false;
            sesion["borrado"] = false;
            return sesion;
        });
        return ("Programa", "Programa del evento", new JsonArray([.. sesiones]));
    }

    private async Task<IResult> AsistenciaSesion(HttpContext context)
    {
        var form = await context.Request.ReadFormAsync();
        return Answer(() =>
        {
            var sesion = Table("sesiones").FirstOrDefault(s => (int)s["id"]! == Number(form["idSesion"]))
                ?? throw new Refused(404, "Sesión", "La sesión no existe.");
            return Registra((int)sesion["id"]!, (int)sesion["evento"]!, Number(form["idParticipante"]));
        });
    }

    private async Task<IResult> AsistenciaEvento(HttpContext context)
    {
        var form = await context.Request.ReadFormAsync();
        return Answer(() => Registra(null, (int)Evento(Number(form["idEvento"]))["id"]!, Number(form["idParticipante"])));
    }

    /// <summary>Only someone invited to the event can attend it; a second scan is not counted twice.</summary>
    private (string, string, JsonNode?) Registra(int? sesion, int evento, int participante)
    {
        var user = Table("usuarios").FirstOrDefault(u => (int)u["id"]! == participante)
            ?? throw new Refused(404, "Participante", "El participante no existe.");
        if (!Invitaciones(participante).Any(i => (int)i["evento"]! == evento))
            throw new Refused(403, "Participante", "El participante no está invitado al evento.");
        if (!Asistencias.Contains((sesion, evento, participante))) Asistencias.Add((sesion, evento, participante));
        var data = Usuario(user, withRol: false);
        data["rol"] = (int)user["rol"]!["id"]!;
        return ("Asistencia", "Asistencia registrada", data);
    }

    private IResult Descarga(int archivo, int usuario)
    {
        lock (_gate)
        {
            var file = Table("archivos").FirstOrDefault(a => (int)a["id"]! == archivo);
            return file is null || Table("usuarios").All(u => (int)u["id"]! != usuario)
                ? Results.NotFound()
                : Results.File(System.Text.Encoding.UTF8.GetBytes((string?)file["contenido"] ?? ""), "application/octet-stream", (string?)file["nombre"]);
        }
    }

    private IEnumerable<JsonObject> Table(string name) => (_data[name] as JsonArray ?? []).OfType<JsonObject>();

    private JsonObject User(int id) => Table("usuarios").FirstOrDefault(u => (int)u["id"]! == id) ?? throw new Refused(404, "Usuario", "El usuario no existe.");

    private IEnumerable<JsonObject> Invitaciones(int usuario) => Table("invitaciones").Where(i => (int)i["usuario"]! == usuario);

    private JsonObject Evento(int id)
    {
        var e = Table("eventos").FirstOrDefault(e => (int)e["id"]! == id) ?? throw new Refused(404, "Evento", "El evento no existe.");
        return new JsonObject
        {
            ["id"] = id, ["titulo"] = (string?)e["titulo"], ["descripcion"] = (string?)e["descripcion"], ["lugar"] = (string?)e["lugar"],
            ["fecha"] = (string?)e["fecha"] + "T00:00:00", ["hora_inicio"] = (string?)e["hora_inicio"], ["hora_fin"] = (string?)e["hora_fin"],
            ["imagen"] = "", ["organizador"] = (int?)e["organizador"], ["ultimo_modificador"] = (int?)e["organizador"],
            ["fecha_creacion"] = "2026-01-10T10:00:00", ["fecha_modificacion"] = "2026-01-10T10:00:00", ["borrado"] = false, ["cancelado"] = false, ["cuota"] = null,
        };
    }

    private static JsonObject Invitacion(JsonObject i) => new()
    {
        ["id"] = (int)i["id"]!, ["evento"] = (int)i["evento"]!, ["usuario"] = (int)i["usuario"]!, ["asistencia"] = i["asistencia"]?.DeepClone(),
        ["fecha_modificacion"] = "2026-01-10T10:00:00", ["pagado"] = null, ["fecha_pago"] = null,
    };

    private static JsonObject ArchivoEvento(JsonObject a) => new()
    {
        ["id"] = (int)a["id"]!, ["nombre"] = (string?)a["nombre"], ["tamanio"] = (string?)a["tamanio"], ["evento"] = (int)a["evento"]!, ["sesion"] = (string?)a["sesion"],
    };

    private static JsonObject Usuario(JsonObject u, bool withRol) => new()
    {
        ["id"] = (int)u["id"]!, ["nombre"] = (string?)u["nombre"], ["apellido1"] = (string?)u["apellido1"], ["apellido2"] = (string?)u["apellido2"],
        ["email"] = (string?)u["email"], ["qr"] = (string?)u["qr"], ["token"] = $"token-{u["id"]}", ["path_imagen"] = "", ["codigobarra"] = "", ["bio"] = "",
        ["activo"] = true, ["borrado"] = false, ["fecha_creacion"] = "2026-01-10T10:00:00", ["fecha_modificacion"] = null,
        ["rol"] = withRol ? u["rol"]?.DeepClone() : null, ["grupos"] = u["grupos"]?.DeepClone() ?? new JsonArray(),
    };

    private static int Number(string? text) => int.TryParse(text, out var n) ? n : throw new Refused(400, "Datos", "Dato no válido.");
}
