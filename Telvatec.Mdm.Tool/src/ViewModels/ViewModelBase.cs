using System.ComponentModel;

namespace Telvatec.Mdm.Tool.ViewModels
{
    /// <summary>
    /// Base of every view model: a display name and change notification for bindings. Needs
    /// nothing beyond the framework, because ValtetraInput compiles this file in too.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string DisplayName { get; protected set; }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
