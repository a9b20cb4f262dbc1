/*
 * Participant record returned by the attendance calls. It matches Usuario except that its flags
 * and dates are nullable and rol is an integer, and it adds a computed FullName for display.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Mind
{
    public class UsuarioParticipante
    {
        public int id { get; set; }
        public string nombre { get; set; }
        public string apellido1 { get; set; }
        public string apellido2 { get; set; }
        public string email { get; set; }
        public string path_imagen { get; set; }
        public string qr { get; set; }
        public string codigobarra { get; set; }
        public string bio { get; set; }
        public string token { get; set; }
        public bool? activo { get; set; }
        public bool? borrado { get; set; }
        public DateTime? fecha_creacion { get; set; }
        public DateTime? fecha_modificacion { get; set; }
        public int rol { get; set; }
        public List<Grupo> grupos { get; set; }
        /// <summary>
        /// Joins nombre and both apellidos with single spaces, and null parts format as empty. For
        /// example, "A", "B" and null give "A B " with a trailing space. Assigned values are
        /// discarded.
        /// </summary>
        public string FullName 
        { 
            get {
                return string.Format("{0} {1} {2}", this.nombre, this.apellido1, this.apellido2);
            }
            set
            {
            }
        }
    }
}
