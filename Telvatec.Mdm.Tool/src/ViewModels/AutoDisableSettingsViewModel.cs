/*
 * Backs a settings dialog for automatic device disabling. The constructor copies the four
 * auto-disable settings from the Database singleton into plain properties, and the view edits
 * those copies. Only the OK command writes them back. Both commands set VisibilityState to
 * "Collapsed", so the dialog hides whichever button is used, and Cancel leaves the stored settings
 * untouched.
 */
using System.Windows.Input;
using Telvatec.Mdm.Tool.DataModel;

namespace Telvatec.Mdm.Tool.ViewModels
{
    public class AutoDisableSettingsViewModel : ViewModelBase
    {
        private string _visibilityState;

        public AutoDisableSettingsViewModel()
        {
            VisibilityState = "Visible";
            AutoDisableDevicesEnabled = Database.Instance.AutoDisableDevices;
            AutoDisableDevicesTimeout = Database.Instance.AutoDisableDevicesTimeout;
            AutoDisableDevicesLogOffEnabled = Database.Instance.AutoDisableDevicesOnLogOff;
            AutoDisableDevicesLockEnabled = Database.Instance.AutoDisableDevicesOnLock;
        }

        /// <summary>
        /// These four properties raise no change notification, so bound controls show the values
        /// the constructor copied in and nothing set on them later.
        /// </summary>
        public bool AutoDisableDevicesEnabled { get; set; }

        public int AutoDisableDevicesTimeout { get; set; }

        public bool AutoDisableDevicesLogOffEnabled { get; set; }

        public bool AutoDisableDevicesLockEnabled { get; set; }

        public string VisibilityState
        {
            get => _visibilityState;
            set { _visibilityState = value; OnPropertyChanged("VisibilityState"); }
        }

        /// <summary>
        /// A new RelayCommand instance is created each time this property is read.
        /// </summary>
        public ICommand OkCommand => new RelayCommand(_ => OnOkClicked());

        public ICommand CancelCommand => new RelayCommand(_ => OnCancelClicked());

        private void OnOkClicked()
        {
            VisibilityState = "Collapsed";
            Database.Instance.AutoDisableDevices = AutoDisableDevicesEnabled;
            Database.Instance.AutoDisableDevicesTimeout = AutoDisableDevicesTimeout;
            Database.Instance.AutoDisableDevicesOnLogOff = AutoDisableDevicesLogOffEnabled;
            Database.Instance.AutoDisableDevicesOnLock = AutoDisableDevicesLockEnabled;
        }

        private void OnCancelClicked()
        {
            VisibilityState = "Collapsed";
        }
    }
}
