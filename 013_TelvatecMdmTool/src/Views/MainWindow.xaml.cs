using System.Windows;

namespace Telvatec.Mdm.Tool.Views
{
    /// <summary>
    /// The configuration window over MainViewModel: input tree, output list, latest value, menus.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
