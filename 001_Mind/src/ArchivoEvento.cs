/*
 * File record nested inside an event, which refers to its event by integer id rather than by an
 * Evento object; icon defaults to the attach-file glyph.
 */
using Xamarin.Forms;

namespace Mind
{
    public class ArchivoEvento
    {
        public int id { get; set; }
        public string nombre { get; set; }
        public string tamanio { get; set; }
        public int evento { get; set; }
        public string sesion { get; set; }
        public string icon { get; set; } = GrialShapesFont.AttachFile;
    }
}
