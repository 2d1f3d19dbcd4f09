using System.Windows;

namespace Telvatec.Mdm.Tool.Dialogs
{
    /// <summary>
    /// Asks whether to remove the device given as Data (a DeviceViewModel); ShowDialog gives true
    /// when the user confirms.
    /// </summary>
    public partial class RemoveDeviceDialog : Window
    {
        public RemoveDeviceDialog()
        {
            InitializeComponent();
        }

        public object Data
        {
            get { return DataContext; }
            set { DataContext = value; }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
