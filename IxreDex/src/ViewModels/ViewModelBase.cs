/*
 * Gives view models one helper that raises PropertyChanged with a property name. Nothing is raised
 * when no handler is subscribed.
 */
using System.ComponentModel;

namespace IxreDex.ViewModels
{
    /// <summary>
    /// Raises PropertyChanged for the views' bindings.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
