/*
 * Shows one measurement device and opens the removal confirmation for it. On each data-context
 * change it moves its RemoveDialog handler from the old MeasurementDeviceViewModel to the new one,
 * so only the current model's requests open a dialog. A Ctrl+A handler on the list selects every
 * item that has a generated container.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telvatec.Mdm.Tool.Dialogs;
using Telvatec.Mdm.Tool.EventArguments;
using Telvatec.Mdm.Tool.ViewModels;

namespace Telvatec.Mdm.Tool.Views
{
    /// <summary>
    /// Interaktionslogik für MeasurementDeviceView.xaml
    /// </summary>
    public partial class MeasurementDeviceView : UserControl
    {
        private MeasurementDeviceViewModel _deviceViewModel;

        public MeasurementDeviceView()
        {
            InitializeComponent();

            DataContextChanged += MeasurementDeviceView_DataContextChanged;
        }

        /// <summary>
        /// If the new context is not a MeasurementDeviceViewModel, _deviceViewModel becomes null
        /// and no handler is attached.
        /// </summary>
        private void MeasurementDeviceView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var oldViewModel = e.OldValue as MeasurementDeviceViewModel;
            if (oldViewModel != null)
            {
                oldViewModel.RemoveDialog -= _deviceViewModel_RemoveDialog;
            }
            _deviceViewModel = DataContext as MeasurementDeviceViewModel;

            if (_deviceViewModel != null)
            {
                _deviceViewModel.RemoveDialog += _deviceViewModel_RemoveDialog;
            }
        }

        /// <summary>
        /// e.Callback receives the dialog's Data only when ShowDialog returns true. A null DeviceVM
        /// skips the dialog entirely.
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

        private void UIElement_OnKeyDown(object sender, KeyEventArgs e)
        {
            var listViewer = sender as ListView;
            if (listViewer == null) return;

            // Masking the modifiers lets Ctrl+A match even while Shift or Alt is also held.
            if (e.Key == Key.A &&
                (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                foreach (object value in listViewer.Items)
                {
                    // The items are the bound values; their containers are asked of the generator.
                    var item = (ListViewItem)listViewer.ItemContainerGenerator.ContainerFromItem(value);
                    // Items without a generated container, such as virtualized rows out of view,
                    // return null here and are skipped.
                    if (item != null) item.IsSelected = true;
                }
            }
        }
    }
}
