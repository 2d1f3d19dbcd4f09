/*
 * Hands the password box's change and key events on to the PasswordWindowModel held as
 * DataContext, and closes like any DialogWindow when that model's VisibilityState becomes
 * "Collapsed".
 */
using System.Windows;
using System.Windows.Input;
using Telvatec.Mdm.Tool.ViewModels;

namespace Telvatec.Mdm.Tool.Views
{
    /// <summary>
    /// Asks for the settings password; the PasswordBox's events go to PasswordWindowModel.
    /// </summary>
    public partial class PasswordWindow : DialogWindow
    {
        public PasswordWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The cast needs a PasswordWindowModel as DataContext: any other model throws
        /// InvalidCastException, and a null one throws NullReferenceException.
        /// </summary>
        private void Password_Changed(object sender, RoutedEventArgs e)
        {
            ((PasswordWindowModel)DataContext).PasswordChanged(sender, e);
        }

        private void Password_KeyDown(object sender, KeyEventArgs e)
        {
            ((PasswordWindowModel)DataContext).KeyDown(sender, e);
        }
    }
}
