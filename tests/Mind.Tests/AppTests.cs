namespace Mind.Tests;

/// <summary>
/// xUnit injects the shared fixture; its Url is the base of the download links that the "enlace"
/// asserts expect.
/// </summary>
public class AppTests(EventsServerFixture events) : IClassFixture<EventsServerFixture>
{
    [Fact]
    public void Sign_in_checks_the_fields_and_the_password_and_is_remembered()
    {
        var phone = new Handset();
        // With both fields empty, Login reports missing credentials before any password check. A
        // known user with a wrong password then gets a different message, so the two checks are
        // told apart.
        Assert.Contains("aviso Error: Credenciales — Favor de completar las credenciales", phone.Do("press Login"));
        Assert.Contains("aviso Error: Credenciales — La contraseña no es correcta.", phone.Do("type Email / Usuario = ana", "type Contraseña = nada", "press Login"));

        // The user field still holds "ana" from the orders above, so only the password is typed
        // again.
        var screen = phone.Do("type Contraseña = ana123", "press Login");
        Assert.Contains("aviso Success: Bienvenido — Hola, Ana", screen);
        // After a successful login the main page is a NavigationPage rooted at MainPage, and
        // App.Properties holds the user id 1.
        Assert.IsType<MainPage>(((Xamarin.Forms.NavigationPage)phone.App.MainPage).RootPage);
        Assert.Equal(1, phone.App.Properties["user_id"]);
        // Close sends the app to sleep and lets the phone write Properties to PropertiesFile. A
        // new Handset on that file then opens directly on the profile page, without the login
        // screen.
        phone.Close();

        var again = new Handset(phone.PropertiesFile);
        Assert.Contains("== Perfil (PerfilPage)", again.Do("show"));
    }

    [Fact]
    public void Each_menu_item_opens_its_page()
    {
        var phone = new Handset().SignedIn();

        // The first screen after login is PerfilPage, with a menu of five entries in this order.
        Assert.Contains("menú: Perfil | Calendario | Archivos | Sesión QR | Cerrar Sesión", phone.Do("show"));
        Assert.IsType<PerfilPage>(phone.Screen.Current);
        // Perfil comes last, so the loop also checks that the start page can be reopened after
        // visiting the others.
        foreach (var (item, page) in new[] { ("Calendario", typeof(EventosPage)), ("Archivos", typeof(ArchivosPage)), ("Sesión QR", typeof(SesionQRPage)), ("Perfil", typeof(PerfilPage)) })
        {
            phone.Do($"menu {item}");
            Assert.IsType(page, phone.Screen.Current);
        }
    }

    [Fact]
    public void The_calendar_lists_the_events_coloured_by_answer()
    {
        // Each appointment line shows the title, date, time span and a colour word for the user's
        // answer. Each row line shows the title, date and venue.
        var screen = new Handset().SignedIn().Do("menu Calendario");

        Assert.Contains("appointment 2: Taller de notas 03/06/2026 16:30-18:00 verde", screen);
        Assert.Contains("appointment 3: Cena de clausura 21/05/2026 21:00-23:30 rojo", screen);
        Assert.Contains("row 1: Congreso Mind 2026 · 20/05/2026 · Auditorio Central", screen);
        // A fresh Handset is used, so the tap happens on a calendar reached straight from login.
        Assert.Contains("Evento (CalendarioEventoPage)", new Handset().SignedIn().Do("menu Calendario", "tap 2"));
    }

    [Fact]
    public void The_event_page_answers_the_invitation_and_opens_its_files()
    {
        // Luis has not answered event 1, so its detail shows both answer buttons and its
        // appointment is "gris".
        var phone = new Handset().SignedIn("luis", "luis123");
        var detail = phone.Do("menu Calendario", "appointment 1");
        Assert.Contains("label: Congreso Mind 2026\nlabel: Auditorio Central\nlabel: 20/05/2026\nlabel: 09:00:00 - 18:00:00\nbutton [Asistiré]\nbutton [No asistiré]", detail);
        Assert.Contains("appointment 1: Congreso Mind 2026 20/05/2026 09:00-18:00 gris", phone.Do("back"));

        // Tapping file row 1 on the event detail gives a download link made of the server URL and
        // two ids.
        Assert.Contains($"enlace: {events.Url}/api/archivos/download/7/2", phone.Do("appointment 1", "tap 1"));
        // Pressing Asistiré shows a success notice and returns to the calendar, where event 1 is
        // now "verde". Reopening the event shows no answer buttons.
        var answered = phone.Do("press Asistiré");
        Assert.Contains("aviso Success: Invitación — Asistencia confirmada", answered);
        Assert.Contains("appointment 1: Congreso Mind 2026 20/05/2026 09:00-18:00 verde", answered);
        Assert.DoesNotContain("button [Asistiré]", phone.Do("appointment 1"));
    }

    [Fact]
    public void Files_are_split_between_sessions_and_general()
    {
        var phone = new Handset().SignedIn();
        // Files are grouped under two tab headings. Session files carry their event's name and
        // general files carry only their size.
        var screen = phone.Do("menu Archivos");

        Assert.Contains("-- pestaña Sesiones\nrow 1: Programa.pdf · Congreso Mind 2026 - 120 KB\nrow 2: Plantilla.docx · Taller de notas - 15 KB\n-- pestaña Generales\nrow 3: Reglamento.pdf · 40 KB", screen);
        // Row numbers run on across the tabs, so "tap 3" opens the first general file.
        Assert.Contains($"enlace: {events.Url}/api/archivos/download/8/1", phone.Do("tap 3"));
    }

    [Fact]
    public void The_profile_shows_name_mail_and_groups()
    {
        // The profile lists full name and mail, then each group as name · code.
        var screen = new Handset().SignedIn().Do("menu Perfil");

        Assert.Contains("label: Ana García López\nlabel: ana@eventos.example\nlabel: Grupos\nrow 1: Desarrollo · DEV\nrow 2: Organización · ORG", screen);
        // Luis also starts on the profile after login, so a bare "show" reaches it.
        Assert.Contains("label: Luis Pérez\n", new Handset().SignedIn("luis", "luis123").Do("show"));
    }

    [Fact]
    public void Qr_attendance_registers_the_scanned_participant()
    {
        var phone = new Handset().SignedIn("luis", "luis123");
        // The QR page numbers a GENERAL entry for the event, followed by dated sessions; these
        // numbers are what "pick" takes.
        var programme = phone.Do("menu Sesión QR");
        Assert.Contains("1) GENERAL / Asistencia al evento\n    2) 2026-05-20 09:30 / Apertura\n    3) 2026-05-20 11:00 / Notas que se enlazan", programme);
        // Pressing Escanear QR before any session is picked shows an alert instead of the scanner.
        Assert.Contains("alerta: Sesión — Selecciona una Sesión", phone.Do("press Escanear QR"));

        // "scan 3" hands the text "3" to the scanner page as a read QR code. The app takes it as a
        // participant id, registers the attendance for session 3 and fills the participant's
        // fields.
        var scanned = phone.Do("pick 3", "press Escanear QR", "scan 3");
        Assert.Contains("aviso Success: Asistencia — Asistencia registrada", scanned);
        Assert.Contains("entry Nombre: Marta\nentry Primer apellido: Ruiz\nentry Segundo apellido: Sanz\nentry Correo: marta@eventos.example", scanned);
        // The server keeps the attendance as session 22, event 92, participant 3. A null session
        // is projected as 0 here only so it can share the tuple shape.
        Assert.Contains((22, 92, 3), events.Server.Asistencias.Select(a => (a.Sesion ?? 0, a.Evento, a.Participante)));

        // Picking GENERAL records an event-level attendance whose Sesion is null.
        phone.Do("pick 1", "press Escanear QR", "scan 1");
        Assert.Contains(((int?)null, 92, 1), events.Server.Asistencias);

        // The GENERAL pick still holds, so no selection alert appears. Scan text that is not a
        // number gives a generic error alert.
        Assert.Contains("alerta: Error — Ocurrio un error", phone.Do("press Escanear QR", "scan ABC-1"));
        // An id the server does not know gives a warning, and the participant fields are emptied.
        var refused = phone.Do("press Escanear QR", "scan 77");
        Assert.Contains("aviso Warning: Participante — El participante no existe.", refused);
        Assert.Contains("entry Nombre: \n", refused);
    }

    [Fact]
    public void Signing_out_clears_the_login_and_returns_to_login()
    {
        var phone = new Handset().SignedIn();
        // Signing out sets user_login to false, clears user_id and shows LoginPage. After
        // reopening from the saved file the app still starts on login.
        var screen = phone.Do("menu Cerrar Sesión");

        Assert.Contains("== Login (LoginPage)", screen);
        Assert.Equal(false, phone.App.Properties["user_login"]);
        Assert.Null(phone.App.Properties["user_id"]);
        phone.Close();
        Assert.Contains("== Login (LoginPage)", new Handset(phone.PropertiesFile).Do("show"));
    }

    [Fact]
    public void Server_failures_show_their_message_and_a_reply_with_no_files_keeps_the_page()
    {
        var phone = new Handset().SignedIn();
        // The swap happens after signing in, so login used the real server. The menu orders that
        // follow are answered by Replies.
        App.TodoManager = new TodoItemManager(new Replies());

        var files = phone.Do("menu Archivos");
        // A 200 reply with no files shows its title and message as a success notice, and
        // ArchivosPage stays open with its view model bound.
        Assert.Contains("aviso Success: Archivos — Sin archivos", files);
        Assert.IsType<ControlArchivoViewModel>(phone.Screen.Current.BindingContext);

        // A reply with no fields set shows the network-error warning. A 404 programme reply shows
        // its own title and message as a warning.
        Assert.Contains("aviso Warning: Error — Error de Red", phone.Do("menu Calendario"));
        Assert.Contains("aviso Warning: Evento — El evento no existe.", phone.Do("menu Sesión QR"));
    }

    /// <summary>Server replies the events server can also give: no files at all, a network failure, an unknown event.</summary>
    private sealed class Replies : IRestService
    {
        public Task<JsonArchivos> ArchivosUsuarioDataAsync(int idUsuario) => Task.FromResult(new JsonArchivos { status = 200, title = "Archivos", message = "Sin archivos" });

        public Task<JsonEventosUsuario> EventosUsuarioDataAsync(int idUsuario) => Task.FromResult(new JsonEventosUsuario());

        public Task<JsonPrograma> ProgramaDataAsync(int idEvento) => Task.FromResult(new JsonPrograma { status = 404, title = "Evento", message = "El evento no existe." });

        /// <summary>
        /// The members these tests never reach throw, so any unexpected call fails the test.
        /// </summary>
        public Task<JsonLogin> LoginDataAsync(string usuario, string contrasena) => throw new NotSupportedException();

        public Task<JsonInvitacion> EventosUsuarioAsistenciaDataAsync(int idEvento, int idUsuario, bool asistir) => throw new NotSupportedException();

        public Task<JsonParticipante> RegistraAsistenciaDataAsync(int sesion, int usuario, int asistencia) => throw new NotSupportedException();

        public Task<JsonParticipante> RegistraAsistenciaEventoDataAsync(int evento, int usuario) => throw new NotSupportedException();
    }

    [Fact]
    public async Task The_readme_start_stops_its_events_server_and_keeps_its_log_off_the_screen()
    {
        // Five levels above the test output directory is taken as the repository root, the folder
        // holding README.md.
        var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        // Binding port 0 lets the OS pick a free port. The listener is stopped at once so the
        // command can use that port.
        var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        var port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // Single requires exactly one README line naming EventsServer.dll. That line is rewritten
        // to skip the build, use the free port in place of 8080, and keep its properties in a temp
        // file.
        var command = File.ReadLines(Path.Combine(root, "README.md")).Single(l => l.Contains("EventsServer.dll"))
            .Replace("dotnet build Mind.sln && ", "").Replace("8080", port.ToString())
            .Replace("properties.json", Path.Combine(Directory.CreateTempSubdirectory("mind-start").FullName, "p.json"));

        // Its own process group, so that whatever the command leaves behind can be ended here.
        using var start = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("setsid", ["bash", "-c", command])
            { WorkingDirectory = root, RedirectStandardInput = true, RedirectStandardOutput = true });
        // Reading stdout starts before "quit" is written, so the process cannot stall on a full
        // output pipe.
        var screen = start.StandardOutput.ReadToEndAsync();
        start.StandardInput.WriteLine("quit");
        // The process gets up to 60 seconds to exit after "quit".
        Assert.True(start.WaitForExit(60_000));
        // A one-second pause comes before the events server's port is checked for listeners.
        await Task.Delay(1000);
        var listening = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port);
        // The negative id sends kill to the whole process group made by setsid. This runs before
        // the asserts, so a failing test still ends what was started.
        System.Diagnostics.Process.Start("kill", ["--", $"-{start.Id}"]).WaitForExit();

        // After quitting, nothing may listen on the port. The screen must show the orders help and
        // no "info:" log lines.
        Assert.False(listening);
        Assert.Contains("órdenes:", await screen);
        Assert.DoesNotContain("info:", await screen);
    }
}
