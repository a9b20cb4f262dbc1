/*
 * Server response envelope holding status, message and title around a list of events.
 */
using System.Collections.Generic;

namespace Mind
{
    public class JsonEventosUsuario
    {
        public int status { get; set; }
        public string message { get; set; }
        public List<Evento> data { get; set; }
        public string title { get; set; }
    }
}
