/*
 * Response envelope holding status, message and title around one participant record.
 */
namespace Mind
{
    public class JsonParticipante
    {
        public int status { get; set; }
        public string message { get; set; }
        public UsuarioParticipante data { get; set; }
        public string title { get; set; }
    }
}
