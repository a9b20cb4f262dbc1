/*
 * Exposes a caller-supplied list of files for binding and raises one change notification for
 * Archivos at construction.
 */
using System.Collections.Generic;

namespace Mind
{
    public class ArchivoViewModel : ObservableObject
    {
        private List<Archivo> _Archivos;

        public ArchivoViewModel(List<Archivo> Archivos) : base(false)
        {
            // Keeps the caller's list by reference, so edits made to it later send no
            // notification.
            this._Archivos = Archivos;
            LoadData();
        }

        public IEnumerable<Archivo> Archivos => this._Archivos;

        private void LoadData()
        {
            NotifyPropertyChanged(nameof(this.Archivos));
        }
    }
}
