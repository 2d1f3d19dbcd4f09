/*
 * Reads a multiplexer's text output from one serial port and turns each complete line into a
 * measurement for the device on that channel. Incoming bytes are decoded and appended to a shared
 * buffer under a lock. The parser for the selected format, MUX10 or MUX50, then cuts every
 * complete line out of the buffer and fires a value for an active device whose serial number is
 * the receiver Id, an underscore and the channel digit. A one-shot 2 s timer retries opening the
 * port while the receiver is active and has a port name. A second 2 s timer empties the buffer
 * when no full line arrives in time. Port, baud rate, format and channel count change through the
 * config parameter methods, which reconnect the port where needed and notify listeners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Telvatec.Common.Serial;
using System.Timers;
using System.Text.RegularExpressions;
using Telvatec.Mdm.Interface;
using System.IO.Ports;
using Telvatec.Common.Logging;

namespace Telvatec.Mdm.Plugins
{
    public class MuxInputReceiver : InputBase
    {
        /// <summary>
        /// Created once in the constructor with an empty name, so ConnectComPort leaves it closed
        /// until ComPort is set.
        /// </summary>
        private SerialPortReceiver _serialPort;

        /// <summary>
        /// Code page 1252 is single-byte: each byte becomes one character, so a line split across
        /// two reads decodes the same as if it had arrived whole.
        /// </summary>
        Encoding _encoding = Encoding.GetEncoding(1252);



        #region Properties



        private string _muxFormat;
        /// <summary>
        /// The setter goes through ChangeMuxFormat, which accepts only MUX10 or MUX50
        /// (case-insensitive) and otherwise keeps the previous value.
        /// </summary>
        public string MuxFormat
        {
            get { return _muxFormat; }
            set { ChangeMuxFormat(value); }
        }

        public string ComPort
        {
            get { return _serialPort.PortName; }
            set { ChangeComPort(value); }
        }


        public string BaudRate
        {
            get { return _serialPort.BaudRate.ToString(); }
            // Text that int.Parse rejects is only logged and the rate stays unchanged.
            // SetConfigParameter checks the text itself and throws instead.
            set
            {
                try
                {
                    ChangeBaudRate(int.Parse(value));
                }
                catch (Exception e)
                {
                    _logger.WarningException("Baudrate hat nicht das richtige Format und kann nicht ins Integer-Format geparsed werden.", e);
                }
            }
        }
        /// <summary>
        /// One-shot reconnect timer. ConnectComPort restarts it on each run, which makes a 2 s
        /// polling loop that ends once the receiver is inactive or has no port name.
        /// </summary>
        System.Timers.Timer _comPortConnectionTimer;

        #endregion

        #region Buffer

        private string _globalBuffer; //Puffer, der alle empfangenen Daten innerhalb einer bestimmten Zeit enthält.
        Timer _clearBufferTimer; //Beim Packungseingang gestartet. Wird ein Paket nicht vollständig angezeigt, wird beim Ablaufen der Timer der Puffer gelöscht.
        int _clearBufferInterval = 2000; //Timerlänge bevor der Puffer gelöscht wird in Millisekunden.

        /// <summary>
        /// Guards _globalBuffer between DataReceivedEvent and the Elapsed handler of
        /// _clearBufferTimer, which runs on a thread-pool thread.
        /// </summary>
        object _lockGlobalBuffer = new object();
        #endregion

        private static Logger _logger = LogManager.GetLogger();


        #region reception
        public MuxInputReceiver(MuxInputPlugin inputPlugin, string id)
            : base(inputPlugin, id)
        {
            _logger.Trace("MuxInputReceiver Konstruktor. Input = {0}, Id = {1}. ", inputPlugin, id);
            CanRequestMeasurement = false;

            Name = inputPlugin.PluginName;
            // Goes through ChangeMuxFormat, so this default also raises a config update. Invalid
            // formats set later leave this value in place.
            MuxFormat = "MUX10";

            //initialize Typical SerialPort
            InitializeStandardSerialPort();

            //initialize Timer for trying to refresh COM-Port connection
            _comPortConnectionTimer = new System.Timers.Timer(2000);
            _comPortConnectionTimer.Elapsed += ConnectComPort;
            // Not auto-repeating. Each tick ends in ConnectComPort, which decides whether to
            // schedule the next one.
            _comPortConnectionTimer.AutoReset = false;

            //Setup buffer
            _globalBuffer = string.Empty;
            _clearBufferTimer = new Timer(_clearBufferInterval);
            _clearBufferTimer.Elapsed += ClearGlobalBuffer;
            // Single shot. DataReceivedEvent and ResetClearBufferTimer arm it again while data
            // keeps arriving.
            _clearBufferTimer.AutoReset = false;
        }

        private void InitializeStandardSerialPort()
        {
            int baudRate = 9600;
            // Starts with no port name and 9600 baud. The name arrives later through ComPort.
            _serialPort = new SerialPortReceiver("", baudRate);
            _serialPort.DataReceivedEvent += DataReceivedEvent;
            // On a port close, both handlers run: the reconnect timer restarts and every device is
            // marked disconnected until OpenPort succeeds again.
            _serialPort.PortClosedEvent += StartComPortConnectionTimer;
            _serialPort.PortClosedEvent += HandlePortCloseEvent;
        }

        private void HandlePortCloseEvent()
        {
            DeactivateAllDevices();
        }

        public override void InitializeInput()
        {
            _logger.Trace("MuxInputReceiver InitializeInput.");
            // Only starts the timer. The port opens on its first tick, and only if the receiver is
            // active and has a port name.
            StartComPortConnectionTimer();
        }

        public override void ShutDownInput()
        {
            _logger.Trace("MuxInputReceiver ShutDownInput.");
            DisconnectComPort();
        }

        private void ConnectComPort(Object sender, ElapsedEventArgs e)
        {
            _logger.Trace("MuxInputReceiver ConnectComPort. Sender = {0}, Event = {1}", sender, e);
            // Returning here without restarting the timer ends the polling loop. It resumes only
            // when InitializeInput, a port or baud change, or a port close starts the timer again.
            if (!_serialPort.PortName.Equals(string.Empty) && IsActive)
            {
                _serialPort.CheckConnection();
                // Devices are marked connected only when OpenPort reports success. The timer is
                // restarted either way, so CheckConnection runs every 2 s while the receiver is
                // active.
                if (_serialPort.OpenPort())
                {
                    ActivateAllDevices();
                }
                _comPortConnectionTimer.Start();
            }
        }

        private void DisconnectComPort()
        {
            _logger.Trace("MuxInputReceiver DisconnectComPort");
            // The timer is stopped first so that a pending tick cannot reopen the port right after
            // it is closed.
            _comPortConnectionTimer.Stop();
            _serialPort.ClosePort();
            DeactivateAllDevices();
        }

        private void StartComPortConnectionTimer()
        {
            _logger.Trace("MuxInputReceiver ComPortConnectionTimer gestartet");
            _comPortConnectionTimer.Start();
        }
        #endregion

        #region bufferhandling

        private void ResetClearBufferTimer()
        {
            _logger.Trace("MuxInputReceiver ResetClearBufferTimer");
            // Setting Interval on a running System.Timers.Timer restarts its count. The buffer
            // therefore gets a fresh 2 s after every parsed line, not 2 s from the first byte.
            _clearBufferTimer.Interval = _clearBufferInterval;
            _clearBufferTimer.Enabled = true;
        }

        /// <summary>
        /// ClearBufferTimer.Elapsed: Wird aufgerufen wenn der Buffer nicht mehr gelehrt werden soll, weil zwischenzeitlich keine weiteren Packete empfangen wurden.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ClearGlobalBuffer(Object sender, ElapsedEventArgs e)
        {
            // Takes the same lock as DataReceivedEvent, so the buffer is never emptied in the
            // middle of a parse.
            lock (_lockGlobalBuffer)
            {
                _logger.Debug("MuxInputReceiver ClearGlobalBuffer. Sender = {0}, Event = {1}", sender, e);
                _globalBuffer = string.Empty;
            }
        }
        #endregion
        private void DataReceivedEvent(byte[] data)
        {
            lock (_lockGlobalBuffer)
            {
                _clearBufferTimer.Start();
                string serialPortData = "";
                try
                {
                    // If decoding fails, serialPortData stays empty: the chunk is dropped and the
                    // existing buffer is only parsed again.
                    serialPortData = _encoding.GetString(data);
                }
                catch (Exception ex)
                {
                    _logger.ErrorException("Fehler beim dekodieren der einkommenden Daten", ex);
                }

                _logger.Trace("serialPortData Received: {0}", serialPortData);
                _globalBuffer += serialPortData;
                _logger.Trace("new globalBuffer: {0}", _globalBuffer);
                


                // Compared case-insensitively like ChangeMuxFormat, so a format stored as "mux50"
                // still selects the MUX50 parser.
                if (MuxFormat.Equals("MUX10", StringComparison.OrdinalIgnoreCase))
                {
                    parseMeasurementDataMux10();
                }
                else if (MuxFormat.Equals("MUX50", StringComparison.OrdinalIgnoreCase))
                {
                    parseMeasurementDataMux50();
                }

                // Any text left is an incomplete line or noise. It waits for the next chunk and is
                // dropped if the clear timer runs out first.
                if (_globalBuffer.Equals(string.Empty))
                {
                    _logger.Trace("MuxInputReceiver Buffer is Empty.");
                    _clearBufferTimer.Stop();
                }
                else
                {
                    _clearBufferTimer.Start();
                }
            }
        }

        #region mux parser Methods
        /// <summary>
        /// Wertet Daten aus, die im MUX-10-Format erwartet werden.
        /// </summary>
        private void parseMeasurementDataMux10()
        {
            //$  parsing of messages with RegEx - type digit, channel digit, one non-whitespace character and the value followed by '\r' and '\n'
            string regEx = @"(\d)(\d)(\S)([+-]?\S*)\r\n";
            // Matches are found in the buffer as it was before the loop, but each Remove shortens
            // the live buffer, so later indexes shift back by the length already removed. Example:
            // "xx01A5\r\n02A7\r\n" matches at 2 and 8, each 6 long. The first is removed at 2, the
            // second at 8 − 6 = 2, leaving "xx".
            int removedLength = 0;

            //$  check all matches to remove them from buffer
            for (Match match = Regex.Match(_globalBuffer, regEx); match.Success; match = match.NextMatch())
            {
                // Example: "01A+12.5\r\n" gives type 0, channel 1, third group "A" and value
                // "+12.5", which goes to device Id_1 if that device is active. Lines with any
                // other type are cut out without a value.
                if (match.Groups[1].Value.Equals("0"))
                {
                    string measuredValue = match.Groups[4].Value;
                    string channel = match.Groups[2].Value;
                    try { 
                        // Uses the Id_channel key scheme that ChangeNumberOfChannels creates. A
                        // channel with no device is logged, and its line is still removed below.
                        if(StoredDevices[base.Id + "_" + channel].IsActive){
                            FireNewMeasureDataEvent(StoredDevices[base.Id + "_" + channel].SerialNumber, measuredValue);
                        }
                    }
                    catch (KeyNotFoundException ex)
                    {
                        _logger.ErrorException("Es ist kein Eingabegerät vorhanden, das auf Kanal " + channel + " sendet.", ex);
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorException(ex);
                    }
                }

                try
                {
                    //$ remove parsed package from buffer
                    _globalBuffer = _globalBuffer.Remove(match.Index - removedLength, match.Value.Length);
                    removedLength += match.Value.Length;
                }
                catch (System.NullReferenceException ex)
                {
                    _logger.ErrorException("Es sollte etwas aus dem globalBuffer entfernt werden, das nicht mehr vorhanden war.", ex);
                }
                ResetClearBufferTimer();
            }
        }

        /// <summary>
        /// Wertet Daten aus, die im MUX-50-Format erwartet werden.
        /// </summary>
        private void parseMeasurementDataMux50()
        {
            //$  parsing of messages with RegEx - channel with one digit - messagetype with two characters - measurementvalue - unit - '\r' and '\n'
            string regEx = @"([1-8]) (\S{2}) ([+-]?\d+\.?\d*) (.+)\r\n";
            // Example: "3 MW +12.34 mV\r\n" gives channel 3, type MW, value "+12.34" and unit
            // "mV". The unit is not passed on.
            int removedLength = 0;

            //$  check all matches to remove them from buffer
            for (Match match = Regex.Match(_globalBuffer, regEx); match.Success; match = match.NextMatch())
            {

                // Only MW lines yield a value. Lines of other types are still cut from the buffer
                // below.
                if (match.Groups[2].Value.Equals("MW"))
                {
                    string measuredValue = match.Groups[3].Value;
                    string channel = match.Groups[1].Value;
                    
                    try
                    {
                        if (StoredDevices[base.Id + "_" + channel].IsActive)
                        {
                            FireNewMeasureDataEvent(StoredDevices[base.Id + "_" + channel].SerialNumber, measuredValue);
                        }
                    }
                    catch (KeyNotFoundException ex)
                    {
                        _logger.ErrorException("Es ist kein Eingabegerät vorhanden, das auf Kanal " + channel + " sendet.", ex);
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorException(ex);
                    }
                }

                //$ remove parsed package from buffer
                _globalBuffer = _globalBuffer.Remove(match.Index - removedLength, match.Value.Length);
                // Same index shift as in the MUX10 parser: removals move every later match back by
                // the total length removed so far.
                removedLength += match.Value.Length;

                ResetClearBufferTimer();
            }
        }

        #endregion

        #region parameterhanlding



        /// <summary>
        /// Names are matched case-insensitively. An unknown name throws
        /// InvalidConfigParameterException, whereas SetConfigParameter just returns false for one.
        /// </summary>
        protected override string[] GetConfigParameter(string parameter)
        {
            _logger.Trace("MuxInputReceiver GetConfigParameter. Parameter = {0}", parameter);
            string[] value;


            if (parameter.Equals("MuxFormat", StringComparison.OrdinalIgnoreCase))
            {
                value = new string[] { MuxFormat };
            }
            else if (parameter.Equals("MuxFormats", StringComparison.OrdinalIgnoreCase))
            {
                value = new string[] { "MUX10", "MUX50" };
            }
            else if (parameter.Equals("ComPort", StringComparison.OrdinalIgnoreCase))
            {
                value = new string[] { _serialPort.PortName };
            }
            else if (parameter.Equals("AllComPorts", StringComparison.OrdinalIgnoreCase))
            {
                // Entries have the form "COM3: " followed by the friendly name, not bare port
                // names.
                value = getFriendlyPortNames();
            }
            else if (parameter.Equals("baudRate", StringComparison.OrdinalIgnoreCase))
            {
                value = new string[] { _serialPort.BaudRate.ToString() };
            }
            else if (parameter.Equals("BaudRates", StringComparison.OrdinalIgnoreCase))
            {
                value = new string[] { "1200", "2400", "4800", "9600", "14400", "19200", "28800", "38400", "56000", "57600", "115200", "128000", "256000" };
            }
            else if (parameter.Equals("NumberOfChannels", StringComparison.OrdinalIgnoreCase))
            {
                // The channel count is the number of stored devices, the same figure
                // ChangeNumberOfChannels compares against.
                value = new string[] { StoredDevices.Count.ToString() };
            }
            else
            {
                throw new InvalidConfigParameterException(Id, parameter);
            }

            if (value == null)
            {
                throw new InvalidValueException(Id, parameter, value);
            }
            else
            {
                return value;
            }
        }

        public override void SendManualInput(string inputValue)
        {

        }

        /// <summary>
        /// Returns true for a recognised parameter with a usable value and false for an unknown
        /// name. Bad values throw InvalidValueException. For MuxFormat and ComPort an empty array
        /// fails at value[0], and that exception is turned into InvalidValueException as well.
        /// </summary>
        protected override bool SetConfigParameter(string parameter, string[] value)
        {
            bool isParameterSet = false;

            if (parameter.Equals("MuxFormat", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    MuxFormat = value[0];
                    // ChangeMuxFormat only logs a format other than MUX10 and MUX50 and keeps the
                    // old one, so that format is refused here.
                    if (MuxFormat != value[0])
                    {
                        throw new ArgumentException(value[0]);
                    }
                    isParameterSet = true;
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex);
                    throw new InvalidValueException(Id, parameter, value);
                }
            }
            else if (parameter.Equals("ComPort", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    ComPort = value[0];
                    isParameterSet = true;
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex);
                    throw new InvalidValueException(Id, parameter, value);
                }
            }
            else if (parameter.Equals("BaudRate", StringComparison.OrdinalIgnoreCase))
            {
                int baudRate;
                // Checked here so that bad text throws. The BaudRate property setter would only
                // log it.
                if (value.Length > 0 && int.TryParse(value[0], out baudRate))
                {
                    ChangeBaudRate(baudRate);
                    isParameterSet = true;
                }
                else
                {
                    throw new InvalidValueException(Id, parameter, value);
                }
            }
            else if (parameter.Equals("NumberOfChannels", StringComparison.OrdinalIgnoreCase))
            {
                int numberOfChannels;
                if (value.Length > 0 && int.TryParse(value[0], out numberOfChannels))
                {
                    ChangeNumberOfChannels(numberOfChannels);
                    isParameterSet = true;
                }
                else
                {
                    throw new InvalidValueException(Id, parameter, value);
                }
            }

            return isParameterSet;
        }



        private void ChangeMuxFormat(string muxFormat)
        {
            _logger.Trace("MuxInputReceiver ChangeMuxFormat.");

            if (muxFormat.Equals("MUX10", StringComparison.OrdinalIgnoreCase) || muxFormat.Equals("MUX50", StringComparison.OrdinalIgnoreCase))
            {
                _muxFormat = muxFormat;
                FireupdatedConfigDataEvent("MuxFormat", new string[] { muxFormat });
            }
            else
            {
                _logger.Error("Invalid value neither equals MUX10 nor MUX50.");
            }
        }

        private void ChangeComPort(string comPort)
        {
            _logger.Trace("MuxInputReceiver ChangeComPort");

            // An unchanged name does nothing, so the connection is kept. Otherwise the port is
            // closed, renamed, announced and the reconnect timer restarted, in that order.
            if (comPort != ComPort)
            {
                DisconnectComPort();
                _serialPort.PortName = comPort;
                FireupdatedConfigDataEvent("comPort", new string[] { comPort });
                StartComPortConnectionTimer();
            }
        }

        private void ChangeBaudRate(int baudRate)
        {
            _logger.Trace("MuxInputReceiver ChangeBaudRate.");
            // Compared as text against the current rate. Example: "9600" after parsing equals the
            // default, so an unchanged rate leaves the connection alone.
            if (baudRate.ToString() != BaudRate)
            {
                DisconnectComPort();
                _serialPort.BaudRate = baudRate;
                FireupdatedConfigDataEvent("BaudRate", new string[] { baudRate.ToString() });
                StartComPortConnectionTimer();
            }
        }

        private void ChangeNumberOfChannels(int newChannelNumber)
        {
            _logger.Trace("MuxInputReceiver ChangeNumberOfChannels");
            // Channels are keyed Id_1 to Id_n, the numbering this method itself creates.
            int oldChannelNumber = StoredDevices.Count;

            if (newChannelNumber != oldChannelNumber)
            {
                string serialPrefix = base.Id + "_";
                // Example with Id "MuxInput_0001": going from 4 channels to 2 removes
                // MuxInput_0001_3 and MuxInput_0001_4. Going from 2 to 4 adds them again, named
                // "3" and "4" and active.
                if (oldChannelNumber > newChannelNumber)
                {
                    for (int i = newChannelNumber + 1; i <= oldChannelNumber; i++)
                    {
                        StoredDevices.Remove(serialPrefix + i.ToString());
                    }
                }
                else if (newChannelNumber > oldChannelNumber)
                {
                    for (int i = oldChannelNumber + 1; i <= newChannelNumber; i++)
                    {
                        string serial = serialPrefix + i.ToString();
                        MuxInputDevice device = new MuxInputDevice(this, serial);
                        device.Name = i.ToString();
                        device.IsActive = true;
                        AddDeviceToStored(device);
                    }
                }

                // New devices take the port's current state, so they show as connected at once if
                // the port is already open.
                if (_serialPort.IsOpen)
                {
                    ActivateAllDevices();
                }
                else
                {
                    DeactivateAllDevices();
                }

                // An empty deviceList update tells listeners that the device set changed and must
                // be re-read.
                FireupdatedConfigDataEvent("deviceList", new string[] { });
            }
        }

        private void ActivateAllDevices()
        {
            _logger.Trace("MuxInputReceiver ActivateAllDevices");
            foreach (MeasurementDevice device in StoredDevices.Values)
            {
                device.Connected = true;
            }
        }

        private void DeactivateAllDevices()
        {
            _logger.Trace("MuxInputReceiver DeactivateAllDevices");
            foreach (MeasurementDevice device in StoredDevices.Values)
            {
                device.Connected = false;
            }
        }
        #endregion

        #region comport

        string[] getPortNames()
        {
            // The pattern is not anchored. It keeps names containing COM plus a number without a
            // leading zero, such as COM3 or COM12, and drops COM0 or a bare COM. Repeated names
            // are then removed, keeping first-seen order.
            string[] ports = SerialPort.GetPortNames();

            //just COM-Ports with pattern COMx (x = number without leading zero)
            ports = ports.Where(port => Regex.IsMatch(port, @"COM[1-9]\d*")).ToArray();

            //remove ports with same name
            ports = eliminateDuplicates(ports);

            return ports;
        }
        /// <summary>
        /// Keeps the first occurrence of each string, in its original order.
        /// </summary>
        string[] eliminateDuplicates(string[] srcArray)
        {
            List<string> strList = new List<string>();

            foreach (string str in srcArray)
            {
                if (!strList.Contains(str))
                {
                    strList.Add(str);
                }
            }

            return strList.ToArray();
        }
        
        //combine port name and friendly port name
        string getFriendlyName(string portName)
        {
            // Example: "COM3" becomes "COM3: " followed by the friendly name reported for that
            // port.
            return portName + ": " + SerialPortReceiver.GetFriendlyComPortName(portName);
        }

        //get an array with friendly port names
        string[] getFriendlyPortNames()
        {
            string[] ports = getPortNames();
            string[] friendlyPorts = new string[ports.Length];

            for (int i = 0; i < ports.Length; i++)
            {
                friendlyPorts[i] = getFriendlyName(ports[i]);
            }
            return friendlyPorts;
        }

        #endregion

        #region empty member functions

        /// <summary>
        /// Measurements are never requested from this receiver: values arrive only through
        /// DataReceivedEvent.
        /// </summary>
        public override void RequestMeasurements(EventResponseData.responseMode ledStatus) { return; }

        protected override void AddedDevice(string seriennummer) { }

        protected override void RemovedDevice(DeviceBase device) { }




        #endregion

    }
}
