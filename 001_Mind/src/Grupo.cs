/*
 * Group record with string id and code, a display color and a sort order; gr_icon defaults to the
 * group glyph.
 */
using Xamarin.Forms;

namespace Mind
{
    public class Grupo
    {
        public string gr_id { get; set; }
        public string gr_codigo { get; set; }
        public string gr_nombre { get; set; }
        public string gr_color { get; set; }
        public int gr_orden { get; set; }
        public string gr_icon { get; set; } = GrialShapesFont.Group;
    }
}
