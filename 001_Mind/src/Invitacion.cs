/*
 * Invitation of one user to one event, both given by integer id. asistencia, pagado and fecha_pago
 * are nullable, so each may be left unset.
 */
using System;

namespace Mind
{
    public class Invitacion
    {
        public int id { get; set; }
        public int evento { get; set; }
        public int usuario { get; set; }
        public bool? asistencia { get; set; }
        public DateTime fecha_modificacion { get; set; }
        public bool? pagado { get; set; }
        public DateTime? fecha_pago { get; set; }
    }
}
