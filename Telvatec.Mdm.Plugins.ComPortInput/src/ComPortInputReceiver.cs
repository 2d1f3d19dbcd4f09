/*
 * Serial-port receiver that holds the configured port devices and, while search mode is on, polls
 * every four seconds for ports that are present but not yet configured. Each scan compares
 * SerialPort.GetPortNames with the stored devices and queries WMI once for each newly seen port to
 * build a candidate device. It then drops candidates whose port has gone and reports the result as
 * a newDevices config update. The lifecycle overrides pass initialize, shutdown and measurement
 * requests on to each stored device, cast to ComPortInputDevice.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Timers;
using Telvatec.Common.Logging;
using Telvatec.Mdm.Interface;

namespace Telvatec.Mdm.Plugins
{
    public class ComPortInputReceiver : InputBase
    {
        private static Logger _logger = LogManager.GetLogger();
        /// <summary>
        /// Created stopped, and only SearchNewDevices starts it, so polling begins with the first
        /// search mode change.
        /// </summary>
        private Timer _searchForNewDevices;

        public ComPortInputReceiver(ComPortInputPlugin input, string id)
            : base(input, id, true)
        {
            _logger.Trace("ComPortReceiver Konstruktor. Input = {0}, Id = {1}. ",input,id);

            this.Name = "ComPort Plugin";
            //4 Sekunden Intervall für Timer
            this._searchForNewDevices = new Timer(4000.0);
            this._searchForNewDevices.Elapsed += SearchNewDevices;
            // A search mode change runs a scan at once, which also starts or ends the polling.
            base.SearchModeChangedEvent += SearchNewDevices;
        } 
       

        // Synchronized: a slow WMI query can outlast the next tick, and a search mode change calls
        // this on the caller's thread, so scans would otherwise overlap on NewDevices.
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void SearchNewDevices(object sender, EventArgs e)
        {
            // The timer only restarts while search mode is on, so leaving search mode ends the
            // polling.
            _searchForNewDevices.Stop();
            _logger.Trace("ComPortReceiver SearchNewDevices.");
            if (IsInSearchMode)
            {
                _searchForNewDevices.Start();
                var portnames = System.IO.Ports.SerialPort.GetPortNames();
                var foundDevices = new List<string>();
                foreach (var portName in portnames)
                {
                    foundDevices.Add(portName);
                    // Port names are matched case-insensitively, so a stored device on "com3"
                    // keeps port COM3 out of the candidates.
                    var comPortInputDevice = StoredDevices.Values.OfType<ComPortInputDevice>().FirstOrDefault(d => d.PortName.Equals(portName, StringComparison.OrdinalIgnoreCase));
                    // A port is queried only once while it stays present, because its entry is
                    // kept even when deviceSearcher returns null. Example: with ports COM1 and
                    // COM3, COM1 stored and COM3 already listed, no WMI query runs on this tick.
                    if (!NewDevices.ContainsKey(portName) && comPortInputDevice == null)
                    {
                        NewDevices.Add(portName, deviceSearcher(portName));
                        foundDevices.Add(portName);
                    }
                }

                // Candidates whose port no longer appears are removed. ToList copies the keys
                // first, because removing entries while enumerating the dictionary would throw.
                foreach (var devicename in NewDevices.Where(pair => !foundDevices.Contains(pair.Key)).Select(pair => pair.Key).ToList())
                {
                    NewDevices.Remove(devicename);
                }
                FireupdatedConfigDataEvent("newDevices");
                _searchForNewDevices.Start();
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
        /// not doubled again; the text a"b becomes a\"b.
        /// </summary>
        private static string EscapeWql(string value)
        {
            return value.Replace(@"\", @"\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Builds a candidate device whose serial number, port and name are all the port name, then
        /// fills InstanceName and DeviceType from WMI. Any failure to find or read a matching entry
        /// returns null.
        /// </summary>
        private MeasurementDevice deviceSearcher(string portName)
        {
            _logger.Trace("ComPortReceiver deviceSearcher.");
            try
            {
                var newComPortInputDevice = new ComPortInputDevice(this,portName,portName);
                newComPortInputDevice.Name = portName;
                var newComPortString = string.Format("SELECT * FROM Win32_PnPEntity WHERE Name LIKE \"%{0}%\"", EscapeWql(portName));
                var mos = new ManagementObjectSearcher(@"root\CIMV2", newComPortString);

                var runner = mos.Get();
                // A LIKE match on the port name can hit several entries (COM1 also matches COM10),
                // so only a single hit is used. Otherwise the exact-match MSSerial_PortName lookup
                // runs.
                if (runner.Count == 1)
                {
                    foreach (var result in runner)
                    {
                        try
                        {
                            newComPortInputDevice.InstanceName = result["DeviceID"].ToString();
                            newComPortInputDevice.DeviceType = (string)result["Description"];
                            break;
                        }
                        catch
                        {
                            _logger.Warn("ComPortReceiver deviceSearcher . Error while changing DeviceType. Device: {0}, Win32_PnPEntity: {1}.",newComPortInputDevice,result);
                            return null;
                        }
                    }
                }
                else
                {
                    var newWMIString = string.Format("SELECT * FROM MSSerial_PortName WHERE PortName = \"{0}\"", EscapeWql(portName));
                    var wmiRunner = new ManagementObjectSearcher(@"root\WMI", newWMIString);
                    var wmiResult = wmiRunner.Get();
                    if (wmiResult.Count == 1)
                    {
                        var resultObject = wmiResult.OfType<ManagementObject>().First();
                        try
                        {
                            var instanceName = resultObject["InstanceName"].ToString();
                            // A trailing _0 is cut off, e.g. ABC_0 becomes ABC, before the value
                            // is used to find the matching Plug and Play entry.
                            if (instanceName.EndsWith("_0"))
                            {
                                instanceName = instanceName.Substring(0, instanceName.Length - 2);
                            }
                            newComPortInputDevice.InstanceName = instanceName;
                            // Upper-cased only for the query; the device keeps the original casing
                            // in InstanceName.
                            instanceName = instanceName.ToUpper();
                            var newWmiString = string.Format("SELECT Description, DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE \"%{0}%\"", EscapeWql(instanceName));
                            var wmiSearcher = new ManagementObjectSearcher(@"root\CIMV2", newWmiString);
                            var searchResult = wmiSearcher.Get();
                            var deviceType = "";
                            // First throws when nothing matches, and the catch turns that into a
                            // null result.
                            deviceType = searchResult.OfType<ManagementObject>().First()["Description"].ToString();
                            newComPortInputDevice.DeviceType = deviceType;
                            if (deviceType.Equals(string.Empty))
                            {
                                _logger.Warn("Couldnt find Description in Win32_PnPEntity");
                            }
                        }
                        catch
                        {
                            _logger.Warn("ComPortReceiver findNewDevices . Error while Reading WMI . Device: {0}, Win32_PnPEntity: {1}.", newComPortInputDevice, resultObject);
                            return null;
                        }
                    }
                    else
                    {
                        _logger.Warn("ComPortReceiver findNewDevices . Error while Reading Win32_PnPEntity.");
                        return null;
                    }
                }

                return newComPortInputDevice;
            }
            catch (Exception e)
            {
                _logger.WarningException("ComPortReceiver deviceSearcher . Could'nt create ComPortDevice with." , e);
                return null;
            }
        }

        public override void ShutDownInput()
        {
            _logger.Trace("ComPortReceiver ShutDownInput.");
            foreach (var device in StoredDevices.Values)
            {
                ((ComPortInputDevice)device).Shutdown();
            }
        }

        public override void InitializeInput()
        {
            _logger.Trace("ComPortReceiver InitializeInput.");
            foreach (var device in StoredDevices.Values)
            {
                ((ComPortInputDevice)device).Initialize();
            }
        }

        /// <summary>
        /// ledStatus is only logged. Nothing is requested while the receiver is inactive.
        /// </summary>
        public override void RequestMeasurements(EventResponseData.responseMode ledStatus)
        {
            _logger.Trace("ComPortReceiver RequestMeasurements. LedStatus : {0}.", ledStatus);
            if (IsActive)
            {
                foreach (MeasurementDevice item in StoredDevices.Values)
                {
                    ((ComPortInputDevice)item).GetMeasureData();
                }
            }
        }

        /// <summary>
        /// No receiver-level parameter is handled, so this always reports false.
        /// </summary>
        protected override bool SetConfigParameter(string parameter, string[] value)
        {
            _logger.Trace("ComPortReceiver SetConfigParameter. Parameter = {0}, Value = {1}",parameter,value);
            return false;
        }

        /// <summary>
        /// Adding a serial number that is already stored switches that device on through its
        /// isActive parameter. A serial number that is not stored is ignored.
        /// </summary>
        protected override void AddedDevice(string seriennummer)
        {
            _logger.Trace("ComPortReceiver AddedDevice. Serial: {0}.", seriennummer);
            if (StoredDevices.ContainsKey(seriennummer))
            {
                StoredDevices[seriennummer].SetParameter(new ParameterValueUpdate("isActive", new[] { "True" }));
            }
        }

        protected override void RemovedDevice(DeviceBase device)
        {
            _logger.Trace("ComPortReceiver RemovedDevice. Device: {0}.", device);
        }

        public override void SendManualInput(string inputValue)
        {
        }
    }
}
