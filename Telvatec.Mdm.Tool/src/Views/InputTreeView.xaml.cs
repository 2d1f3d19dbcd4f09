/*
 * Hosts the input device tree and connects it to its view model. Once loaded, it finds the tree's
 * ScrollViewer and pushes each scroll change through ScrollviewerOffset to the view model's
 * TreeOffset. Whenever the data context becomes an InputTreeViewModel, it answers that model's
 * RemoveDialog requests with a modal confirmation dialog. Right-clicking focuses the clicked tree
 * item, and opening a COM-port dropdown notifies that item's view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Telvatec.Mdm.Tool.Dialogs;
using Telvatec.Mdm.Tool.EventArguments;
using Telvatec.Mdm.Tool.ViewModels;

namespace Telvatec.Mdm.Tool.Views
{
    /// <summary>
    /// Interaction logic for InputTreeView.xaml
    /// </summary>
    public partial class InputTreeView : UserControl
    {
        public double ScrollviewerOffset
        {
            get { return (double)GetValue(ScrollviewerOffsetProperty); }
            set { SetValue(ScrollviewerOffsetProperty, value); }
        }

        /// <summary>
        /// Defaults to 0.0. The constructor binds it one way to the source, so values set here flow
        /// to the view model but never back.
        /// </summary>
        public static readonly DependencyProperty ScrollviewerOffsetProperty =
            DependencyProperty.Register("ScrollviewerOffset", typeof (double), typeof (InputTreeView), new UIPropertyMetadata(0.0));

        private ScrollViewer _scrollViewer;
        private InputTreeViewModel _treeViewModel;

        public InputTreeView()
        {
            InitializeComponent();

            // The tree's ScrollViewer only exists once the visual tree is built, so the search
            // waits for Loaded. If none is found, offsets are never reported.
            Loaded += (s, e) =>
            {
                _scrollViewer = FindScrollViewer(inputDeviceTree);
                if (_scrollViewer != null)
                {
                    _scrollViewer.ScrollChanged += ScrollViewerScrollChanged;
                }
            };


            // No source is given, so the path TreeOffset resolves against this control's
            // DataContext.
            SetBinding(ScrollviewerOffsetProperty, new Binding("TreeOffset") {Mode = BindingMode.OneWayToSource});

            DataContextChanged += InputTreeView_DataContextChanged;
        }

        private void InputTreeView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            _treeViewModel = DataContext as InputTreeViewModel;

            if (_treeViewModel != null)
            {
                _treeViewModel.RemoveDialog += RemoveDialog;
            }
        }

        /// <summary>
        /// The dialog is shown only for a non-null DeviceVM. Because ShowDialog returns bool?, both
        /// false and null count as cancel, and e.Callback then gets nothing.
        /// </summary>
        private void RemoveDialog(object sender, DeviceObjectEventArgs e)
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

        /// <summary>
        /// Focusing a TreeViewItem selects it. Marking the event handled stops it bubbling to
        /// enclosing TreeViewItems, so the innermost clicked item keeps focus.
        /// </summary>
        private void TreeViewItem_MouseRightButtonDown(object sender, MouseEventArgs e)
        {
            var item = sender as TreeViewItem;

            if (item != null)
            {
                item.Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Searches depth-first, but at each level it descends only into the first child that is a
        /// Visual and returns that branch's result, even when that result is null.
        /// </summary>
        private ScrollViewer FindScrollViewer(Visual visual)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(visual); i++)
            {
                var child = VisualTreeHelper.GetChild(visual, i) as Visual;
                if (child != null)
                {
                    var scrollViewer = child as ScrollViewer;
                    if (scrollViewer != null)
                    {
                        return scrollViewer;
                    }

                    return FindScrollViewer(child);
                }
            }
            return null;
        }
        
        /// <summary>
        /// Requires the sender's DataContext to be a ValtetraInputViewModel; any other type throws
        /// InvalidCastException.
        /// </summary>
        private void ValtetraComPorts_DropDownOpened(object sender, System.EventArgs e)
        {
            ((ValtetraInputViewModel)((FrameworkElement)sender).DataContext).OnDropDownOpened();
        }

        void ScrollViewerScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Only the vertical offset is forwarded. Horizontal scrolling also raises this event
            // and writes the unchanged vertical value again.
            ScrollviewerOffset = _scrollViewer.VerticalOffset;
        }
    }
}
