using System.Globalization;
using System.Windows;
using System.Windows.Input;
using Telvatec.Mdm.Tool.DataModels;
using Telvatec.Mdm.Tool.Properties;
using Telvatec.Mdm.Tool.Views;
using WPFLocalizeExtension.Engine;

namespace Telvatec.Mdm.Tool.ViewModels
{
    /// <summary>
    /// The settings menu: language, sound on new value, unlocking and locking the password
    /// protection, which functions it protects, and the auto-disable settings of the service.
    /// </summary>
    public class SettingsViewModel : ViewModelBase
    {
        public bool PlaySoundOnNewValue
        {
            get { return Settings.Default.PlaySoundOnNewValue; }
        }

        public ICommand PlaySoundOnNewValueCommand => new RelayCommand(param =>
        {
            Settings.Default.PlaySoundOnNewValue = !Settings.Default.PlaySoundOnNewValue;
            Settings.Default.Save();
            OnPropertyChanged("PlaySoundOnNewValue");
        }, param => IsAllowed(FunctionPasswordProtection.FunctionName.PlaySoundOnNewValue));

        /// <summary>
        /// The parameter is a culture name such as "de-DE"; MainViewModel saves it in the settings.
        /// </summary>
        public ICommand LanguageCommand => new RelayCommand(param => LocalizeDictionary.Instance.Culture = new CultureInfo((string)param),
            param => IsAllowed(FunctionPasswordProtection.FunctionName.LanguageCommand));

        public ICommand UnlockCommand => new RelayCommand(param => FunctionPasswordProtection.Instance.ShowPasswordDialog());

        public ICommand LockCommand => new RelayCommand(param => FunctionPasswordProtection.Instance.IsProtected = true,
            param => !FunctionPasswordProtection.Instance.IsProtected);

        public ICommand ProtectionDetailsCommand => new RelayCommand(param => ShowDialog(new PasswordChangeDatailSettingsModel()),
            param => !FunctionPasswordProtection.Instance.IsProtected);

        public ICommand AutoDisableSettingsCommand => new RelayCommand(param => ShowDialog(new AutoDisableSettingsViewModel()));

        private static bool IsAllowed(FunctionPasswordProtection.FunctionName function)
        {
            return !FunctionPasswordProtection.Instance.IsProtected || !FunctionPasswordProtection.Instance.GetFunctionProtectionState(function);
        }

        private static void ShowDialog(ViewModelBase dialogModel)
        {
            new DialogWindow { DataContext = dialogModel, Content = dialogModel, Owner = Application.Current.MainWindow }.ShowDialog();
        }
    }
}
