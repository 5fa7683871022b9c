/*
 * Base for the view models: raises PropertyChanged for the given property name, and does nothing
 * when no handler is attached.
 */
using System.ComponentModel;

namespace ValteMex.Diagnostics.ViewModel
{
    internal abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
