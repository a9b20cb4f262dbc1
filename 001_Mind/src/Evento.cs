/*
 * Event record as deserialized from the server. It carries the schedule, place, organizer id,
 * deleted and cancelled flags, an optional fee, and the invitations, groups and files attached to
 * it. Dates are DateTime values while the start and end times stay strings, and icon defaults to
 * the event glyph.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Mind
{
    public class Evento
    {
        public int id { get; set; }
        public string imagen { get; set; }
        public string titulo { get; set; }
        public string descripcion { get; set; }
        public string lugar { get; set; }
        public int organizador { get; set; }
        public DateTime fecha_creacion { get; set; }
        public DateTime fecha_modificacion { get; set; }
        public DateTime fecha { get; set; }
        public string hora_inicio { get; set; }
        public int ultimo_modificador { get; set; }
        public string hora_fin { get; set; }
        public bool borrado { get; set; }
        public bool cancelado { get; set; }
        public decimal? cuota { get; set; }
        public List<Invitacion> invitaciones { get; set; }
        public List<GrupoEvento> grupos { get; set; }
        /// <summary>
        /// These files name their event by integer id, unlike Archivo, which holds an Evento
        /// object.
        /// </summary>
        public List<ArchivoEvento> archivos { get; set; }
        public string icon { get; set; } = GrialShapesFont.Event;
    }
}
