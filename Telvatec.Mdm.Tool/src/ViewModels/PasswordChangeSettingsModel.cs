/*
 * Backs a dialog for choosing a new settings password. Each PasswordChanged handler copies its
 * PasswordBox text into a field and re-runs the equality check that drives OkCommandEnabled and
 * the mismatch icon. OK, through the command or the Return key, writes the password to the
 * application settings and saves them only when both entries match. Cancel or Escape only
 * collapses VisibilityState. View state is held in plain properties, so every change needs its own
 * OnPropertyChanged call.
 */
using System;
using System.Windows.Input;
using Telvatec.Mdm.Tool.Views;
using Telvatec.Mdm.Tool.Properties;

namespace Telvatec.Mdm.Tool.ViewModels
{
    /// <summary>
    /// Die Klasse PasswordChangeSettingsModel.
    /// </summary>
    public class PasswordChangeSettingsModel : ViewModelBase
    {
        private RelayCommand _okCommand;
        private RelayCommand _cancelCommand;
        private RelayCommand _changeSettingsPasswordCommand;

        private RelayCommand _newPasswordChanged;
        private RelayCommand _repeatNewPasswordChanged;

        /// <summary>
        /// Both entries start empty, so they compare equal and OK starts out enabled.
        /// </summary>
        private string _repeatNewPassword = String.Empty;
        private string _newPassword = String.Empty; 

        private bool _passwordProtectionOn;

        public string VisibilityState { get; set; }
        public string NotEqualIcoVisibility { get; set; }
        public bool OkCommandEnabled { get; set; }

        public PasswordChangeSettingsModel()
        {
            VisibilityState = "Visible";
            OnPropertyChanged("VisibilityState");
            _passwordProtectionOn = Telvatec.Mdm.Tool.Properties.Settings.Default.PasswordProtectionOn;

            EnableDisableSettingDlgItems();

        }


        /// <summary>
        /// Uses exact string equality, so "abc" and "abC" disable OK and show the mismatch icon.
        /// Both notifications are raised after both properties are set, so the view never reads a
        /// half-updated pair.
        /// </summary>
        private void EnableDisableSettingDlgItems()
        {
            if(this._repeatNewPassword == this._newPassword)
            {
                OkCommandEnabled = true;
                NotEqualIcoVisibility = "Hidden";
            }
            else
            {
                OkCommandEnabled = false;
                NotEqualIcoVisibility = "Visible";
            }
            
            OnPropertyChanged("OkCommandEnabled");
            OnPropertyChanged("NotEqualIcoVisibility");
        }

        /// <summary>
        /// Must be attached to a PasswordBox event, because the sender is cast to PasswordBox.
        /// </summary>
        public void NewPasswordChanged(object sender, System.Windows.RoutedEventArgs routedEventArgs)
        {
            
            this._newPassword = ((System.Windows.Controls.PasswordBox)sender).Password;
            EnableDisableSettingDlgItems();
        }

        public void RepeatNewPasswordChanged(object sender, System.Windows.RoutedEventArgs routedEventArgs)
        {
            this._repeatNewPassword = ((System.Windows.Controls.PasswordBox)sender).Password;
            EnableDisableSettingDlgItems();
        }


        public ICommand OkCommand
        {
            get
            {
                if (this._okCommand == null)
                {
                    this._okCommand = new RelayCommand(param => this.OnOkClicked(), param => true);
                }

                return this._okCommand;
            }
        }
        /// <summary>
        /// The check is repeated here because the command's can-execute always returns true and the
        /// key handlers call this method directly. OkCommandEnabled alone therefore does not stop a
        /// mismatched save. On a mismatch nothing happens and the dialog stays visible.
        /// </summary>
        private void OnOkClicked()
        {
            if(this._repeatNewPassword == this._newPassword)
            {
                Telvatec.Mdm.Tool.Properties.Settings.Default.PasswordSettings = this._repeatNewPassword;
                Telvatec.Mdm.Tool.Properties.Settings.Default.Save();
                VisibilityState = "Collapsed";
                OnPropertyChanged("VisibilityState");
            }
        }
        /// <summary>
        /// The args are cast to KeyEventArgs, so this must be wired to a key event. Return acts as
        /// OK and Escape as Cancel; other keys are ignored.
        /// </summary>
        public void KeyDownRepeatNewPw(object sender, System.Windows.RoutedEventArgs routedEventArgs)
        {
            Key key = ((System.Windows.Input.KeyEventArgs)routedEventArgs).Key;


            if (key == Key.Return)
            {
                OnOkClicked();
            }

            if (key == Key.Escape)
            {
                OnCancelClicked();
            }

        }

        public void KeyDownNewPw(object sender, System.Windows.RoutedEventArgs routedEventArgs)
        {
            Key key = ((System.Windows.Input.KeyEventArgs)routedEventArgs).Key;


            if (key == Key.Return)
            {
                OnOkClicked();
            }

            if (key == Key.Escape)
            {
                OnCancelClicked();
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                if (this._cancelCommand == null)
                {
                    this._cancelCommand = new RelayCommand(param => this.OnCancelClicked(), param => true);
                }

                return this._cancelCommand;
            }
        }
        /// <summary>
        /// Only hides the dialog and leaves the stored password untouched.
        /// </summary>
        private void OnCancelClicked()
        {
            VisibilityState = "Collapsed";
            OnPropertyChanged("VisibilityState");
        }



    }
}
