using System;
using System.Windows.Input;
using Telvatec.Mdm.Tool.DataModel;

namespace Telvatec.Mdm.Tool.ViewModels
{
    /// <summary>
    /// One output in the output list. AutoResponse is a local copy that subclasses write to the
    /// model on SaveChanges; ApplyCommand and CancelCommand raise SaveChanges and DiscardChanges.
    /// </summary>
    public class OutputViewModel : ViewModelBase
    {
        private bool _isPreset;
        private AutoResponseMode _autoResponse;
        private RelayCommand _applyCommand;
        private RelayCommand _cancelCommand;

        public event EventHandler<EventArgs> SaveChanges;
        public event EventHandler<EventArgs> DiscardChanges;

        public OutputViewModel(OutputModel plugin, int index)
        {
            OutputModel = plugin;
            Index = index;
            // Edits to AutoResponse stay in this copy until a SaveChanges handler writes them to
            // the model.
            _autoResponse = plugin.AutoResponse;
        }

        public OutputModel OutputModel { get; private set; }

        /// <summary>
        /// Position in the output list, used to place relation lines.
        /// </summary>
        public int Index { get; private set; }

        /// <summary>
        /// Virtual so subclasses can show another name. OutputListViewModel copies this value into
        /// ReceiveResponseList.
        /// </summary>
        public virtual string OutputName
        {
            get { return OutputModel.OutputName; }
        }

        public bool IsPreset
        {
            get { return _isPreset; }
            set
            {
                // Raises the change on every set, even when the value is the same, unlike
                // AutoResponse.
                _isPreset = value;
                OnPropertyChanged("IsPreset");
            }
        }

        public AutoResponseMode AutoResponse
        {
            get { return _autoResponse; }
            set
            {
                if (value == _autoResponse) return;
                _autoResponse = value;
                OnPropertyChanged("AutoResponse");
            }
        }

        public ICommand ApplyCommand
        {
            get
            {
                if (_applyCommand == null)
                {
                    // With no subscriber, the command does nothing; it is always enabled.
                    _applyCommand = new RelayCommand(param => SaveChanges?.Invoke(this, EventArgs.Empty), param => true);
                }
                return _applyCommand;
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    _cancelCommand = new RelayCommand(param => DiscardChanges?.Invoke(this, EventArgs.Empty), param => true);
                }
                return _cancelCommand;
            }
        }
    }
}
