using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Xml.Linq;
using Telvatec.Common.Logging;

namespace Telvatec.Mdm.Interface
{
    /// <summary>
    /// A device that delivers measured values. Each value goes to the outputs in
    /// ConnectedOutputPlugins; a new device starts linked to the preset output. With
    /// AutoDisableDevices on, the device switches itself off after AutoDisableDevicesTimeout
    /// minutes without a value. It keeps the parser protocol ("None") and its active values, which
    /// the configuration tool reads and sets; no protocol is built in, so none is offered.
    /// </summary>
    public abstract class MeasurementDevice : DeviceBase
    {
        private static Logger _logger = LogManager.GetLogger();

        private readonly Timer _autoDisableTimer = new Timer { AutoReset = false };

        protected MeasurementDevice(InputBase inputBase, string serialNumber)
            : base(inputBase, serialNumber)
        {
            DeviceCatagory = DeviceCatagoryEnum.MeasurementDevice;
            ConnectedOutputPlugins = new Dictionary<string, OutputBase>();
            ReactOutputId = "";
            string[] preset;
            OutputBase output;
            if (Database.Instance.ParameterList.TryGetValue("PresetOutput", out preset) && preset.Length > 0
                && preset[0] != null && Database.Instance.OutputList.TryGetValue(preset[0], out output))
            {
                ConnectedOutputPlugins[output.Id] = output;
                ReactOutputId = output.Id;
            }
            _autoDisableTimer.Elapsed += AutoDisableTimer_Elapsed;
            parameterList["ParserProtocol"] = new string[] { "None" };
            parameterList["ActiveProtocolValues"] = new string[0];
        }

        public Dictionary<string, OutputBase> ConnectedOutputPlugins { get; private set; }

        /// <summary>
        /// The output whose answers this device shows.
        /// </summary>
        public string ReactOutputId { get; set; }

        /// <summary>
        /// Starts the auto-disable countdown again from the current settings; stops it when
        /// auto-disable is off or the device is inactive.
        /// </summary>
        public void RestartAutoDisableTimer()
        {
            _autoDisableTimer.Stop();
            int minutes;
            if (IsActive && Database.Instance.GetFlag("AutoDisableDevices")
                && int.TryParse(Database.Instance.ParameterList["AutoDisableDevicesTimeout"][0], out minutes) && minutes > 0)
            {
                _autoDisableTimer.Interval = minutes * 60000.0;
                _autoDisableTimer.Start();
            }
        }

        /// <summary>
        /// The parser protocol and its active values (';'-separated), saved by the plug-ins with the
        /// device's other attributes.
        /// </summary>
        public XAttribute[] ProtocolAttributes()
        {
            return new XAttribute[]
            {
                new XAttribute("ParserProtocol", parameterList["ParserProtocol"].FirstOrDefault() ?? "None"),
                new XAttribute("ActiveProtocolValues", string.Join(";", parameterList["ActiveProtocolValues"]))
            };
        }

        /// <summary>
        /// Takes the parser protocol and its active values from a saved device; a device saved
        /// without them keeps "None" and no values.
        /// </summary>
        public void LoadProtocolAttributes(XElement device)
        {
            if (device.Attribute("ParserProtocol") != null)
            {
                parameterList["ParserProtocol"] = new string[] { (string)device.Attribute("ParserProtocol") };
            }
            if (device.Attribute("ActiveProtocolValues") != null)
            {
                parameterList["ActiveProtocolValues"] = ((string)device.Attribute("ActiveProtocolValues")).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>
        /// Hands a value read on request to the input like any other value.
        /// </summary>
        protected void NewData(string measureData)
        {
            InputBase.FireNewMeasureDataEvent(SerialNumber, measureData);
        }

        protected abstract void OnResponseData(EventResponseData e);

        protected abstract void RequestMeasurement();

        internal void Response(EventResponseData e)
        {
            OnResponseData(e);
        }

        internal void Request()
        {
            RequestMeasurement();
        }

        internal override string[] GetOwnParameter(string parameter)
        {
            if (parameter.Equals("Relations", StringComparison.OrdinalIgnoreCase))
            {
                return ConnectedOutputPlugins.Keys.ToArray();
            }
            if (parameter.Equals("ReactPlugin", StringComparison.OrdinalIgnoreCase))
            {
                return new string[] { ReactOutputId };
            }
            if (parameter.Equals("AvailableParserProtocols", StringComparison.OrdinalIgnoreCase)
                || parameter.StartsWith("AvailableProtocolValues For ", StringComparison.OrdinalIgnoreCase))
            {
                return new string[0];
            }
            return base.GetOwnParameter(parameter);
        }

        internal override bool SetOwnParameter(string parameter, string[] value)
        {
            if (parameter.Equals("toggleRelation", StringComparison.OrdinalIgnoreCase))
            {
                // Each call switches the relation to the named output on or off.
                OutputBase output;
                if (value.Length == 0 || value[0] == null)
                {
                    throw new InvalidValueException(SerialNumber, parameter, value);
                }
                if (!ConnectedOutputPlugins.Remove(value[0]))
                {
                    if (Database.Instance.OutputList.TryGetValue(value[0], out output))
                    {
                        ConnectedOutputPlugins[value[0]] = output;
                    }
                    else
                    {
                        _logger.Warn("Device {0}: no output {1} to relate to", SerialNumber, value[0]);
                    }
                }
                Publish("Relations", ConnectedOutputPlugins.Keys.ToArray());
                return true;
            }
            if (parameter.Equals("ReactPlugin", StringComparison.OrdinalIgnoreCase))
            {
                ReactOutputId = value.Length > 0 ? value[0] ?? "" : "";
                Publish("ReactPlugin", ReactOutputId);
                return true;
            }
            if (parameter.Equals("request", StringComparison.OrdinalIgnoreCase))
            {
                if (CanRequestMeasurement)
                {
                    RequestMeasurement();
                }
                return true;
            }
            return false;
        }

        internal override void ActiveChanged()
        {
            RestartAutoDisableTimer();
        }

        private void AutoDisableTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                _logger.Info("Auto disable measurement device {0} {1}", Name, SerialNumber);
                SetParameter(new ParameterValueUpdate("isActive", "False"));
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Auto disable of device {0} failed", SerialNumber);
            }
        }
    }

    /// <summary>
    /// A device whose messages are requests for measurements (a button on a gauge). It asks the
    /// devices named in RequestedDevices, or when none are named the device that delivered the
    /// last value.
    /// </summary>
    public abstract class RequestDevice : DeviceBase
    {
        protected RequestDevice(InputBase inputBase, string serialNumber)
            : base(inputBase, serialNumber)
        {
            DeviceCatagory = DeviceCatagoryEnum.RequestDevice;
            parameterList["RequestedDevices"] = new string[0];
        }

        public void NewRequestMeasurementEvent(EventRequestData e)
        {
            if (!IsActive)
            {
                return;
            }
            string[] serials = parameterList["RequestedDevices"].Where(s => !string.IsNullOrEmpty(s)).ToArray();
            if (serials.Length == 0)
            {
                MeasurementDevice last = InputBase.LastMeasurementDevice;
                serials = last == null ? new string[0] : new string[] { last.SerialNumber };
            }
            foreach (IInputBase input in Database.Instance.InputList.Values.ToList())
            {
                foreach (string serial in serials)
                {
                    ((InputBase)input).ResponseData(new EventResponseData(input.Id, serial, EventResponseData.responseMode.none, true));
                }
            }
        }
    }
}
