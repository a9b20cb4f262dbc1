/*
 * Talks to the REST server through one shared HttpClient. Each method builds a route from
 * Constants.RestUrl, sends one request and deserializes the JSON body into the matching envelope
 * type. Each method starts from an empty envelope and returns it unchanged when the status is not
 * a success or when an exception is thrown inside the try. The first four methods also store their
 * result in a public property and overwrite the previous call's value; the last three keep it in a
 * local.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.Http.Headers;

namespace Mind
{
    public class RestService : IRestService
    {
        /// <summary>
        /// A single client is reused by every method, so settings made in the constructor apply to
        /// all requests.
        /// </summary>
        HttpClient client;
        public JsonLogin Items { get; private set; }
        public JsonEventosUsuario ItemsEventoUsuario { get; private set; }
        public JsonInvitacion ItemInvitacion { get; private set; }
        public JsonArchivos ItemArchivos { get; private set; }
        public RestService()
        {
            client = new HttpClient();
            // Caps buffered response bodies at 256000 bytes. A larger body makes the request
            // throw, and the method's catch then returns the empty envelope.
            client.MaxResponseContentBufferSize = 256000;
        }

        /// <summary>
        /// Posts the credentials as the JSON object {"usuario":..., "contrasena":...} to
        /// /usuarios/login and returns the parsed JsonLogin, or an empty one on failure.
        /// </summary>
        public async Task<JsonLogin> LoginDataAsync(string usuario, string contrasena)
        {
            // Resetting first means Items never keeps a previous login once this call starts.
            Items = new JsonLogin();

            // Formatting with an empty argument leaves RestUrl unchanged unless it contains
            // braces. A malformed URL or stray braces throw here, before the try, so that
            // exception reaches the caller.
            Uri uri = new Uri(string.Format(Constants.RestUrl, string.Empty));
            var route = uri + "/usuarios/login";
            try
            {
                var credenciales = new Dictionary<string, string>
                {
                    {"usuario", usuario},
                    {"contrasena", contrasena}
                };

                var json = JsonConvert.SerializeObject(credenciales);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                HttpResponseMessage response = await client.PostAsync(route, content);

                // On a non-success status the body is not read, and Items stays the empty
                // JsonLogin.
                if (response.IsSuccessStatusCode)
                {
                    Items = JsonConvert.DeserializeObject<JsonLogin>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {

            }
            return Items;
        }

        /// <summary>
        /// GETs /api/evento/usuario_movil/{idUsuario}, so id 7 ends in .../usuario_movil/7, and
        /// returns the event list envelope.
        /// </summary>
        public async Task<JsonEventosUsuario> EventosUsuarioDataAsync(int idUsuario)
        {
            ItemsEventoUsuario = new JsonEventosUsuario();

            // Route building sits outside the try, so a bad RestUrl throws to the caller instead
            // of returning an empty envelope.
            var route = $"{new Uri(string.Format(Constants.RestUrl, string.Empty))}/api/evento/usuario_movil/{idUsuario}";
            try
            {
                HttpResponseMessage response = await client.GetAsync(route);

                if (response.IsSuccessStatusCode)
                {
                    ItemsEventoUsuario = JsonConvert.DeserializeObject<JsonEventosUsuario>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {
                
            }
            return ItemsEventoUsuario;
        }

        /// <summary>
        /// Posts with no body. When asistir is true the route uses "aceptar", otherwise "declinar";
        /// for example, (3, 7, false) ends in .../invitacion/declinar/3/7.
        /// </summary>
        public async Task<JsonInvitacion> EventosUsuarioAsistenciaDataAsync(int idEvento, int idUsuario, bool asistir)
        {
            ItemInvitacion = new JsonInvitacion();

            var route = $"{new Uri(string.Format(Constants.RestUrl, string.Empty))}/api/evento/invitacion/{(asistir? "aceptar":"declinar")}/{idEvento}/{idUsuario}";
            try
            {
                HttpResponseMessage response = await client.PostAsync(route, null);

                if (response.IsSuccessStatusCode)
                {
                    ItemInvitacion = JsonConvert.DeserializeObject<JsonInvitacion>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {

            }
            return ItemInvitacion;
        }

        /// <summary>
        /// GETs /api/archivos/{idUsuario} and returns the files envelope. Here the path is appended
        /// to the formatted string before the Uri is built.
        /// </summary>
        public async Task<JsonArchivos> ArchivosUsuarioDataAsync(int idUsuario)
        {
            ItemArchivos = new JsonArchivos();

            var route = new Uri(string.Format(Constants.RestUrl, string.Empty) + "/api/archivos/" + idUsuario);
            try
            {
                HttpResponseMessage response = await client.GetAsync(route);

                if (response.IsSuccessStatusCode)
                {
                    ItemArchivos = JsonConvert.DeserializeObject<JsonArchivos>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {

            }
            return ItemArchivos;
        }

        /// <summary>
        /// GETs /api/sesiones/evento-landing/{idEvento} and returns the session list envelope.
        /// </summary>
        public async Task<JsonPrograma> ProgramaDataAsync(int idEvento)
        {
            // This local shadows the Items property inside this method, so the login result stored
            // there is left alone.
            JsonPrograma Items = new JsonPrograma();

            var route = new Uri(string.Format(Constants.RestUrl, string.Empty) + "/api/sesiones/evento-landing/" + idEvento);
            try
            {
                // ResponseHeadersRead lets GetAsync return once the headers arrive, and
                // ReadAsStringAsync reads the body afterwards.
                HttpResponseMessage response = await client.GetAsync(route, HttpCompletionOption.ResponseHeadersRead);

                if (response.IsSuccessStatusCode)
                {
                    Items = JsonConvert.DeserializeObject<JsonPrograma>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {

            }
            return Items;
        }

        /// <summary>
        /// PUTs a form-encoded body to /api/sesiones/sesion/asistencia/, with the ids in the body
        /// rather than the path. For example, (12, 7, 1) sends
        /// asistencia=1&amp;idSesion=12&amp;idParticipante=7.
        /// </summary>
        public async Task<JsonParticipante> RegistraAsistenciaDataAsync(int sesion, int usuario, int asistencia)
        {
            JsonParticipante Items = new JsonParticipante();

            // The route is built outside the try, so a malformed URL throws to the caller.
            var route = new Uri(string.Format(Constants.RestUrl, string.Empty) + "/api/sesiones/sesion/asistencia/");
            try
            {
                var mCollection = new[] 
                {
                new KeyValuePair<string, string> ("asistencia", $"{asistencia}"),
                new KeyValuePair<string, string> ("idSesion", $"{sesion}" ),
                new KeyValuePair<string, string> ("idParticipante", $"{usuario}"),
                };

                HttpResponseMessage response = await client.PutAsync(route, new FormUrlEncodedContent(mCollection));

                if (response.IsSuccessStatusCode)
                {
                    // The reply is parsed as a participant envelope, not a session or invitation
                    // one.
                    Items = JsonConvert.DeserializeObject<JsonParticipante>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {

            }
            return Items;
        }

        /// <summary>
        /// PUTs idEvento and idParticipante as form fields to /api/evento/asistencia/; for example,
        /// (3, 7) sends idEvento=3&amp;idParticipante=7.
        /// </summary>
        public async Task<JsonParticipante> RegistraAsistenciaEventoDataAsync(int evento, int usuario)
        {
            JsonParticipante Items = new JsonParticipante();

            var route = new Uri(string.Format(Constants.RestUrl, string.Empty) + "/api/evento/asistencia/");
            try
            {
                var mCollection = new[]
                {
                new KeyValuePair<string, string> ("idEvento", $"{evento}" ),
                new KeyValuePair<string, string> ("idParticipante", $"{usuario}"),
                };

                HttpResponseMessage response = await client.PutAsync(route, new FormUrlEncodedContent(mCollection));

                if (response.IsSuccessStatusCode)
                {
                    Items = JsonConvert.DeserializeObject<JsonParticipante>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {

            }
            return Items;
        }
    }
}
