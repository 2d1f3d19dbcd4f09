using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using Telvatec.Mdm.Tool.DataModel;
using Telvatec.Mdm.Tool.DataModels;
using Telvatec.Mdm.Tool.EventArguments;
using Telvatec.Mdm.Tool.Properties;
using Telvatec.Mdm.Tool.Views;
using WPFLocalizeExtension.Engine;

namespace Telvatec.Mdm.Tool.ViewModels
{
    /// <summary>
    /// The settings menu: language, sound on new value, unlocking and locking the password
    /// protection, which functions it protects, and the auto-disable settings of the service;
    /// importing a settings archive into the service and showing the licence. The window answers
    /// FileDialog and LicenseDialog.
    /// </summary>
    public class SettingsViewModel : ViewModelBase
    {
        public event EventHandler<GetFileEventArgs> FileDialog;
        public event EventHandler<LicenseEventArgs> LicenseDialog;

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

        /// <summary>
        /// The chosen archive's path goes to the service, which unpacks it and reloads the inputs.
        /// </summary>
        public ICommand ImportSettingsCommand => new RelayCommand(param => FileDialog?.Invoke(this, new GetFileEventArgs { Filter = "Settings archive (*.zip)|*.zip", Callback = Database.Instance.ReloadConfigs }),
            param => IsAllowed(FunctionPasswordProtection.FunctionName.ImportSettingsCommand));

        public ICommand LicenseCommand => new RelayCommand(param => LicenseDialog?.Invoke(this, new LicenseEventArgs { LicenseVM = new LicenseViewModel() }),
            param => IsAllowed(FunctionPasswordProtection.FunctionName.ShowLicense));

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
