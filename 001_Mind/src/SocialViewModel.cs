/*
 * Exposes a caller-supplied group list under the Friends property for binding, with one change
 * notification at construction.
 */
using System.Collections.Generic;

namespace Mind
{
    public class SocialViewModel : ObservableObject
    {
        private List<Grupo> _grupos;

        public SocialViewModel(List<Grupo> grupos) : base(false)
        {
            this._grupos = grupos;
            LoadData();
        }

        public IEnumerable<Grupo> Friends => this._grupos;

        private void LoadData()
        {
            NotifyPropertyChanged(nameof(this.Friends));
        }
    }
}
