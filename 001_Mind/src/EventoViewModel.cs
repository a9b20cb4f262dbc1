/*
 * Exposes a caller-supplied event list for binding and raises one change notification for Eventos
 * when constructed.
 */
using System.Collections.Generic;

namespace Mind
{
    public class EventoViewModel : ObservableObject
    {
        private List<Evento> _eventos;

        public EventoViewModel(List<Evento> eventos) : base(false)
        {
            // Holds the caller's list by reference, not a copy, so later edits to it are not
            // notified.
            this._eventos = eventos;
            LoadData();
        }

        public IEnumerable<Evento> Eventos => this._eventos;

        private void LoadData()
        {
            NotifyPropertyChanged(nameof(this.Eventos));
        }
    }
}
