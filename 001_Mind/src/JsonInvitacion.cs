/*
 * Server response envelope holding status, message and title around a single invitation.
 */
namespace Mind
{
    public class JsonInvitacion
    {
        public int status { get; set; }
        public string message { get; set; }
        public Invitacion data { get; set; }
        public string title { get; set; }
    }
}
