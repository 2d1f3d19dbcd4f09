using System.Windows;
using System.Windows.Input;
using Telvatec.Mdm.Tool.ViewModels;

namespace Telvatec.Mdm.Tool.Views
{
    /// <summary>
    /// Sets a new settings password; the PasswordBoxes' events go to PasswordChangeSettingsModel.
    /// </summary>
    public partial class PasswordChangeSettingsWindow : DialogWindow
    {
        public PasswordChangeSettingsWindow()
        {
            InitializeComponent();
        }

        private PasswordChangeSettingsModel Model
        {
            // A null DataContext makes every handler below throw NullReferenceException; a
            // DataContext of another type throws InvalidCastException.
            get { return (PasswordChangeSettingsModel)DataContext; }
        }

        /// <summary>
        /// Each handler passes the sending control and the args on unchanged, so the model reads
        /// the control itself.
        /// </summary>
        private void NewPassword_Changed(object sender, RoutedEventArgs e)
        {
            Model.NewPasswordChanged(sender, e);
        }

        private void NewPassword_KeyDown(object sender, KeyEventArgs e)
        {
            Model.KeyDownNewPw(sender, e);
        }

        private void RepeatNewPassword_Changed(object sender, RoutedEventArgs e)
        {
            Model.RepeatNewPasswordChanged(sender, e);
        }

        private void RepeatNewPassword_KeyDown(object sender, KeyEventArgs e)
        {
            Model.KeyDownRepeatNewPw(sender, e);
        }
    }
}
