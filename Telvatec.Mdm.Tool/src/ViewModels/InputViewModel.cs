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
    /// Inputs that search list the new devices they found, which the add command stores.
    /// Subclasses keep their settings in local copies and write them on SaveChanges.
    /// </summary>
    public class InputViewModel : TreeViewModelItem
    {
        private RelayCommand _applyCommand;
        private RelayCommand _cancelCommand;
        private RelayCommand _addNewDeviceCommand;
        private RelayCommand _requestCommand;

        /// <summary>
        /// The measurement devices of every input, offered to request devices for selection.
        /// </summary>
        public static ObservableCollection<MeasurementDeviceViewModel> AllMeasurmentDevices { get; } = new ObservableCollection<MeasurementDeviceViewModel>();

        public event EventHandler<EventArgs> SaveChanges;
        public event EventHandler<EventArgs> DiscardChanges;

        public InputModel Model { get; private set; }

        public ObservableCollection<DeviceModel> NewDevices { get; } = new ObservableCollection<DeviceModel>();

        public InputViewModel(InputTreeViewModel parent, InputModel plugin)
            : base(parent)
        {
            Model = plugin;
            Name = plugin.InputName;
            LoadDevices();
            plugin.DeviceListUpdated += DeviceListUpdated;
            plugin.NewDevicesUpdated += NewDevicesUpdated;
        }

        public string InputName
        {
            get { return Model.InputName; }
        }

        public bool DeviceListEditable
        {
            get { return Model.DeviceListEditable; }
        }

        /// <summary>
        /// Switching it on lets the input look for new devices; the service reports them as
        /// "newDevices".
        /// </summary>
        public bool SearchMode
        {
            get { return Model.SearchMode; }
            set { Model.SearchMode = value; }
        }

        private void NewDevicesUpdated(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                NewDevices.Clear();
                foreach (var device in Model.NewDevices.ToList())
                {
                    NewDevices.Add(device);
                }
            }));
        }

        /// <summary>
        /// The parameter is the new device (a DeviceModel) to store.
        /// </summary>
        public ICommand AddNewDeviceCommand
        {
            get
            {
                if (_addNewDeviceCommand == null)
                {
                    _addNewDeviceCommand = new RelayCommand(param => Model.AddNewDevice(((DeviceModel)param).SerialNumber), param => param != null);
                }
                return _addNewDeviceCommand;
            }
        }

        /// <summary>
        /// Requests a value from each device of this input, with the argument 1 as the other
        /// requests do.
        /// </summary>
        public ICommand RequestCommand
        {
            get
            {
                if (_requestCommand == null)
                {
                    _requestCommand = new RelayCommand(param => Model.RequestMeasurements(1), param => Model.CanRequestMeasurement);
                }
                return _requestCommand;
            }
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
