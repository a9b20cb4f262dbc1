/*
 * Session record within an event's programme. It holds display and raw times, a place, a type, a
 * capacity, cancelled and deleted flags, and a computed short description for lists.
 */
namespace Mind
{

    public class Sesion
    {
        public string horaInicioMostrar { get; set; }
        public string horaFinMostrar { get; set; }
        public int id { get; set; }
        public int evento { get; set; }
        public string titulo { get; set; }
        public string descripcion { get; set; }
        public string lugar { get; set; }
        public string tipo { get; set; }
        public int cupo { get; set; }
        public string fecha { get; set; }
        public string hora_inicio { get; set; }
        public string hora_fin { get; set; }
        public bool cancelado { get; set; }
        public bool borrado { get; set; }
        /// <summary>
        /// Returns "" for a null description and returns text of up to 70 characters unchanged.
        /// Longer text goes through Cadenas.Truncate(descripcion, 70) with "..." appended, so
        /// exactly 70 characters stay as they are while 71 get the suffix.
        /// </summary>
        public string descripcion_truncada
        {
            get 
            {
                if (this.descripcion != null)
                {
                    if (this.descripcion.Length > 70)
                    {
                        return string.Format("{0}{1}", Cadenas.Truncate(this.descripcion, 70), "...");
                    }
                    else
                    {
                        return this.descripcion;
                    }
                }
                return "";
            }
            // Assigned values are discarded, and the getter always recomputes from descripcion.
            set
            {
            }
        }
    }
}
