using System;
using System.Collections.Generic;
using Telvatec.Common.Logging;

namespace Telvatec.Mdm.Interface
{
    /// <summary>
    /// A device of an input. Parameters are set by name (case-insensitive): the base handles
    /// isActive and Name itself, then the subclass's SetConfigParameter, then keys already in
    /// parameterList; changes are published through the owning input.
    /// </summary>
    public abstract class DeviceBase : DeviceWcfBase
    {
        private static Logger _logger = LogManager.GetLogger();

        private bool _connected;

        protected Dictionary<string, string[]> parameterList = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        protected DeviceBase(InputBase inputBase, string serialNumber)
        {
            InputBase = inputBase;
            SerialNumber = serialNumber;
            InputId = inputBase?.Id;
            CanRequestMeasurement = true;
        }

        protected InputBase InputBase { get; private set; }

        public bool CanRequestMeasurement { get; set; }

        /// <summary>
        /// A change is published as device parameter "Connected".
        /// </summary>
        public bool Connected
        {
            get { return _connected; }
            set
            {
                if (_connected != value)
                {
                    _connected = value;
                    Publish("Connected", value.ToString());
                }
            }
        }

        public void SetParameter(ParameterValueUpdate parameterValueUpdate)
        {
            string parameter = parameterValueUpdate.Parameter;
            string[] value = parameterValueUpdate.Value ?? new string[0];
            _logger.Trace("SetParameter {0} {1}", SerialNumber, parameterValueUpdate);
            if (parameter.Equals("isActive", StringComparison.OrdinalIgnoreCase))
            {
                bool active;
                if (value.Length == 0 || !bool.TryParse(value[0], out active))
                {
                    throw new InvalidValueException(SerialNumber, parameter, value);
                }
                // Set before the subclass is asked, so its handler reads the new IsActive.
                IsActive = active;
                SetConfigParameter(parameterValueUpdate);
                ActiveChanged();
                Publish("isActive", IsActive.ToString());
            }
            else if (parameter.Equals("Name", StringComparison.OrdinalIgnoreCase))
            {
                Name = value.Length > 0 ? value[0] : "";
                Publish("Name", Name);
            }
            else if (!SetOwnParameter(parameter, value) && !SetConfigParameter(parameterValueUpdate))
            {
                if (!parameterList.ContainsKey(parameter))
                {
                    throw new InvalidConfigParameterException(SerialNumber, parameter);
                }
                parameterList[parameter] = value;
                Publish(parameter, value);
            }
        }

        /// <summary>
        /// The value of a parameter: the base's own names first, then parameterList.
        /// </summary>
        internal string[] GetParameter(string parameter)
        {
            string[] value = GetOwnParameter(parameter);
            if (value != null)
            {
                return value;
            }
            if (parameterList.TryGetValue(parameter, out value))
            {
                return value;
            }
            throw new InvalidConfigParameterException(SerialNumber, parameter);
        }

        protected abstract bool SetConfigParameter(ParameterValueUpdate parameterValueUpdate);

        /// <summary>
        /// Parameters of the device kind (measurement or request device); null for an unknown name.
        /// </summary>
        internal virtual string[] GetOwnParameter(string parameter)
        {
            switch (parameter.ToLowerInvariant())
            {
                case "name": return new string[] { Name };
                case "devicetype": return new string[] { DeviceType };
                case "serialnumber": return new string[] { SerialNumber };
                case "isactive": return new string[] { IsActive.ToString() };
                case "connected": return new string[] { Connected.ToString() };
                case "canrequestmeasurement": return new string[] { CanRequestMeasurement.ToString() };
                default: return null;
            }
        }

        internal virtual bool SetOwnParameter(string parameter, string[] value)
        {
            return false;
        }

        internal virtual void ActiveChanged()
        {
        }

        internal void Publish(string parameter, params string[] value)
        {
            InputBase?.FireupdatedDeviceConfigDataEvent(SerialNumber, parameter, value);
        }
    }
}
