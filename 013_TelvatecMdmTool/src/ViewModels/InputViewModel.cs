using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Telvatec.Mdm.Tool.DataModel;

namespace Telvatec.Mdm.Tool.ViewModels
{
    /// <summary>
    /// One input in the tree; its children are the view models of the input's stored devices.
    /// Subclasses keep their settings in local copies and write them on SaveChanges.
    /// </summary>
    public class InputViewModel : TreeViewModelItem
    {
        private RelayCommand _applyCommand;
        private RelayCommand _cancelCommand;

        /// <summary>
        /// The measurement devices of every input, offered to request devices for selection.
        /// </summary>
        public static ObservableCollection<MeasurementDeviceViewModel> AllMeasurmentDevices { get; } = new ObservableCollection<MeasurementDeviceViewModel>();

        public event EventHandler<EventArgs> SaveChanges;
        public event EventHandler<EventArgs> DiscardChanges;

        public InputModel Model { get; private set; }

        public InputViewModel(InputTreeViewModel parent, InputModel plugin)
            : base(parent)
        {
            Model = plugin;
            Name = plugin.InputName;
            LoadDevices();
            plugin.DeviceListUpdated += DeviceListUpdated;
        }

        public string InputName
        {
            get { return Model.InputName; }
        }

        public bool DeviceListEditable
        {
            get { return Model.DeviceListEditable; }
        }

        private void DeviceListUpdated(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.Invoke(new Action(LoadDevices));
        }

        private void LoadDevices()
        {
            foreach (var child in Children.OfType<MeasurementDeviceViewModel>())
            {
                AllMeasurmentDevices.Remove(child);
            }
            Children.Clear();
            foreach (var device in Model.Devices.Values.ToList())
            {
                DeviceViewModel deviceViewModel = CreateDeviceViewModel(device);
                Children.Add(deviceViewModel);
                if (deviceViewModel is MeasurementDeviceViewModel)
                {
                    AllMeasurmentDevices.Add((MeasurementDeviceViewModel)deviceViewModel);
                }
            }
        }

        private DeviceViewModel CreateDeviceViewModel(DeviceModel device)
        {
            if (device is ComPortDeviceModel)
            {
                return new ComPortDeviceViewModel((ComPortDeviceModel)device, this);
            }
            if (device is MeasurementDeviceModel)
            {
                return new MeasurementDeviceViewModel((MeasurementDeviceModel)device, this);
            }
            return new RequestDeviceViewModel((RequestDeviceModel)device, this);
        }

        public ICommand ApplyCommand
        {
            get
            {
                if (_applyCommand == null)
                {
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
