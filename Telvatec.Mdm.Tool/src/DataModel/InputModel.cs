/*
 * Client-side model of one input on the configuration service. The constructor reads the input's
 * name, error and active flags, plus two optional capability flags that have defaults. The model
 * keeps an ordered dictionary of stored devices and a list of newly found devices, both rebuilt
 * from service device lists under a shared lock. Service notifications enter through UpdatedEvent,
 * which refreshes lists or flags, then calls the subclass hook UpdatedEventEX, then raises
 * ConfigUpdated. All reads and writes go through GetParameter and SetOneParameter, which check
 * Database.Instance.ServiceConnected and ask it to reconnect after unexpected errors.
 */
using System;
using System.Collections.Generic;
using Telvatec.Mdm.Tool.ConfigService;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Telvatec.Common.Logging;
using Telvatec.Common.Collections;

namespace Telvatec.Mdm.Tool.DataModel {
    public class InputModel {
        private static Logger _logger = LogManager.GetLogger();
        /// <summary>
        /// Static, so list refreshes of all InputModel instances run one at a time, not just
        /// refreshes of the same input.
        /// </summary>
        private static object _lockUpdating = new object();

        public event EventHandler<EventArgs> ConfigUpdated;
        public event EventHandler<EventArgs> DeviceListUpdated;

        private string _name;
      
        private string _id;
        private bool _active;
        private bool _searchMode;
        private bool _hasError;
        protected MdmWcfConfigInterfaceClient _configClient;

        /// <summary>
        /// Keyed by device serial number with a case-insensitive comparer. Devices hands out this
        /// same instance.
        /// </summary>
        private readonly IOrderedDictionary<string, DeviceModel> _devices;
        public IDictionary<string, DeviceModel> Devices {
            get {
                return _devices;
            }
        }

        /// <summary>
        /// _id and _configClient must be assigned before the first GetParameter call, because that
        /// method uses both. A failed read of Name, hasError or isActive propagates out of the
        /// constructor.
        /// </summary>
        public InputModel(string id, MdmWcfConfigInterfaceClient configClient) {
            _id = id;
            _configClient = configClient;
            _name = GetParameter("Name")[0];
            _hasError = GetParameter("hasError")[0].Equals("True", StringComparison.OrdinalIgnoreCase);
            _active = GetParameter("isActive")[0].Equals("True", StringComparison.OrdinalIgnoreCase);
            _devices = new OrderedDictionary<string, DeviceModel>(StringComparer.OrdinalIgnoreCase);
            // Any failure reading this optional parameter, including a disconnect, is caught, and
            // the flag falls back to false.
            try {
                String resultEnable = GetParameter("deviceListEditable")[0];
                DeviceListEditable = resultEnable.Equals("True", StringComparison.OrdinalIgnoreCase);
            } catch (Exception e) {
                _logger.WarningException(e, "Problem reading DeviceListEditable");
                DeviceListEditable = false;
            }
            try {
                String resultEnable = GetParameter("CanRequestMeasurement")[0];
                CanRequestMeasurement = resultEnable.Equals("True", StringComparison.OrdinalIgnoreCase);
            } catch (Exception e) {
                _logger.WarningException(e, "Problem reading CanRequestMeasurement");
                // Unlike DeviceListEditable, a failed read here defaults to true.
                CanRequestMeasurement = true;
            }

            NewDevices = new List<DeviceModel>();
        }

        public List<DeviceModel> NewDevices { get; set; }
        public event EventHandler<EventArgs> NewDevicesUpdated;

        /// <summary>
        /// The device category selects a general model type; Scanner and ComPortDevice share
        /// ComPortDeviceModel. A more specific subclass is then searched for by the input-name
        /// prefix. An unknown category throws out of this method, because that throw sits outside
        /// the try block.
        /// </summary>
        private DeviceModel CreateDeviceModel(DeviceWcfBase deviceBase) {
            Type typeToCreate;
            switch (deviceBase.DeviceCatagory) {
                case (DeviceCatagoryEnum.MeasurementDevice):
                    typeToCreate = typeof(MeasurementDeviceModel);
                    break;
                case (DeviceCatagoryEnum.ComPortDevice):
                case (DeviceCatagoryEnum.Scanner):
                    typeToCreate = typeof(ComPortDeviceModel);
                    break;
                case (DeviceCatagoryEnum.RequestDevice):
                    typeToCreate = typeof(RequestDeviceModel);
                    break;
                default:
                    throw new Exception("Unknown DeviceCatagory");
            }

            try {
                // Takes the prefix before the first underscore. For example, an InputId of
                // "BlueDat_1" gives "BlueDat", so a class whose name starts with "BlueDat" and
                // derives from the chosen type would be picked.
                int index = InputId.IndexOf('_');
                if (index < 0) {
                    throw new Exception("Parent inputID is not in right nameconvention, ID=" + InputId);
                }
                string inputName = InputId.Substring(0, index);

                // IsSubclassOf accepts derived classes at any depth. Name matching ignores case.
                Type[] types = Assembly.GetExecutingAssembly().GetTypes().Where(type => type.IsClass && type.IsSubclassOf(typeToCreate) && type.Name.StartsWith(inputName, StringComparison.OrdinalIgnoreCase)).ToArray();
                // Zero matches, or more than one, keep the general type. A missing underscore is
                // also caught below and leaves the general type in place.
                if (types.Length == 1) {
                    typeToCreate = types[0];
                } else {
                    _logger.Info("more than one or no DeviceModel found:{0}", types.Length);
                }
            } catch (Exception e) {
                _logger.InfoException("No specific DeviceModel found!", e);
            }

            // The chosen type needs a public constructor that accepts the device base and the
            // config client, or this call throws.
            return (DeviceModel)Activator.CreateInstance(typeToCreate, deviceBase, _configClient);
        }

        /// <summary>
        /// Syncs NewDevices with the service's "new" device list. Models for serial numbers not yet
        /// present are created, models no longer reported are removed, and existing models are
        /// reused, so their state is kept. On any error it logs, requests a reconnect and does not
        /// raise NewDevicesUpdated.
        /// </summary>
        private void UpdateNewDevices() {
            lock (_lockUpdating) {
                try{
                    DeviceWcfBase[] devices = _configClient.GetDeviceList(InputId, "new");
                    List<String> foundDevices = new List<String>();

                    foreach (DeviceWcfBase deviceBase in devices) {
                        foundDevices.Add(deviceBase.SerialNumber);
                        // Serial numbers are compared with ==, which is case-sensitive, unlike the
                        // stored-device dictionary.
                        if (NewDevices.FirstOrDefault(d => d.SerialNumber == deviceBase.SerialNumber) == null) {
                            NewDevices.Add(CreateDeviceModel(deviceBase));
                        }
                    }

                    // ToList takes a snapshot first. Removing from NewDevices while the Where
                    // query is still enumerating it would throw.
                    foreach (DeviceModel dev in NewDevices.Where(d => !foundDevices.Contains(d.SerialNumber)).ToList()) {
                        NewDevices.Remove(dev);
                    }
                    if (NewDevicesUpdated != null) {
                        NewDevicesUpdated(this, new EventArgs());
                    }
                }catch(Exception e){
                    _logger.ErrorException(e, "Error getting newDeviceList");
                    Database.Instance.ReconnectService();
                }
            }
        }

        /// <summary>
        /// Same sync as UpdateNewDevices, but for the service's "stored" list and the keyed
        /// dictionary. Matching ignores case: if the dictionary holds "AB1" and the service returns
        /// "ab1", the entry is kept and not recreated.
        /// </summary>
        public void UpdateDeviceList() {
            lock (_lockUpdating) {
                try {
                    DeviceWcfBase[] devices = _configClient.GetDeviceList(InputId, "stored");
                    List<String> foundDevices = new List<String>();

                    foreach (DeviceWcfBase deviceBase in devices) {
                        foundDevices.Add(deviceBase.SerialNumber);
                        if (!_devices.ContainsKey(deviceBase.SerialNumber)) {
                            _devices.Add(deviceBase.SerialNumber, CreateDeviceModel(deviceBase));
                        }
                    }

                    // The snapshot via ToList is needed because keys are removed from the
                    // dictionary being queried.
                    foreach (String key in _devices.Where(pair => !foundDevices.Contains(pair.Key, StringComparer.OrdinalIgnoreCase)).Select(pair => pair.Key).ToList()) {
                        _devices.Remove(key);
                    }

                    if (DeviceListUpdated != null) {
                        DeviceListUpdated(this, new EventArgs());
                    }
                } catch (Exception e) {
                    _logger.ErrorException(e, "Error getting storedDevieList");
                    Database.Instance.ReconnectService();
                }
            }
        }

        /// <summary>
        /// Only sends the "add" command to the service, and nothing at all when disconnected. The
        /// local dictionary changes only through UpdateDeviceList.
        /// </summary>
        public void AddNewDevice(string seriennummer) {
            if (Database.Instance.ServiceConnected) {
                try {
                    _configClient.SetDeviceConfigParameter(InputId, seriennummer, "add", new string[0]);
                } catch (Exception e) {
                    _logger.ErrorException(e, "Error adding device \"{0}\" to input \"{1}\"", seriennummer, InputId);
                    Database.Instance.ReconnectService();
                }
            }
        }

        /// <summary>
        /// Device notifications reach stored devices only. An unknown serial number, or a device
        /// that exists only in NewDevices, is silently ignored.
        /// </summary>
        public void UpdatedDeviceEvent(string serialNumber, string parameter, string[] value) {
            if (Devices.ContainsKey(serialNumber)) {
                Devices[serialNumber].UpdatedConfigEvent(parameter, value);
            }
        }

        public string InputName {
            get {
                return _name;
            }
        }

        public string InputId {
            get {
                return _id;
            }
        }

        /// <summary>
        /// The service is written only on an actual change. bool.ToString gives "True" or "False",
        /// which the case-insensitive reads parse back.
        /// </summary>
        public bool IsActive {
            get { return _active; }
            set {
                if (value == _active)
                    return;
                _active = value;
                SetOneParameter("isActive", value.ToString());
            }
        }

        /// <summary>
        /// Starts false and is never read from the service or updated by UpdatedEvent.
        /// </summary>
        public bool SearchMode {
            get { return _searchMode; }
            set {
                if (value == _searchMode)
                    return;
                _searchMode = value;
                SetOneParameter("SearchMode", value.ToString());
            }
        }

        public bool HasError {
            get { return _hasError; }
            private set {
                if (value == _hasError)
                    return;
                _hasError = value;
            }
        }

        public bool DeviceListEditable { get; private set; }

        public bool CanRequestMeasurement {
            get; private set;
        }

        /// <summary>
        /// For isActive and hasError, an unchanged value returns early, skipping both
        /// UpdatedEventEX and ConfigUpdated. For example, with _active false and value "false", the
        /// comparison with "False" matches and nothing is raised. Any value other than "True" sets
        /// the flag false. These branches need value to have at least one element.
        /// </summary>
        public virtual void UpdatedEvent(string parameter, string[] value) {
            if (parameter.Equals("deviceList", StringComparison.OrdinalIgnoreCase)) {
                UpdateDeviceList();
            } else if (parameter.Equals("newDevices", StringComparison.OrdinalIgnoreCase)) {
                UpdateNewDevices();
            } else if (parameter.Equals("isActive", StringComparison.OrdinalIgnoreCase)) {
                if (_active.ToString().Equals(value[0], StringComparison.OrdinalIgnoreCase)) {
                    return;
                }
                if (value[0].Equals("True", StringComparison.OrdinalIgnoreCase)) {
                    _active = true;
                } else {
                    _active = false;
                }

            } else if (parameter.Equals("hasError", StringComparison.OrdinalIgnoreCase)) {
                if (_hasError.ToString().Equals(value[0], StringComparison.OrdinalIgnoreCase)) {
                    return;
                }
                if (value[0].Equals("True", StringComparison.OrdinalIgnoreCase)) {
                    _hasError = true;
                } else {
                    _hasError = false;
                }
            }

            // Runs for every other parameter, including deviceList and newDevices after their
            // refresh.
            UpdatedEventEX(parameter, value);
            if (ConfigUpdated != null) {
                ConfigUpdated(this, new EventArgs());
            }
        }

        public virtual void UpdatedEventEX(string parameter, string[] value) {

        }

        /// <summary>
        /// The value is always sent under the "manualinput" key.
        /// </summary>
        public void SendParameter(string parameter, string value) {
            SetOneParameter("manualinput", value);
        }

        /// <summary>
        /// The LED status is sent as its decimal string under the "request" key.
        /// </summary>
        public void RequestMeasurements(int ledStatus) {
            SetOneParameter("request", ledStatus.ToString());
        }

        /// <summary>
        /// Does nothing when the service is disconnected. The two validation faults reach the
        /// caller. Any other exception is logged and triggers a reconnect without reaching the
        /// caller.
        /// </summary>
        protected void SetOneParameter(string parameter, string value) {
            if (Database.Instance.ServiceConnected) {
                string[] values = new string[] { value };
                try {
                    _configClient.SetInputConfigParameter(_id, parameter, values);
                } catch (FaultException<InvalidValueDetail> e) {
                    throw e;
                } catch (FaultException<InvalidConfigParameterDetail> e) {
                    throw e;
                } catch (Exception e) {
                    _logger.ErrorException(e, "Error while setting parameter \"{0}\" to value \"{1}\" on input \"{2}\"", parameter, value, InputId);
                    Database.Instance.ReconnectService();
                }
            }
        }

        /// <summary>
        /// Unlike SetOneParameter, this never returns silently. A disconnect or an unexpected error
        /// becomes DisconnectedMdmServiceException, and an InvalidConfigParameterDetail fault
        /// passes through unchanged; the constructor's optional reads rely on this.
        /// </summary>
        protected string[] GetParameter(string parameter) {
            if (Database.Instance.ServiceConnected) {
                try {
                    return _configClient.GetInputConfigParameter(_id, parameter);
                }
                catch (FaultException<InvalidConfigParameterDetail> e) {
                    throw e;
                } catch (Exception e) {
                    _logger.ErrorException(e, "Error while getting paramter \"{0}\" from input \"{1}\"", parameter, InputId);
                    Database.Instance.ReconnectService();
                    throw new DisconnectedMdmServiceException();
                }
            } else {
                throw new DisconnectedMdmServiceException();
            }
        }
    }
}
