using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;

namespace Mind
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged, on the main thread when asked to.
    /// </summary>
    public class ObservableObject : INotifyPropertyChanged
    {
        private readonly bool _raiseOnMainThread;

        public ObservableObject(bool raiseOnMainThread)
        {
            _raiseOnMainThread = raiseOnMainThread;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            if (_raiseOnMainThread)
                Device.BeginInvokeOnMainThread(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));
            else
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>Stores the value and notifies, only when it changed.</summary>
        protected bool SetProperty<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            NotifyPropertyChanged(propertyName);
            return true;
        }
    }
}
