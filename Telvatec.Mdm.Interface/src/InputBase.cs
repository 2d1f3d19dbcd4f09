using System;
using System.Collections.Generic;
using System.Linq;
using Telvatec.Common.Logging;

namespace Telvatec.Mdm.Interface
{
    /// <summary>
    /// Base of every input (receiver). Setting IsActive starts or stops the input through
    /// InitializeInput/ShutDownInput. Parameters are read and set by name (case-insensitive): the
    /// base's own names first, then parameterList (read) and the subclass's Get/SetConfigParameter.
    /// Changes made through the Set calls are saved through ParentPlugin.SavePluginSettings.
    /// </summary>
    public abstract class InputBase : IInputBase
    {
        private static Logger _logger = LogManager.GetLogger();

        private readonly bool _deviceListEditable;

        private bool _isActive;

        private bool _hasError;

        /// <summary>
        /// Names are case-insensitive, matching the lookup in GetInputConfigParameter.
        /// </summary>
        protected Dictionary<string, string[]> parameterList = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        protected InputBase(IInputPlugin parentPlugin, string id, bool deviceListEditable = false)
        {
            ParentPlugin = parentPlugin;
            Id = id;
            _deviceListEditable = deviceListEditable;
            StoredDevices = new Dictionary<string, DeviceBase>();
            NewDevices = new Dictionary<string, DeviceBase>();
            // An input allows requests until a subclass or a client turns this off.
            CanRequestMeasurement = true;
        }

        /// <summary>
        /// The device that delivered the last value of any input.
        /// </summary>
        internal static MeasurementDevice LastMeasurementDevice { get; private set; }

        public string Id { get; private set; }

        public string Name { get; set; }

        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                // Setting the current value again starts nothing, stops nothing and raises no
                // event.
                if (_isActive == value)
                {
                    return;
                }
                // The flag changes before InitializeInput or ShutDownInput runs, so those already
                // see the new value and it stays even if they fail.
                _isActive = value;
                try
                {
                    if (value)
                    {
                        InitializeInput();
                    }
                    else
                    {
                        ShutDownInput();
                    }
                }
                catch (Exception ex)
                {
                    // A failing start or stop is only logged; the caller sees no error, and
                    // IsActive keeps the new value.
                    _logger.ErrorException(ex, "Input {0}: switching to active={1} failed", Id, value);
                }
                // Raised after the start or stop, whether or not it succeeded.
                FireupdatedConfigDataEvent("isActive", value.ToString());
            }
        }

        public bool HasError
        {
            get { return _hasError; }
            set
            {
                // The event is raised only on a real change.
                if (_hasError != value)
                {
                    _hasError = value;
                    FireupdatedConfigDataEvent("hasError", value.ToString());
                }
            }
        }

        public bool CanRequestMeasurement { get; set; }

        public bool IsInSearchMode { get; private set; }

        public bool ConfigClientConnected { get; set; }

        public IInputPlugin ParentPlugin { get; private set; }

        public IDictionary<string, DeviceBase> StoredDevices { get; private set; }

        /// <summary>
        /// Devices found but not yet added; a value may be null.
        /// </summary>
        protected IDictionary<string, DeviceBase> NewDevices { get; private set; }

        public event EventHandler<EventSearchModeChanged> SearchModeChangedEvent;

        public event EventHandler<EventUpdatedConfig> UpdatedDeviceConfigEvent;

        public event EventHandler<EventUpdatedConfig> UpdatedConfigEvent;

        public event EventHandler<EventMeasureData> LastMeasureDataEvent;

        public event EventHandler<EventMeasureData> NewMeasureDataEvent;

        public abstract void InitializeInput();

        public abstract void ShutDownInput();

        public abstract void SendManualInput(string inputValue);

        public abstract void RequestMeasurements(EventResponseData.responseMode ledStatus);

        protected abstract bool SetConfigParameter(string parameter, string[] value);

        /// <summary>
        /// Parameters of the subclass that are not in parameterList; an unknown name throws.
        /// </summary>
        protected virtual string[] GetConfigParameter(string parameter)
        {
            throw new InvalidConfigParameterException(Id, parameter);
        }

        protected abstract void AddedDevice(string seriennummer);

        protected abstract void RemovedDevice(DeviceBase device);

        public string[] GetInputConfigParameter(string parameter)
        {
            string[] value;
            // The base's own names are checked first, so parameterList and the subclass can never
            // answer for them; a null name throws.
            switch (parameter.ToLowerInvariant())
            {
                case "name": return new string[] { Name };
                case "isactive": return new string[] { IsActive.ToString() };
                case "haserror": return new string[] { HasError.ToString() };
                case "devicelisteditable": return new string[] { _deviceListEditable.ToString() };
                case "canrequestmeasurement": return new string[] { CanRequestMeasurement.ToString() };
                case "searchmode": return new string[] { IsInSearchMode.ToString() };
            }
            if (parameterList.TryGetValue(parameter, out value))
            {
                return value;
            }
            return GetConfigParameter(parameter);
        }

        public void SetInputConfigParameter(string parameter, params string[] value)
        {
            // From here on value is never null, so the Length checks below cover a missing value
            // too.
            value = value ?? new string[0];
            switch (parameter.ToLowerInvariant())
            {
                case "isactive":
                    // A value that is not a bool throws here, before IsActive or the subclass
                    // changes.
                    IsActive = ParseBool(parameter, value);
                    // The subclass sees the change too (it may react to a re-activation).
                    SetConfigParameter(parameter, value);
                    // Search mode, manual input and requests below are not saved; only isActive
                    // and subclass parameters are.
                    SaveSettings();
                    break;
                case "searchmode":
                    IsInSearchMode = ParseBool(parameter, value);
                    SearchModeChangedEvent?.Invoke(this, new EventSearchModeChanged(IsInSearchMode));
                    break;
                case "manualinput":
                    // A missing value sends an empty string.
                    SendManualInput(value.Length > 0 ? value[0] : "");
                    break;
                case "request":
                    int mode;
                    // value[0] must be an integer; it is cast to the response mode as it is.
                    if (value.Length == 0 || !int.TryParse(value[0], out mode))
                    {
                        throw new InvalidValueException(Id, parameter, value);
                    }
                    RequestMeasurements((EventResponseData.responseMode)mode);
                    break;
                default:
                    // The subclass returns false for a name it does not know; nothing is saved
                    // then.
                    if (!SetConfigParameter(parameter, value))
                    {
                        throw new InvalidConfigParameterException(Id, parameter);
                    }
                    SaveSettings();
                    break;
            }
        }

        public string[] GetDeviceConfigParameter(string serialNumber, string parameter)
        {
            return FindDevice(serialNumber).GetParameter(parameter);
        }

        /// <summary>
        /// "add" moves a new device to the stored ones, "remove" drops a stored one; any other
        /// name is set on the device.
        /// </summary>
        public void SetDeviceConfigParameter(string serialNumber, string parameter, string[] value)
        {
            if (parameter.Equals("add", StringComparison.OrdinalIgnoreCase))
            {
                // A serial number that is already stored is accepted: AddDevice then only calls
                // AddedDevice again, raises the events and saves.
                if (!NewDevices.ContainsKey(serialNumber) && !StoredDevices.ContainsKey(serialNumber))
                {
                    throw new InvalidSerialNumberException(serialNumber);
                }
                AddDevice(serialNumber);
            }
            else if (parameter.Equals("remove", StringComparison.OrdinalIgnoreCase))
            {
                DeviceBase device;
                if (!StoredDevices.TryGetValue(serialNumber, out device))
                {
                    throw new InvalidSerialNumberException(serialNumber);
                }
                // Removed from StoredDevices first, so RemovedDevice already sees the device gone.
                RemoveDevice(device);
                RemovedDevice(device);
                FireupdatedConfigDataEvent("deviceList");
                SaveSettings();
            }
            else
            {
                // Stored devices are searched before new ones; a "request" changes no setting, so
                // it is not saved.
                FindDevice(serialNumber).SetParameter(new ParameterValueUpdate(parameter, value));
                if (!parameter.Equals("request", StringComparison.OrdinalIgnoreCase))
                {
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// "new" or "stored": plain copies of the devices, leaving out empty entries.
        /// </summary>
        public IList<DeviceWcfBase> GetDeviceList(string parameter)
        {
            IDictionary<string, DeviceBase> devices;
            if (parameter.Equals("new", StringComparison.OrdinalIgnoreCase))
            {
                devices = NewDevices;
            }
            else if (parameter.Equals("stored", StringComparison.OrdinalIgnoreCase))
            {
                devices = StoredDevices;
            }
            else
            {
                throw new InvalidConfigParameterException(Id, parameter);
            }
            // The copy is taken before filtering; null entries, found devices without a device
            // object, are left out.
            return devices.Values.ToList().Where(d => d != null).Select(d => d.ToWcf()).ToList();
        }

        /// <summary>
        /// Moves the device from the new devices to the stored ones (if it is there), then lets
        /// the subclass set it up, tells the clients and saves.
        /// </summary>
        public void AddDevice(string serialNumber)
        {
            DeviceBase device;
            if (NewDevices.TryGetValue(serialNumber, out device))
            {
                // The serial number leaves NewDevices even when its entry is null; a null entry is
                // never stored.
                NewDevices.Remove(serialNumber);
                if (device != null)
                {
                    StoredDevices[serialNumber] = device;
                    (device as MeasurementDevice)?.RestartAutoDisableTimer();
                }
            }
            // AddedDevice runs whether or not the serial number was in NewDevices.
            AddedDevice(serialNumber);
            FireupdatedConfigDataEvent("newDevices");
            FireupdatedConfigDataEvent("deviceList");
            SaveSettings();
        }

        /// <summary>
        /// Stores a device as it is: no set-up by the subclass, no save; a measurement device's
        /// auto-disable countdown starts.
        /// </summary>
        public void AddDeviceToStored(DeviceBase device)
        {
            // A device with the same serial number replaces the stored one; a null device throws.
            StoredDevices[device.SerialNumber] = device;
            (device as MeasurementDevice)?.RestartAutoDisableTimer();
        }

        protected void RemoveDevice(DeviceBase device)
        {
            StoredDevices.Remove(device.SerialNumber);
        }

        /// <summary>
        /// Saves the plug-in's settings file; an error is logged, not thrown.
        /// </summary>
        protected void SaveSettings()
        {
            try
            {
                // An input without a parent plug-in saves nothing.
                ParentPlugin?.SavePluginSettings();
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Input {0}: saving the plug-in settings failed", Id);
            }
        }

        /// <summary>
        /// An answer or request for one serial number; only a stored measurement device with that
        /// number acts on it.
        /// </summary>
        public void ResponseData(EventResponseData e)
        {
            DeviceBase device;
            // Null and unknown serial numbers are ignored, without an error or a log entry.
            if (e.SerialNumber == null || !StoredDevices.TryGetValue(e.SerialNumber, out device))
            {
                return;
            }
            MeasurementDevice measurementDevice = device as MeasurementDevice;
            if (measurementDevice == null)
            {
                return;
            }
            // A request asking for the status is handed to Response like an answer, not to
            // Request.
            if (e.RequestData && e.Answer != EventResponseData.responseMode.status)
            {
                // The request is dropped unless both the input and the device allow requests.
                if (CanRequestMeasurement && measurementDevice.CanRequestMeasurement)
                {
                    measurementDevice.Request();
                }
            }
            else
            {
                measurementDevice.Response(e);
            }
        }

        /// <summary>
        /// A value of a stored, active measurement device: raised as LastMeasureDataEvent and
        /// NewMeasureDataEvent (sender: this input) and handed to the device's outputs.
        /// </summary>
        public void FireNewMeasureDataEvent(string serialNumber, string measureData)
        {
            DeviceBase stored;
            // Dictionary lookups throw on a null key, so null is looked up as "", which finds
            // nothing.
            StoredDevices.TryGetValue(serialNumber ?? "", out stored);
            MeasurementDevice device = stored as MeasurementDevice;
            if (device == null || !device.IsActive)
            {
                _logger.Debug("Input {0}: value of {1} dropped (no active stored measurement device)", Id, serialNumber);
                return;
            }
            // Set before the events, so their handlers already see this device as the last one.
            LastMeasurementDevice = device;
            device.RestartAutoDisableTimer();
            EventMeasureData e = new EventMeasureData(measureData, device);
            // These handlers run before the outputs; an exception from one is not caught and the
            // outputs then get nothing.
            LastMeasureDataEvent?.Invoke(this, e);
            NewMeasureDataEvent?.Invoke(this, e);
            // The copy keeps the loop valid if outputs connect or disconnect meanwhile; a failing
            // output is logged and the others still get the value.
            foreach (OutputBase output in device.ConnectedOutputPlugins.Values.ToList())
            {
                try
                {
                    output.ReceiveMeasureData(e);
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex, "Output {0} failed on a value of {1}", output.Id, serialNumber);
                }
            }
        }

        protected void FireupdatedConfigDataEvent(string parameter, params string[] value)
        {
            UpdatedConfigEvent?.Invoke(this, new EventUpdatedConfig(Id, parameter, value));
        }

        protected internal void FireupdatedDeviceConfigDataEvent(string serialNumber, string parameter, string[] value)
        {
            UpdatedDeviceConfigEvent?.Invoke(this, new EventUpdatedConfig(Id, serialNumber, parameter, value));
        }

        private DeviceBase FindDevice(string serialNumber)
        {
            DeviceBase device = null;
            // A null entry in NewDevices counts as not found, as does a null serial number.
            if (serialNumber != null && (StoredDevices.TryGetValue(serialNumber, out device) || NewDevices.TryGetValue(serialNumber, out device)) && device != null)
            {
                return device;
            }
            throw new InvalidSerialNumberException(serialNumber);
        }

        private bool ParseBool(string parameter, string[] value)
        {
            bool flag;
            // bool.TryParse ignores case: "TRUE" and "false" pass, "1" and "yes" throw.
            if (value.Length == 0 || !bool.TryParse(value[0], out flag))
            {
                throw new InvalidValueException(Id, parameter, value);
            }
            return flag;
        }
    }
}
