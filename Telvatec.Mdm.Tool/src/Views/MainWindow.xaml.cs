using System.Windows;
using Telvatec.Mdm.Tool.ViewModels;
using Forms = System.Windows.Forms;

namespace Telvatec.Mdm.Tool.Views
{
    /// <summary>
    /// The configuration window over MainViewModel: input tree, output list, latest value, menus.
    /// The tool stays in the tray: closing the window only hides it, and the tray icon's menu shows
    /// it again or closes the application. It shows the file and licence dialogs the settings menu
    /// asks for.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly Forms.NotifyIcon _notifyIcon = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Visible = true };

        public MainWindow()
        {
            InitializeComponent();
            DataContextChanged += (s, e) => CreateTrayMenu((MainViewModel)DataContext);
            DataContextChanged += (s, e) => JoinSettingsDialogs(((MainViewModel)DataContext).SettingsVM);
            // Application.Shutdown closes the window regardless of this cancel.
            Closing += (s, e) =>
            {
                e.Cancel = true;
                ((MainViewModel)DataContext).ConfigWindowVisible = false;
            };
            Closed += (s, e) => _notifyIcon.Dispose();
        }

        private void JoinSettingsDialogs(SettingsViewModel settings)
        {
            settings.FileDialog += (s, e) =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Filter = e.Filter };
                if (dialog.ShowDialog(this) == true)
                {
                    e.Callback(dialog.FileName);
                }
            };
            settings.LicenseDialog += (s, e) => new DialogWindow { DataContext = e.LicenseVM, Content = e.LicenseVM, Owner = this }.ShowDialog();
        }

        private void CreateTrayMenu(MainViewModel main)
        {
            _notifyIcon.Text = main.DisplayName;
            var show = new Forms.MenuItem("Show configuration", (s, e) => main.ShowConfigWindowCommand.Execute(null));
            var request = new Forms.MenuItem("Request all measurements", (s, e) => main.RequestCommand.Execute(null));
            var close = new Forms.MenuItem("Close application", (s, e) => main.CloseApplicationCommand.Execute(null));
            _notifyIcon.ContextMenu = new Forms.ContextMenu(new[] { show, request, close });
            // The enable flags follow the password protection, so they are read each time the menu opens.
            _notifyIcon.ContextMenu.Popup += (s, e) =>
            {
                show.Enabled = main.NotifyIconShowConfigWindowCommandEnabled;
                close.Enabled = main.NotifyIconCloseApplicationCommandEnabled;
            };
            _notifyIcon.DoubleClick += (s, e) =>
            {
                if (main.NotifyIconShowConfigWindowCommandEnabled) main.ShowConfigWindowCommand.Execute(null);
            };
        }
    }
}
