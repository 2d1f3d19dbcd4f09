using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;

namespace Telvatec.Mdm.Tool.Views
{
    /// <summary>
    /// A modal window for a dialog model. The models close their dialog by setting VisibilityState
    /// to "Collapsed"; the window closes then. Shown as is, its content is the model, drawn by the
    /// model's data template.
    /// </summary>
    public class DialogWindow : Window
    {
        public DialogWindow()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetBinding(TitleProperty, new Binding("DisplayName"));
            DataContextChanged += (s, e) =>
            {
                var model = e.NewValue as INotifyPropertyChanged;
                if (model != null)
                {
                    model.PropertyChanged += ModelPropertyChanged;
                }
            };
        }

        private void ModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "VisibilityState" && "Collapsed".Equals(sender.GetType().GetProperty("VisibilityState").GetValue(sender)))
            {
                Dispatcher.BeginInvoke(new Action(Close));
            }
        }
    }
}
