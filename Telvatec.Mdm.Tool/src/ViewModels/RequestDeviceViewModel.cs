/*
 * Keeps a selectable list of measurement devices and ties it to the model's RequestedDevices
 * serial numbers. The list mirrors InputViewModel.AllMeasurmentDevices. The shared collection's
 * change event, the refresh command and saving all call RefreshMeasurementDevices.
 * ReSelectMeasurementDevices copies the model's serials onto the selection flags and picks the
 * request mode; it runs on construction, on the model's update event, on discard and after save.
 * SaveChanges writes the selected serials back to the model.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Telvatec.Mdm.Tool.DataModel;

namespace Telvatec.Mdm.Tool.ViewModels
{
    public class RequestDeviceViewModel : DeviceViewModel
    {
        public enum RequestMode
        {
            LastMeasurementDevice,
            SelectedDevices,
        }

        private RequestMode _requestMode;
        private RelayCommand _refreshMeasurementDevicesCommand;
        private RequestDeviceModel _device;

        private ObservableCollection<SelectionViewModel<MeasurementDeviceViewModel>> _measurementDevices;

        public RequestDeviceViewModel(RequestDeviceModel device, InputViewModel plugin)
            : base(device, plugin)
        {
            _device = device;
            _device.RequestedDevicesUpdated += RequestedDevicesUpdated;

            // Must exist before RefreshMeasurementDevices runs, because that method reads and adds
            // to this collection.
            _measurementDevices = new ObservableCollection<SelectionViewModel<MeasurementDeviceViewModel>>();
            InputViewModel.AllMeasurmentDevices.CollectionChanged += AllMeasurmentDevices_CollectionChanged;
            RefreshMeasurementDevices();
            ReSelectMeasurementDevices();

            base.SaveChanges += SaveChanges;
            base.DiscardChanges += DiscardChanges;
        }

        void AllMeasurmentDevices_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RefreshMeasurementDevices();
            ReSelectMeasurementDevices();
        }

        void RequestedDevicesUpdated(object sender, EventArgs e)
        {
            ReSelectMeasurementDevices();
        }

        /// <summary>
        /// A null or empty array selects LastMeasurementDevice and leaves the existing flags
        /// unchanged. Otherwise each shown device is selected exactly when its serial is in the
        /// array. For example, with {"A1","B2"} requested and A1 and C3 shown, A1 is selected, C3
        /// is cleared, and B2 gets no entry.
        /// </summary>
        private void ReSelectMeasurementDevices()
        {
            if (_device.RequestedDevices == null || _device.RequestedDevices.Length == 0)
            {
                this.CurrentRequestMode = RequestMode.LastMeasurementDevice;
                return;
            }

            foreach (var selection in MeasurementDevices)
            {
                selection.IsSelected = _device.RequestedDevices.Contains(selection.Model.Seriennummer);
            }

            this.CurrentRequestMode = RequestMode.SelectedDevices;
        }

        public RequestMode CurrentRequestMode
        {
            get { return _requestMode; }
            set 
            { 
                _requestMode = value; 
                OnPropertyChanged("CurrentRequestMode"); 
            }
        }

        public ICommand RefreshMeasurementDevicesCommand
        {
            get
            {
                if (this._refreshMeasurementDevicesCommand == null)
                {
                    this._refreshMeasurementDevicesCommand = new RelayCommand(param => this.RefreshMeasurementDevices(), param => true);
                }

                return this._refreshMeasurementDevicesCommand;
            }
        }

        /// <summary>
        /// Example: shown A1 (selected) and C3, found "a1" and "D4". "a1" matches A1
        /// case-insensitively, so only D4 is added. The removal pass checks the found serials with
        /// exact matching, so A1 and C3 are both candidates. A1 stays because it is selected, and
        /// C3 is removed.
        /// </summary>
        public void RefreshMeasurementDevices()
        {
            var foundDevices = InputViewModel.AllMeasurmentDevices.ToList();
            var foundSerialnumbers = new System.Collections.Generic.List<string>();
            foreach (var newDevice in foundDevices)
            {
                foundSerialnumbers.Add(newDevice.Seriennummer);
                if (!this.MeasurementDevices.Any(s => s.Model.Seriennummer.Equals(newDevice.Seriennummer, StringComparison.OrdinalIgnoreCase)))
                {
                    this.MeasurementDevices.Add(new SelectionViewModel<MeasurementDeviceViewModel>(newDevice));
                }
            }
            foreach (var device in this.MeasurementDevices.Where(s => !foundSerialnumbers.Contains(s.Model.Seriennummer)).ToList())
            {
                if (!device.IsSelected)
                {
                    this.MeasurementDevices.Remove(device);
                }
            }
        }

        public RequestDeviceModel Device
        {
            get { return _device; }
            private set { _device = value; }
        }

        public ObservableCollection<SelectionViewModel<MeasurementDeviceViewModel>> MeasurementDevices
        {
            get { return _measurementDevices; }
        }

        void DiscardChanges(object sender, EventArgs e)
        {
            ReSelectMeasurementDevices();
        }

        /// <summary>
        /// In LastMeasurementDevice mode every flag is cleared first, so an empty array is stored.
        /// The refresh then drops vanished devices whose selection is now cleared. The reselect
        /// derives the mode again from the stored array.
        /// </summary>
        void SaveChanges(object sender, EventArgs e)
        {
            if (this.CurrentRequestMode == RequestMode.LastMeasurementDevice)
            {
                foreach (var device in this.MeasurementDevices)
                {
                    device.IsSelected = false;
                }
            }

            _device.RequestedDevices = this.MeasurementDevices.Where(s => s.IsSelected).Select(s => s.Model.Seriennummer).ToArray();
            RefreshMeasurementDevices();
            ReSelectMeasurementDevices();
        }
    }
}
