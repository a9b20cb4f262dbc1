/*
 * Builds the picker choices from a session list: a fixed GENERAL entry with id -1 comes first,
 * followed by one entry per session. The chosen entry is kept in Selected, and an entry can also
 * be found by its display text.
 */
using System.Collections.Generic;
using System.Linq;


namespace Mind
{
    class SesionesViewModel : ObservableObject
    {
        private List<PickerID> _Tipos;
        private PickerID _Selected;

        public PickerID Selected
        {
            get { return _Selected; }
            set { SetProperty(ref _Selected, value, nameof(Selected)); }
        }

        public PickerID GetSelected()
        {
            return Selected;
        }


        /// <summary>
        /// Matches after lowercasing and trimming both sides and returns null when nothing matches.
        /// A null FindByName or an entry whose Name is null throws.
        /// </summary>
        public PickerID GetSelectedItemFromCollection(System.Collections.ObjectModel.ObservableCollection<PickerID> collection, string FindByName)
        {
            return collection.FirstOrDefault(x => x.Name.ToLower().Trim().Equals(FindByName.ToLower().Trim()));
        }

        public IEnumerable<PickerID> Tipos => this._Tipos;

        private void LoadData()
        {
            NotifyPropertyChanged(nameof(PickerID));
        }

        public SesionesViewModel(List<Sesion> _programa) : base(false)
        {
            this._Tipos = new List<PickerID>();
            // Id -1 marks the whole-event choice, and it always sits at index 0 ahead of the
            // sessions.
            this._Tipos.Add(new PickerID(-1, "GENERAL\nAsistencia al evento\n"));
            foreach (Sesion item in _programa)
            {
                // The label is the date, a space, the start time, a newline, the title and a
                // newline; fecha "lunes", horaInicioMostrar "10:00" and titulo "Intro" give "lunes
                // 10:00\nIntro\n". A null _programa throws in this loop.
                this._Tipos.Add(new PickerID(item.id, item.fecha + " " + item.horaInicioMostrar + "\n" + item.titulo + "\n"));
            }
            LoadData();
        }


    }
}
