/*
 * Server response envelope holding status, message and title around a list of sessions.
 */
using System.Collections.Generic;

namespace Mind
{
    public class JsonPrograma
    {
        public int status { get; set; }
        public string message { get; set; }
        public List<Sesion> data { get; set; }
        public string title { get; set; }
    }
}
