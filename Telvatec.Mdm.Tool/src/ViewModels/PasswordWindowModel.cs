/*
 * Backs a password prompt that checks the typed text against the password stored in the
 * application settings. PasswordChanged keeps the typed text and recomputes whether the
 * change-password entry is enabled and visible. OK, through the command or Return, records the
 * outcome of the comparison in DialogResult and collapses the view; Cancel or Escape collapses it
 * without touching DialogResult. The change-password command opens a modal
 * PasswordChangeSettingsWindow bound to its own new PasswordChangeSettingsModel.
 */
using System;
using System.Windows.Input;

using Telvatec.Mdm.Tool.DataModels;
using Telvatec.Mdm.Tool.Views;
using Telvatec.Mdm.Tool.Properties;

namespace Telvatec.Mdm.Tool.ViewModels
{
    /// <summary>
    /// Die Klasse PasswordWindowModel.
    /// </summary>
    public class PasswordWindowModel : ViewModelBase
    {
        private RelayCommand _okCommand;
        private RelayCommand _cancelCommand;
        private RelayCommand _changeSettingsPasswordCommand;

        private string _passwordEntered = String.Empty;
        /// <summary>
        /// Overwritten in the constructor by the stored password setting.
        /// </summary>
        private string _password = "00000";
        /// <summary>
        /// -1 means OK has not been pressed, 1 means a match and 0 a mismatch. Cancel does not
        /// change it, so a caller can tell all three outcomes apart.
        /// </summary>
        private int _result = -1;

        internal bool _passwordProtectionOn;
        private Telvatec.Mdm.Tool.Views.PasswordChangeSettingsWindow pwChangeView;
        private PasswordChangeSettingsModel pwChangeModel;

        public string ChangeSettingsPasswordVisibility { get; set; }
        public bool ChangeSettingsPasswordEnabled { get; set; }
        public string PasswordInput { get; set; }
        public string VisibilityState { get; set; }

        public PasswordWindowModel()
        {
            VisibilityState = "Visible";
            OnPropertyChanged("VisibilityState");
            _password = Telvatec.Mdm.Tool.Properties.Settings.Default.PasswordSettings;
            _passwordProtectionOn = Telvatec.Mdm.Tool.Properties.Settings.Default.PasswordProtectionOn;

            EnableDisableSettingMenueItems();
            
        }

        /// <summary>
        /// Once the typed text equals the stored password, the change-password entry is enabled.
        /// Otherwise it is enabled only when the function protection for
        /// ChangeSettingsPasswordEnabled reports false. Its visibility follows the enabled state:
        /// Visible or Hidden. The constructor calls this with an empty entry, so the starting state
        /// depends on whether the stored password is empty.
        /// </summary>
        private void EnableDisableSettingMenueItems()
        {
            if (_passwordEntered != _password)
            {
                ChangeSettingsPasswordEnabled = !FunctionPasswordProtection.Instance.GetFunctionProtectionState(
                        FunctionPasswordProtection.FunctionName.ChangeSettingsPasswordEnabled);
            }
            else
            {
                ChangeSettingsPasswordEnabled = true;
            }
            OnPropertyChanged("ChangeSettingsPasswordEnabled");

            if (ChangeSettingsPasswordEnabled)
            {
                ChangeSettingsPasswordVisibility = "Visible";
            }
            else
            {
                ChangeSettingsPasswordVisibility = "Hidden";
            }
            OnPropertyChanged("ChangeSettingsPasswordVisibility");
        }

        public int DialogResult
        {
            get
            {
                return this._result;
            }
            set
            {
                this._result = value;
            }
        }

        public ICommand ChangeSettingsPasswordCommand
        {
            get
            {
                if (this._changeSettingsPasswordCommand == null)
                {
                    this._changeSettingsPasswordCommand = new RelayCommand(param => this.OnChangeSettingsPasswordCommand(), param => true);
                }

                return this._changeSettingsPasswordCommand;
            }
        }
        /// <summary>
        /// A new model and window are created on each call, so the change dialog never keeps
        /// entries from an earlier opening. ShowDialog blocks until that window closes, and making
        /// the main window its owner keeps it above the application.
        /// </summary>
        private void OnChangeSettingsPasswordCommand()
        {
            pwChangeModel = new PasswordChangeSettingsModel();
            pwChangeView = new PasswordChangeSettingsWindow();
            pwChangeView.Owner = System.Windows.Application.Current.MainWindow;
            pwChangeView.DataContext = pwChangeModel;
            pwChangeView.ShowDialog();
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
        /// The comparison is exact and case-sensitive: with "Abc" stored, typing "abc" gives 0. The
        /// view collapses either way, so a wrong entry ends the prompt rather than allowing a
        /// retry.
        /// </summary>
        private void OnOkClicked()
        {
            if(_password == this._passwordEntered)
            {
                _result = 1;
            }
            else
            {
                _result = 0;
            }
            VisibilityState = "Collapsed";
            OnPropertyChanged("VisibilityState");
        }

        public void PasswordChanged(object sender, System.Windows.RoutedEventArgs routedEventArgs)
        {
            _passwordEntered = ((System.Windows.Controls.PasswordBox)sender).Password;
            EnableDisableSettingMenueItems();
        }
        /// <summary>
        /// The args must be KeyEventArgs, because they are cast before the key is read.
        /// </summary>
        public void KeyDown(object sender, System.Windows.RoutedEventArgs routedEventArgs)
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
        private void OnCancelClicked()
        {
            VisibilityState = "Collapsed";
            OnPropertyChanged("VisibilityState");
        }

    }
}
