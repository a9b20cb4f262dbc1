/*
 * Thin layer over an IRestService. Each method passes its arguments on unchanged and returns the
 * service's task without awaiting it, so results, exceptions and empty envelopes come straight
 * from the service. Because the service arrives through the constructor, any IRestService
 * implementation can be used.
 */
using System.Threading.Tasks;

using Xamarin.Forms;

namespace Mind
{
    public class TodoItemManager
    {
        IRestService restService;

        /// <summary>
        /// The service is not checked for null, so a null service only fails when a method is
        /// called.
        /// </summary>
        public TodoItemManager(IRestService service)
        {
            restService = service;
        }

        public Task<JsonLogin> LoginAsync(string usuario, string contrasena)
        {
            return restService.LoginDataAsync(usuario, contrasena);
        }

        public Task<JsonEventosUsuario> GetEventosUsuarioTasksAsync(int idUsuario)
        {
            return restService.EventosUsuarioDataAsync(idUsuario);
        }

        /// <summary>
        /// asistir true accepts the invitation and false declines it.
        /// </summary>
        public Task<JsonInvitacion> SaveEventosUsuarioInvitacionTasksAsync(int idEvento, int idUsuario, bool asistir)
        {
            return restService.EventosUsuarioAsistenciaDataAsync(idEvento, idUsuario, asistir);
        }

        public Task<JsonArchivos> GetArchivosUsuarioTasksAsync(int idUsuario)
        {
            return restService.ArchivosUsuarioDataAsync(idUsuario);
        }

        public Task<JsonPrograma> GetProgramaTasksAsync(int idEvento)
        {
            return restService.ProgramaDataAsync(idEvento);
        }

        /// <summary>
        /// Arguments go on in the order sesion, usuario, asistencia, and RestService sends them as
        /// a PUT form request.
        /// </summary>
        public Task<JsonParticipante> PostRegistraAsistenciaAsync(int sesion, int usuario, int asistencia)
        {
            return restService.RegistraAsistenciaDataAsync(sesion, usuario, asistencia);
        }

        /// <summary>
        /// RestService sends these as the idEvento and idParticipante fields of a PUT form.
        /// </summary>
        public Task<JsonParticipante> PostRegistraAsistenciaEventoAsync(int evento, int usuario)
        {
            return restService.RegistraAsistenciaEventoDataAsync(evento, usuario);
        }
    }
}
