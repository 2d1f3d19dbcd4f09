using System.Windows;
using System.Windows.Controls;
using Telvatec.Mdm.Tool.EventArguments;
using Telvatec.Mdm.Tool.ViewModels;

namespace Telvatec.Mdm.Tool.Views
{
    /// <summary>
    /// Settings of a virtual COM port output; shows the notification box the view model asks for.
    /// </summary>
    public partial class VirtualComPortView : UserControl
    {
        public VirtualComPortView()
        {
            InitializeComponent();
            // When the view model is swapped, the ErrorDialog subscription moves with it, so the
            // old view model no longer opens dialogs from this view.
            DataContextChanged += (s, e) =>
            {
                var oldViewModel = e.OldValue as VirtualComPortViewModel;
                if (oldViewModel != null)
                {
                    oldViewModel.ErrorDialog -= ShowNotification;
                }
                var viewModel = DataContext as VirtualComPortViewModel;
                if (viewModel != null)
                {
                    viewModel.ErrorDialog += ShowNotification;
                }
            };
        }

        private void ShowNotification(object sender, ShowNotificationEventArgs e)
        {
            // The dialog is modal. GetWindow gives null when this view is not in a window, and the
            // dialog then has no owner.
            new DialogWindow { DataContext = e.Data, Content = e.Data, Owner = Window.GetWindow(this) }.ShowDialog();
        }
    }
}
