/*
 * Exposes a caller-supplied list of event files for binding and raises one change notification for
 * Archivos at construction.
 */
using System.Collections.Generic;

namespace Mind
{
    public class ArchivoEventoViewModel : ObservableObject
    {
        private List<ArchivoEvento> _Archivos;

        public ArchivoEventoViewModel(List<ArchivoEvento> Archivos) : base(false)
        {
            // Stores the caller's list itself, not a copy, and later changes to it raise no
            // notification.
            this._Archivos = Archivos;
            LoadData();
        }

        public IEnumerable<ArchivoEvento> Archivos => this._Archivos;

        private void LoadData()
        {
            NotifyPropertyChanged(nameof(this.Archivos));
        }
    }
}
