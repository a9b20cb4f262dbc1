/*
 * Server response envelope holding status, message and title around a list of files.
 */
using System.Collections.Generic;

namespace Mind
{
    public class JsonArchivos
    {
        public int status { get; set; }
        public string message { get; set; }
        public List<Archivo> data { get; set; }
        public string title { get; set; }
    }
}
