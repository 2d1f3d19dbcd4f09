/*
 * Shows one request device and confirms its removal. Each data-context change detaches the
 * RemoveDialog handler from the previous RequestDeviceViewModel and attaches it to the new one.
 * The handler shows a modal RemoveDeviceDialog and passes its Data to the event's callback once
 * confirmed.
 */
using System.Windows;
using System.Windows.Controls;
using Telvatec.Mdm.Tool.Dialogs;
using Telvatec.Mdm.Tool.EventArguments;
using Telvatec.Mdm.Tool.ViewModels;

namespace Telvatec.Mdm.Tool.Views
{
    /// <summary>
    /// Interaktionslogik für RequestDeviceView.xaml
    /// </summary>
    public partial class RequestDeviceView : UserControl
    {
        private RequestDeviceViewModel _deviceViewModel;

        public RequestDeviceView()
        {
            InitializeComponent();

            DataContextChanged += RequestDeviceView_DataContextChanged;
        }

        /// <summary>
        /// A context that is not a RequestDeviceViewModel leaves _deviceViewModel null with no
        /// subscription.
        /// </summary>
        private void RequestDeviceView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var oldViewModel = e.OldValue as RequestDeviceViewModel;
            if (oldViewModel != null)
            {
                oldViewModel.RemoveDialog -= _deviceViewModel_RemoveDialog;
            }
            _deviceViewModel = DataContext as RequestDeviceViewModel;

            if (_deviceViewModel != null)
            {
                _deviceViewModel.RemoveDialog += _deviceViewModel_RemoveDialog;
            }
        }

        /// <summary>
        /// A null DeviceVM shows nothing. Cancelling or closing (ShowDialog false or null) skips
        /// the callback.
        /// </summary>
        private void _deviceViewModel_RemoveDialog(object sender, DeviceObjectEventArgs e)
        {
            var dialog = new RemoveDeviceDialog();

            if (e.DeviceVM != null)
            {
                dialog.Data = e.DeviceVM;
                if (dialog.ShowDialog() == true)
                {
                    e.Callback(dialog.Data);
                }
            }
        }
    }
}
