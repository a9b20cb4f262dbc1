/*
 * Splits a flat list of files into two bound groups. Files that have an event go to ArchivosSesion
 * and the rest go to ArchivosGlobales. Each session file first gets its tamanio text prefixed with
 * the event title, and both properties are notified once at the end of construction.
 */
using System.Collections.Generic;

namespace Mind
{
    public class ControlArchivoViewModel : ObservableObject
    {
        private List<Archivo> _ArchivosSesion;
        private List<Archivo> _ArchivosGlobales;

        public ControlArchivoViewModel(List<Archivo> Archivos) : base(false)
        {
            this._ArchivosSesion = new List<Archivo>();
            this._ArchivosGlobales = new List<Archivo>();
            // A null Archivos list throws here, before any property is notified.
            foreach (var item in Archivos)
            {
                // A null evento is the only test, so it alone sends a file to the global group.
                if (item.evento!=null)
                {
                    // Changes the caller's Archivo in place. For example, title "Expo" with
                    // tamanio "2 MB" becomes "Expo - 2 MB", and building the model again on the
                    // same objects adds the prefix a second time.
                    item.tamanio = item.evento.titulo + " - " + item.tamanio;
                    this._ArchivosSesion.Add(item);
                }
                else
                {
                    this._ArchivosGlobales.Add(item);
                }
            }
            LoadData();
        }

        public IEnumerable<Archivo> ArchivosSesion => this._ArchivosSesion;

        public IEnumerable<Archivo> ArchivosGlobales => this._ArchivosGlobales;

        private void LoadData()
        {
            NotifyPropertyChanged(nameof(this.ArchivosSesion));
            NotifyPropertyChanged(nameof(this.ArchivosGlobales));
        }
    }
}
