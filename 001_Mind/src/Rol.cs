/*
 * Role record holding an integer id and a name.
 */
namespace Mind
{
    public class Rol
    {
        public int id { get; set; }
        public string nombre { get; set; }
    }
}
