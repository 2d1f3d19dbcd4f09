using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Telvatec.Mdm.Tool.DataModel;
using Telvatec.Mdm.Tool.EventArguments;

namespace Telvatec.Mdm.Tool.ViewModels
{
    /// <summary>
    /// Root of the input tree: one InputViewModel per input of the Database, rebuilt whenever the
    /// input list changes. Tracks the selected item and its row index for the relation lines.
    /// </summary>
    public class InputTreeViewModel : ViewModelBase
    {
        /// <summary>
        /// Row index to select again after the tree is re-indexed (for example the input of a
        /// removed device).
        /// </summary>
        public static int _selectedIndex;

        private TreeViewModelItem _selectedInput;
        private double _treeOffset;

        public event EventHandler<DeviceObjectEventArgs> RemoveDialog;

        public ObservableCollection<InputViewModel> AllInputPlugins { get; private set; }

        public InputTreeViewModel(MainViewModel main)
        {
            AllInputPlugins = new ObservableCollection<InputViewModel>();
            Database.Instance.InputListUpdated += InputListUpdated;
        }

        public TreeViewModelItem SelectedInput
        {
            get { return _selectedInput; }
            set
            {
                _selectedInput = value;
                OnPropertyChanged("SelectedInput");
            }
        }

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set { _selectedIndex = value; }
        }

        /// <summary>
        /// Vertical scroll offset of the tree view; handed to every item so its relations follow.
        /// </summary>
        public double TreeOffset
        {
            get { return _treeOffset; }
            set
            {
                _treeOffset = value;
                foreach (var input in AllInputPlugins)
                {
                    input.TreeOffset = value;
                    foreach (var child in input.Children)
                    {
                        child.TreeOffset = value;
                    }
                }
            }
        }

        /// <summary>
        /// Numbers the visible rows from the top, as TreeViewModelItem.UpdateIndex counts them.
        /// </summary>
        public void UpdateIndex(int selectIndex)
        {
            TreeViewModelItem.Count = 0;
            foreach (var input in AllInputPlugins)
            {
                input.UpdateIndex(selectIndex);
            }
        }

        private void InputListUpdated(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                AllInputPlugins.Clear();
                InputViewModel.AllMeasurmentDevices.Clear();
                foreach (var inputModel in Database.Instance.InputModelList.Values.ToList())
                {
                    AllInputPlugins.Add(CreateViewModel(inputModel));
                }
                UpdateIndex(_selectedIndex);
            }));
        }

        /// <summary>
        /// An input model "XyzModel" gets "XyzViewModel" where that class exists (MuxInputModel gets
        /// MuxInputViewModel), otherwise the plain InputViewModel.
        /// </summary>
        private InputViewModel CreateViewModel(InputModel inputModel)
        {
            string typeName = inputModel.GetType().Name;
            string viewModelName = typeof(InputViewModel).Namespace + "." + typeName.Substring(0, typeName.Length - "Model".Length) + "ViewModel";
            Type viewModelType = typeof(InputViewModel).Assembly.GetType(viewModelName);
            if (viewModelType == null || !viewModelType.IsSubclassOf(typeof(InputViewModel)))
            {
                viewModelType = typeof(InputViewModel);
            }
            return (InputViewModel)Activator.CreateInstance(viewModelType, this, inputModel);
        }
    }
}
