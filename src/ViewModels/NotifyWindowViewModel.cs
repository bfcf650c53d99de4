using System.ComponentModel;

namespace DalvaTor.ViewModels
{
    /// <summary>
    /// Base of the bindable models and view models: raises PropertyChanged for the property name
    /// given.
    /// </summary>
    public abstract class NotifyWindowViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
