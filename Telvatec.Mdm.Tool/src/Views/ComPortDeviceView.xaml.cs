using System;
using System.Windows;
using System.Windows.Controls;
using Telvatec.Mdm.Tool.ViewModels;
using Telvatec.Mdm.Tool.EventArguments;
using Telvatec.Mdm.Tool.Dialogs;

namespace Telvatec.Mdm.Tool.Views
{
    /// <summary>
    /// Interaction logic for ComPortDeviceView.xaml
    /// </summary>
    public partial class ComPortDeviceView : UserControl
    {
        ComPortDeviceViewModel _deviceViewModel;
        public ComPortDeviceView()
        {
            InitializeComponent();
            DataContextChanged += new DependencyPropertyChangedEventHandler(ComPortDeviceView_DataContextChanged);
        }

        void ComPortDeviceView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Each DataContext change moves the RemoveDialog handler from the old view model to the
            // new one.
            var oldViewModel = e.OldValue as ComPortDeviceViewModel;
            if (oldViewModel != null)
            {
                oldViewModel.RemoveDialog -= _deviceViewModel_RemoveDialog;
            }
            _deviceViewModel = DataContext as ComPortDeviceViewModel;
            if (_deviceViewModel != null)
            {
                _deviceViewModel.RemoveDialog += new EventHandler<DeviceObjectEventArgs>(_deviceViewModel_RemoveDialog);
            }
        }

        void _deviceViewModel_RemoveDialog(object sender, DeviceObjectEventArgs e)
        {
            RemoveDeviceDialog dlg = new RemoveDeviceDialog();
            // Without a device nothing is shown and the callback is not invoked.
            if (e.DeviceVM != null)
            {
                dlg.Data = e.DeviceVM;
                // The callback runs only on explicit confirmation; cancel or close returns false
                // or null.
                if (dlg.ShowDialog() == true)
                {
                    e.Callback(dlg.Data);
                }
            }
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

    }
}
