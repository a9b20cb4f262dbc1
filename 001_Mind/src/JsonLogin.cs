/*
 * Login response envelope holding status, message and title around the user record.
 */
namespace Mind
{
    public class JsonLogin
    {
        public int status { get; set; }
        public string message { get; set; }
        public Usuario data { get; set; }
        public string title { get; set; }
    }
}
