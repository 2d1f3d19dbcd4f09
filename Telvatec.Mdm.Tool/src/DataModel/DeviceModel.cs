/*
 * Keeps a client-side model of one managed device, built from a service snapshot plus optional
 * values queried one at a time. Property setters and the action methods Remove, Connect and
 * RequestMeasurement all go through SetOneParameter, which addresses the device by input id and
 * serial number and talks to the service only while the shared Database instance reports a
 * connection. UpdatedConfigEvent is the inbound path: it writes fields directly, bypassing the
 * setters, and signals listeners through ConfigUpdated or DeviceConnectionChanged. Reads go
 * through GetParameter, which turns connection problems into DisconnectedMdmServiceException.
 */
using System;
using Telvatec.Common.Logging;
using Telvatec.Mdm.Tool.ConfigService;

namespace Telvatec.Mdm.Tool.DataModel
{
    /// <summary>
    /// Local copy of one device's settings. Setters push changes to the service, and
    /// UpdatedConfigEvent applies changes pushed from the service without sending them back.
    /// </summary>
    public abstract class DeviceModel
    {
        /// <summary>
        /// One logger shared by every instance; all service failures in this class are reported
        /// through it.
        /// </summary>
        private static Logger _logger = LogManager.GetLogger();

        private string _name = "";
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                // Skipping an unchanged value avoids a needless service call.
                if (value == _name)
                {
                    return;
                }
                // The field is updated before sending, so if SetOneParameter rethrows a validation
                // fault the new name is already stored locally, and while disconnected the change
                // exists only here.
                _name = value;
                SetOneParameter("Name", _name);
            }
        }

        private string _deviceType = "";
        public string DeviceType
        {
            get { return _deviceType; }
            // This setter changes only the local copy; nothing is sent to the service, unlike Name
            // and IsActive.
            set { _deviceType = value; }
        }

        private string _serialNumber = "";
        public string SerialNumber
        {
            get { return _serialNumber; }
            set { _serialNumber = value; }
        }

        private string _inputId = "";
        public string InputId
        {
            get { return _inputId; }
            set { _inputId = value; }
        }

        private bool _hasBatteryLevel = false;
        public bool HasBatteryLevel
        {
            get { return _hasBatteryLevel; }
            // Private setters mean the battery fields change only in the constructor and
            // UpdatedConfigEvent.
            private set { _hasBatteryLevel = value; }
        }

        private int _batteryLevel = 0;
        public int BatteryLevel
        {
            get { return _batteryLevel; }
            private set { _batteryLevel = value; }
        }

        private bool _active = false;
        public bool IsActive
        {
            get { return _active; }
            set
            {
                if (value == _active) return;
                _active = value;
                // bool.ToString() sends "True" or "False"; when the service echoes that back,
                // UpdatedConfigEvent's case-insensitive comparison finds it unchanged and returns
                // without raising ConfigUpdated.
                SetOneParameter("isActive", value.ToString());
            
            }
        }

        private bool _connected = false;
        public bool Connected
        {
            // Read-only: the value changes only through the constructor or UpdatedConfigEvent.
            get { return _connected; }
        }

        private bool _canRequestMeasurement = false;
        public bool CanRequestMeasurement
        {
            get { return _canRequestMeasurement; }
        }

        public event EventHandler<EventArgs> RelationsUpdated;
        public event EventHandler<EventArgs> ConfigUpdated;
        public event EventHandler<EventArgs> DeviceConnectionChanged;

        #region Service stuff
        /// <summary>
        /// Client used for all reads and writes; protected so subclasses can reach the service too.
        /// </summary>
        protected MdmWcfConfigInterfaceClient _configClient;

        /// <summary>
        /// Constructs from the service's snapshot, then asks the service for optional values; each
        /// failure is logged and the default kept, so construction does not fail on them.
        /// </summary>
        public DeviceModel(DeviceWcfBase deviceBase,MdmWcfConfigInterfaceClient configClient)
        {
            // The client and the identifying fields must be set before the GetParameter calls
            // below, which address the device by _inputId and _serialNumber.
            _configClient = configClient;
            _name = deviceBase.Name;
            _deviceType = deviceBase.DeviceType;
            _serialNumber = deviceBase.SerialNumber;
            _active = deviceBase.IsActive;
            _inputId = deviceBase.InputId;
            //Battery is optional
            try
            {
                string[] batteryLevel = GetParameter("BatteryLevel");
                // Battery level is taken from the second entry; fewer than two entries means no
                // battery.
                _batteryLevel = int.Parse(batteryLevel[1]);
                HasBatteryLevel = true;
            }
            catch (Exception ex)
            {
                // Reached on disconnection, a short array or a non-numeric entry; for example
                // {"a"} fails with an index error and leaves the level at 0.
                _logger.WarningException(ex, "No BatteryLevel");
                HasBatteryLevel = false;
            }

            //Connected
            try
            {
                string[] connected = GetParameter("Connected");
                _connected = connected[0].Equals("True", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // Unlike the other two blocks, there is no reset here; _connected simply keeps its
                // initial false.
                _logger.WarningException(ex,"Problem reading ConnectionStatus");
            }

            //Can request measurements
            try
            {
                string[] canRequestMeasurement = GetParameter("CanRequestMeasurement");
                _canRequestMeasurement = canRequestMeasurement[0].Equals("True", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                _logger.WarningException(ex, "Problem reading CanRequestMeasurement");
                _canRequestMeasurement = false;
            }
        }

        public void Remove()
        {
            // The null is wrapped into a one-element array, so the service receives {null}.
            SetOneParameter("remove", null);
        }

        /// <summary>
        /// value[0] carries the new value (value[1] for BatteryLevel). An unchanged value returns
        /// without raising ConfigUpdated; a Connected change raises only DeviceConnectionChanged.
        /// </summary>
        public virtual void UpdatedConfigEvent(string parameter, string[] value)
        {
            bool eventUpdate = true;
            if(parameter.Equals("Name", StringComparison.OrdinalIgnoreCase))
            {
                if(_name == value[0])
                    return; //Nothing to update

                _name = value[0];
            }
            else if(parameter.Equals("DeviceType", StringComparison.OrdinalIgnoreCase))
            {
                if(_deviceType == value[0])
                    return; //Nothing to update
                
                _deviceType = value[0];
            }
            else if(parameter.Equals("isActive", StringComparison.OrdinalIgnoreCase))
            {
                // Compared as text against bool.ToString(), so "true" and "True" both match.
                if (_active.ToString().Equals(value[0], StringComparison.OrdinalIgnoreCase))
                    return;

                _active = value[0].Equals("True", StringComparison.OrdinalIgnoreCase);
            }
            else if(parameter.Equals("Connected", StringComparison.OrdinalIgnoreCase))
            {
                // For example, with _connected false, "false" returns with no event, while "TRUE"
                // sets it true and raises DeviceConnectionChanged.
                if (_connected.ToString().Equals(value[0], StringComparison.OrdinalIgnoreCase))
                    return;

                _connected = value[0].Equals("True", StringComparison.OrdinalIgnoreCase);
                if (DeviceConnectionChanged != null) DeviceConnectionChanged(this, new EventArgs());
                // Returning early means a connection change never also raises ConfigUpdated.
                return;
            }
            else if(parameter.Equals("BatteryLevel", StringComparison.OrdinalIgnoreCase))
            {
                // There is no unchanged-value check, so every BatteryLevel update raises
                // ConfigUpdated; for example {"x","42"} sets 42. A non-numeric or missing second
                // entry throws to the caller.
                _batteryLevel = int.Parse(value[1]);                
                HasBatteryLevel = true;
            }
            else if (parameter.Equals("CanRequestMeasurement", StringComparison.OrdinalIgnoreCase))
            {
                // Any text other than a case-insensitive "True" makes this false, and
                // ConfigUpdated is raised even when nothing changed.
                _canRequestMeasurement = value[0].Equals("True", StringComparison.OrdinalIgnoreCase);
            }

            // Unrecognised parameters still raise ConfigUpdated.
            if(eventUpdate && ConfigUpdated != null) ConfigUpdated(this, new EventArgs());
        }

        internal void Connect(string outputID)
        {
            // Each call switches the relation to the output on or off, so calling it twice undoes
            // it.
            SetOneParameter("toggleRelation", outputID);
        }

        public void RequestMeasurement(int ledStatus)
        {
            // The LED status is sent as decimal text, for example 2 becomes "2".
            SetOneParameter("request", ledStatus.ToString());
        }

        /// <summary>
        /// Sends to this device by its input id and serial number. Skipped while disconnected;
        /// validation faults reach the caller, other errors reconnect and are swallowed.
        /// </summary>
        protected void SetOneParameter(string parameter, string value)
        {
            // While disconnected the method returns without error, so the caller cannot tell that
            // the change was not sent.
            if(Database.Instance.ServiceConnected)
            {
                var parameters = new string[] { value };
                try
                {
                    _configClient.SetDeviceConfigParameter(_inputId, _serialNumber, parameter, parameters);
                }
                catch (System.ServiceModel.FaultException<InvalidValueDetail> e)
                {
                    // The two validation faults are caught before the general handler so they
                    // reach the caller instead of triggering a reconnect.
                    throw e;
                }
                catch (System.ServiceModel.FaultException<InvalidConfigParameterDetail> e)
                {
                    throw e;
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex, "Error while setting parameter \"{0}\" to value \"{1}\" in device \"{2}\" on input \"{3}\"", parameter, value, _serialNumber, _inputId);
                    // After reconnecting, the change is not retried; it is lost unless set again.
                    Database.Instance.ReconnectService();
                }
            }
        }

        /// <summary>
        /// Same flow as SetOneParameter but passes a caller-built array unchanged, for parameters
        /// that take several values.
        /// </summary>
        protected void SetParameter(string parameter, string[] value)
        {
            if(Database.Instance.ServiceConnected)
            {
                try
                {
                    _configClient.SetDeviceConfigParameter(_inputId, _serialNumber, parameter, value);
                }
                catch (System.ServiceModel.FaultException<InvalidValueDetail> e)
                {
                    throw e;
                }
                catch (System.ServiceModel.FaultException<InvalidConfigParameterDetail> e)
                {
                    throw e;
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex, "Error while setting parameter \"{0}\" to value \"{1}\" in device \"{2}\" on input \"{3}\"", parameter, value, _serialNumber, _inputId);
                    Database.Instance.ReconnectService();
                }
            }
        }

        /// <summary>
        /// Throws DisconnectedMdmServiceException when not connected or on a communication error;
        /// only an unknown-parameter fault reaches the caller as is.
        /// </summary>
        protected string[] GetParameter(string parameter)
        {
            string[] value;
            if(Database.Instance.ServiceConnected)
            {
                try
                {
                    value = _configClient.GetDeviceConfigParameter(_inputId, _serialNumber, parameter);
                }
                catch (System.ServiceModel.FaultException<InvalidConfigParameterDetail> e)
                {
                    // Caught ahead of the general handler so an unknown parameter name does not
                    // force a reconnect.
                    throw e;
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex, "Error while getting parameter \"{0}\" from device \"{1}\" on input \"{2}\"", parameter, _serialNumber, _inputId);
                    Database.Instance.ReconnectService();
                    // Callers such as the constructor catch this to fall back to defaults.
                    throw new DisconnectedMdmServiceException();
                }
                
            }
            else
            {
                throw new DisconnectedMdmServiceException();
            }
            return value;
        }
        #endregion Service stuff
    }
}
