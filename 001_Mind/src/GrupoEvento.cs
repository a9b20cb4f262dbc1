/*
 * Group as attached to an event, with integer id, an optional referenciaid, a code, a name, a sort
 * order, an active flag and a color; gr_icon defaults to the group glyph.
 */
using Xamarin.Forms;

namespace Mind
{
    public class GrupoEvento
    {
        public int id { get; set; }
        public int? referenciaid { get; set; }
        public string codigo { get; set; }
        public string nombre { get; set; }
        public int orden { get; set; }
        public bool activo { get; set; }
        public string color { get; set; }
        public string gr_icon { get; set; } = GrialShapesFont.Group;
    }
}
