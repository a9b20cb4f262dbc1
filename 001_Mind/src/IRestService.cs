/*
 * Declares seven asynchronous calls, each returning its own typed Json result. They cover login by
 * user and password, a user's events, invitations and files, an event's programme, and two
 * attendance registrations.
 */
using System.Threading.Tasks;

namespace Mind
{
    /// <summary>The events server's calls, as RestService makes them.</summary>
    public interface IRestService
    {
        Task<JsonLogin> LoginDataAsync(string usuario, string contrasena);

        Task<JsonEventosUsuario> EventosUsuarioDataAsync(int idUsuario);

        Task<JsonInvitacion> EventosUsuarioAsistenciaDataAsync(int idEvento, int idUsuario, bool asistir);

        Task<JsonArchivos> ArchivosUsuarioDataAsync(int idUsuario);

        Task<JsonPrograma> ProgramaDataAsync(int idEvento);

        Task<JsonParticipante> RegistraAsistenciaDataAsync(int sesion, int usuario, int asistencia);

        Task<JsonParticipante> RegistraAsistenciaEventoDataAsync(int evento, int usuario);
    }
}
