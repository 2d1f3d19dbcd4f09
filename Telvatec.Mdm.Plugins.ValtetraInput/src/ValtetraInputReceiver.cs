/*
 * Runs one Valtetra gateway through DcHiNetWrapper and shows each of its channels as a device with
 * serial number Id + "_" + channel, e.g. "ValtetraInput_0001_2". Two one-shot timers drive it. The
 * 2 s connection timer calls ConnectComPort, which, while the receiver is active, opens the native
 * connection if needed, resizes the device list to the channel count Init returns, marks the
 * devices connected, starts polling and then re-arms itself. The 200 ms polling timer reads all
 * channel values in one call and fires a measurement event for each triggered channel. Changing
 * the port or baud rate disconnects and re-arms the connection timer, and the shared _portIsOpen
 * flag gates polling, device connected state and the finalizer's Exit.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using Telvatec.Mdm.Interface;
using Telvatec.Common.Logging;
using Telvatec.Mdm.Tool.DataModels;
using Telvatec.Common.Serial;
using Timer = System.Timers.Timer;

namespace Telvatec.Mdm.Plugins
{
    public class ValtetraInputReceiver : InputBase
    {
        private static Logger _logger = LogManager.GetLogger();
        /// <summary>
        /// Set after a successful Init and cleared in DisconnectComPort; timer callbacks on pool
        /// threads read it.
        /// </summary>
        private bool _portIsOpen;
        /// <summary>
        /// Both timers have AutoReset off: each fires once and its handler, or the connect and
        /// change methods, restart it, so ticks of one timer do not overlap.
        /// </summary>
        private Timer _comPortConnectionTimer;
        private Timer _pollingTimer;

        private ComPort _comPort;
        private int _baudRate;

        #region Properties
        public string PortName
        {
            get { return _comPort.PortName; }
            set
            {
                _comPort.PortName = value;
                // The friendly name is recomputed on every set, so it always follows the current
                // port name.
                _comPort.FriendlyName = getFriendlyName(value);
            }
        }

        public int BaudRate
        {
            get { return _baudRate; }
            set { _baudRate = value; }
        }
        #endregion

        #region <c-Tor>
        public ValtetraInputReceiver(ValtetraInputPlugin inputPlugin, string id)
            :base(inputPlugin, id)
        {
            _logger.Trace("ValtetraInputReceiver Konstruktor. Input = {0}, Id = {1}. ", inputPlugin, id);
            Name = inputPlugin.PluginName;
            string noPortName = "";
            // The port name starts empty and stays so until settings or the ComPort parameter set
            // it.
            _comPort = new ComPort(noPortName, getFriendlyName(noPortName));
            BaudRate = 9600;

            _comPortConnectionTimer = new Timer(2000);
            _comPortConnectionTimer.Elapsed += ConnectionTimerElapsed;
            _comPortConnectionTimer.AutoReset = false;
            _pollingTimer = new Timer(200);
            _pollingTimer.Elapsed += PollingTimerElapsed;
            _pollingTimer.AutoReset = false;
            
        }

        /// <summary>
        /// Runs on the finalizer thread when the object is collected and closes the native
        /// connection only if this receiver opened it.
        /// </summary>
        ~ValtetraInputReceiver()
        {
            if (_portIsOpen)
                DcHiNetWrapper.Exit();
        }
        #endregion

        #region IMeasurementBaseClass
        public override void InitializeInput()
        {
            _logger.Trace("ValtetraInputReceiver InitializeInput.");
            // Makes one immediate attempt; later attempts come from the connection timer that
            // ConnectComPort re-arms.
            ConnectComPort();
        }

        public override void ShutDownInput()
        {
            _logger.Trace("ValtetraInputReceiver ShutDownInput.");
            DisconnectComPort();
        }

        private void ConnectionTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _logger.Trace("ValtetraInputReceiver ConnectionTimerElapsed. Sender = {0}, Event = {1}", sender, e);
            ConnectComPort();
        }

        private void PollingTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _logger.Trace("ValtetraInputReceiver PollingTimerElapsed. Sender = {0}, Event = {1}", sender, e);
            PollMeasurements();
        }

        private void ConnectComPort()
        {
            _logger.Trace("ValtetraInputReceiver ConnectComPort.");
            // When inactive, nothing runs and the connection timer is not re-armed, so the retry
            // loop ends once the receiver is switched off.
            if (IsActive)
            {
                if (!DcHiNetWrapper.isConnected())
                {
                    try
                    {
                        // Init's nonzero result is used as the channel count, e.g. 4 gives devices
                        // Id_1 to Id_4.
                        int channelnumber = DcHiNetWrapper.Init(PortName, BaudRate);
                        // The flag is set before ChangeNumberOfChannels, which checks it to mark
                        // new devices connected rather than disconnected.
                        _portIsOpen = true;

                        
                        ChangeNumberOfChannels(channelnumber);

                        ActivateAllDevices();
                        _pollingTimer.Start();
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorException(ex);
                        // Resets the flag, stops polling and marks all devices disconnected; the
                        // timer below still restarts, so the next attempt follows 2 s later.
                        DisconnectComPort();
                    }

                }
                // Re-armed whether or not this attempt succeeded, so an active receiver rechecks
                // its link every 2 s.
                _comPortConnectionTimer.Start();
            }
        }

        private void DisconnectComPort()
        {
            _logger.Trace("ValtetraInputReceiver DisconnectComPort");
            // Polling stops before the native Exit, and the Exit result is ignored.
            _pollingTimer.Stop();
            DcHiNetWrapper.Exit();
            _portIsOpen = false;
            DeactivateAllDevices();
        }


        private void PollMeasurements()
        {
            if (_portIsOpen)
            {
                // Channel 0 returns all channels in one array, and the loop reads one entry per
                // stored device, which matches the channel count after ChangeNumberOfChannels. A
                // zero result throws out of this method before the restart at its end.
                double[] measurements = DcHiNetWrapper.GetCurrentMeasurement(0);
                for (int i = 1; i <= StoredDevices.Count; i++)
                {
                    bool trigger = DcHiNetWrapper.WasTriggered(i);
                    _logger.Trace("ValtetraInputReceiver PollMeasurements. channel {0} measurement: {1}, triggerd: {2}", i, measurements[i - 1], trigger);
                    if (trigger)
                    {
                        // The key follows the scheme ChangeNumberOfChannels uses, e.g. channel 3
                        // of receiver "ValtetraInput_0001" is "ValtetraInput_0001_3".
                        var device = (ValtetraInputDevice)StoredDevices[Id + "_" + i];
                        if (device != null)
                        {
                            FireNewMeasureDataEvent(device.SerialNumber, measurements[i - 1].ToString());
                        }
                    }
                }
            }
            // Restarted only while the port is open, so a tick running during DisconnectComPort
            // does not start polling again; ConnectComPort starts it on the next connect.
            if (_portIsOpen)
                _pollingTimer.Start();
        }



        #endregion
        #region IInputBase

        public override void SendManualInput(string inputValue) 
        {
        }
        
        /// <summary>
        /// Reports every channel's current value, triggered or not, and does not check _portIsOpen
        /// first; ledStatus is only logged.
        /// </summary>
        public override void RequestMeasurements(EventResponseData.responseMode ledStatus) 
        {
            _logger.Trace("ValtetraInputReceiver RequestMeasurements. Parameter: ( ResponseMode: {0})", ledStatus);
            double[] measurements = DcHiNetWrapper.GetCurrentMeasurement(0);
            for (int i = 1; i <= StoredDevices.Count; i++)
            {
                var device = (ValtetraInputDevice)StoredDevices[Id + "_" + i];
                if (device != null)
                {
                    FireNewMeasureDataEvent(device.SerialNumber, measurements[i - 1].ToString());
                }
            }
        }

        protected override string[] GetConfigParameter(string parameter)
        {
            _logger.Trace("ValtetraInputReceiver GetConfigParameter. Parameter = {0}", parameter);
            // Parameter names are matched ignoring case, and any name not listed throws
            // InvalidConfigParameterException.
            if (parameter.Equals("ComPort", StringComparison.OrdinalIgnoreCase))
            {
                return new[] { PortName };
            }
            if (parameter.Equals("AllComPorts", StringComparison.OrdinalIgnoreCase))
            {
                // Returns entries like "COM3: " plus the friendly text, while "ComPort" returns
                // only the bare port name.
                return getFriendlyPortNames();
            }
            if (parameter.Equals("baudRate", StringComparison.OrdinalIgnoreCase))
            {
                return new[] { BaudRate.ToString() };
            }
            if (parameter.Equals("BaudRates", StringComparison.OrdinalIgnoreCase))
            {
                // A fixed list for selection; ChangeBaudRate itself accepts any integer.
                return new[] { "1200", "2400", "4800", "9600", "14400", "19200", "28800", "38400", "56000", "57600", "115200", "128000", "256000" };
            }

            throw new InvalidConfigParameterException(Id, parameter);
        }

        protected override bool SetConfigParameter(string parameter, string[] value)
        {
            // Parameters other than ComPort and BaudRate return false instead of throwing.
            bool success = false;
            if(parameter.Equals("ComPort", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
				    // An empty value array throws IndexOutOfRangeException here, which is logged
				    // and rethrown as InvalidValueException.
				    ChangeComPort(value[0]);
				    success = true;
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex);
                    throw new InvalidValueException(Id, parameter, value);
                }
            }
            else if (parameter.Equals("BaudRate", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
				    // Text that is not an integer, e.g. "fast", throws FormatException and ends up
				    // as InvalidValueException.
				    ChangeBaudRate(int.Parse(value[0]));
				    success = true;
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex);
                    throw new InvalidValueException(Id, parameter, value);
                }
            }
            
            return success;
        }

        private void ChangeComPort(string newPortName)
        {
            _logger.Trace("ValtetraInputReceiver ChangeComPort");
            // String != compares ordinally, so "com3" against "COM3" counts as a change, while the
            // same name does nothing and raises no event.
            if (newPortName != PortName)
            {
                DisconnectComPort();
                PortName = newPortName;
                FireupdatedConfigDataEvent("ComPort", new[]{newPortName});
                // The next connect attempt with the new port follows in 2 s, and only if the
                // receiver is active.
                _comPortConnectionTimer.Start();
            }
        }

        private void ChangeBaudRate(int baudRate)
        {
            _logger.Trace("ValtetraInputReceiver ChangeBaudRate.");
            if (baudRate != BaudRate)
            {
                DisconnectComPort();
                BaudRate = baudRate;
                FireupdatedConfigDataEvent("BaudRate", new[] { baudRate.ToString() });
                _comPortConnectionTimer.Start();
            }
        }

        /// <summary>
        /// Grows or shrinks the stored devices to match the channel count: with 4 stored and 2
        /// channels it removes Id_3 and Id_4; with 2 stored and 4 channels it adds Id_3 and Id_4
        /// named "3" and "4". It relies on the stored devices being numbered 1 to Count without
        /// gaps.
        /// </summary>
        private void ChangeNumberOfChannels(int newChannelNumber)
        {
            _logger.Trace("ValtetraInputReceiver ChangeNumberOfChannels");
            int numberOfChannels = StoredDevices.Count;

            if (newChannelNumber != numberOfChannels)
            {
                string devicePrefix = Id + "_";
                if (numberOfChannels > newChannelNumber)
                    for (int i = newChannelNumber + 1; i <= numberOfChannels; i++)
                        StoredDevices.Remove(devicePrefix + i);
                else if (newChannelNumber > numberOfChannels)
                    for (int i = numberOfChannels + 1; i <= newChannelNumber; i++)
                    {
                        string serialNumber = devicePrefix + i;
                        var device = new ValtetraInputDevice(this, serialNumber) { Name = i.ToString(), IsActive = true };
                        AddDeviceToStored(device);
                    }

                // Applies the current link state to every device, including the ones just added as
                // active.
                if (_portIsOpen)
                    ActivateAllDevices();
                else
                    DeactivateAllDevices();

                // Listeners hear about the device list only when the count actually changed.
                FireupdatedConfigDataEvent("deviceList");
            }
        }


        private void ActivateAllDevices()
        {
            _logger.Trace("ValtetraInputReceiver ActivateAllDevices");
            foreach (var device in StoredDevices.Values)
                device.Connected = true;
        }

        private void DeactivateAllDevices()
        {
            _logger.Trace("ValtetraInputReceiver DeactivateAllDevices");
            foreach (var device in StoredDevices.Values)
                device.Connected = false;
        }

        private string[] getPortNames()
        {
            string[] ports = SerialPort.GetPortNames();
            // The pattern is not anchored, so any name containing COM followed by a nonzero digit
            // passes, e.g. "COM3" and "COM12", while "COM0" does not.
            ports = ports.Where(port => Regex.IsMatch(port, @"COM[1-9]\d*")).ToArray();
            ports = eliminateDuplicates(ports);
            return ports;
        }

        /// <summary>
        /// Keeps the first occurrence of each name in its original order, e.g. COM3, COM1, COM3
        /// gives COM3, COM1.
        /// </summary>
        private string[] eliminateDuplicates(string[] srcArray)
        {
            var dstList = new List<string>();
            foreach (string port in srcArray)
                if (!dstList.Contains(port))
                    dstList.Add(port);

            return dstList.ToArray();
        }

        private string getFriendlyName(string portName)
        {
            // Produces the port name, a colon and the friendly text, e.g. "COM3: " followed by
            // what GetFriendlyComPortName returns; an empty name gives ": " plus that text.
            return portName + ": " + SerialPortReceiver.GetFriendlyComPortName(portName);
        }

        private string[] getFriendlyPortNames()
        {
            string[] portNames = getPortNames();
            var friendlyPortNames = new string[portNames.Length];

            for (int i = 0; i < portNames.Length; i++) 
                friendlyPortNames[i] = getFriendlyName(portNames[i]);
            
            return friendlyPortNames;
        }

        #endregion IInputBase
        #region IDissprose

        protected override void AddedDevice(string seriennummer) {} // no actions when a device was added

        protected override void RemovedDevice(DeviceBase device) {} // no actions when a device was removed

        #endregion
    }
}
