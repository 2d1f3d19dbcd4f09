using System.Globalization;
using System.Windows;
using Telvatec.Mdm.Tool.DataModel;
using Telvatec.Mdm.Tool.Properties;
using Telvatec.Mdm.Tool.ViewModels;
using Telvatec.Mdm.Tool.Views;
using WPFLocalizeExtension.Engine;

namespace Telvatec.Mdm.Tool
{
    /// <summary>
    /// Start of the tool: restores the saved language, shows the main window over MainViewModel
    /// and connects to the service; closes the connection at exit.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (!string.IsNullOrEmpty(Settings.Default.Language))
            {
                LocalizeDictionary.Instance.Culture = new CultureInfo(Settings.Default.Language);
            }
            MainWindow = new MainWindow { DataContext = new MainViewModel() };
            MainWindow.Show();
            // After the view models exist, so their handlers see the first lists from the service.
            Database.Instance.Init();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Database.Instance.Exit();
            base.OnExit(e);
        }
    }
}
