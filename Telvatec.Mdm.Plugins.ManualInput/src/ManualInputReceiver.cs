using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Timers;
using Telvatec.Common.Logging;
using Telvatec.Common.Serial;
using Telvatec.Mdm.Interface;

namespace Telvatec.Mdm.Plugins
{
    /// <summary>
    /// Klasse um Daten vom Eingabegerät zu erhalten.
    /// </summary>
    public class ManualInputReceiver : InputBase
    {
        private static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// Serielle Schnittstelle zum Eingabegerät.
        /// </summary>
        private SerialPortReceiver _serialPort;

        private string _manualFormat;
        /// <summary>
        /// Code page 1252 maps each byte to one character, so a value split across two serial reads
        /// still joins correctly in the buffer.
        /// </summary>
        private System.Text.Encoding _encoding = System.Text.Encoding.GetEncoding(1252);

        /// <summary>
        /// Intervall, in welchem die zu verarbeitenden empfangenen Daten aus dem Buffer gelöscht.
        /// </summary>
        private int _clearBufferInterval = 2000;
        private Timer _comPortConnectionTimer;


        /// <summary>
        /// Buffer zum zwischenspeichern der empfangenen Daten.
        /// </summary>
        private string _globalBuffer;
        /// <summary>
        /// Timer, welcher in einem fixen Zyklus den _globalBuffer löscht.
        /// </summary>
        private Timer _clearBufferTimer;

        /// <summary>
        /// Hält inne, solange der Buffer bearbeitet wird.
        /// </summary>
        private object _lockGlobalBuffer = new object();

        /// <summary>
        /// das eingestellte Manual-Format (Manual10, Manual50).
        /// </summary>
        public string ManualFormat
        {
            get
            {
                return _manualFormat;
            }
            set
            {
                ChangeManualFormat(value);
            }
        }



        /// <summary>
        /// der Port, an welchem das Eingabegerät angeschlossen ist.
        /// </summary>
        public string ComPort
        {
            get
            {
                // _serialPort is created in the constructor, so these accessors are valid only
                // after construction finishes; ManualFormat is set before it and must not touch
                // the port.
                return _serialPort.PortName;
            }
            set
            {
                ChangeComPort(value);
            }
        }


        /// <summary>
        /// die eingestellte Baudrate
        /// </summary>
        public string BaudRate
        {
            get
            {
                return _serialPort.BaudRate.ToString();
            }
            set
            {
                try
                {
                    // A non-numeric string is logged and ignored, keeping the current baud rate;
                    // ParseReceiver relies on this for a bad BaudRate attribute.
                    ChangeBaudRate(int.Parse(value));
                }
                catch (System.Exception e)
                {
                    _logger.WarningException("Baudrate hat nicht das richtige Format und kann nicht ins Integer-Format geparsed werden.", e);
                }
            }
        }

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="inputPlugin">Input-Eingang</param>
        /// <param name="id">ID des Eingabegeräts</param>
        public ManualInputReceiver(ManualInputPlugin inputPlugin, string id)
            : base(inputPlugin, id)
        {
            _logger.Trace("ManualInputReceiver Konstruktor. Input = {0}, Id = {1}. ", inputPlugin, id);
            base.CanRequestMeasurement = false;
            this.Name = inputPlugin.PluginName;
            // Set before the port exists; ChangeManualFormat only stores the value and fires an
            // event, so it does not need _serialPort.
            ManualFormat = "Manual10";
            InitializeStandardSerialPort();
            _comPortConnectionTimer = new Timer(2000);
            _comPortConnectionTimer.Elapsed += new ElapsedEventHandler(ConnectComPort);
            // One-shot: ConnectComPort restarts the timer itself while the port name is set and
            // the receiver active, so checks repeat every 2 s until one of those becomes false.
            _comPortConnectionTimer.AutoReset = false;
            _globalBuffer = string.Empty;
            _clearBufferTimer = new Timer(_clearBufferInterval);
            _clearBufferTimer.Elapsed += new ElapsedEventHandler(ClearGlobalBuffer);
            // One-shot as well; every received chunk restarts it, so the buffer is cleared only
            // after 2 s of silence.
            _clearBufferTimer.AutoReset = false;
        }

        /// <summary>
        /// Initialisiert den SerialPort.
        /// </summary>
        private void InitializeStandardSerialPort()
        {
            int baudRate = 9600;


            //# Standard Einstellungen
            _serialPort = new SerialPortReceiver("", baudRate);
            _serialPort.DataReceivedEvent += new DataReceivedEventHandler(DataReceivedEvent);
            // A closed port both restarts the reconnect timer and marks all devices disconnected.
            _serialPort.PortClosedEvent += new PortClosedEventHandler(StartComPortConnectionTimer);
            _serialPort.PortClosedEvent += new PortClosedEventHandler(HandlePortCloseEvent);
        }


        /// <summary>
        /// Verarbeitet ein Portclose Event, welches von einem Serialport erhalten wurde.
        /// </summary>
        private void HandlePortCloseEvent()
        {
            DeactivateAllDevices();
        }

        /// <summary>
        /// Initialisiert den Input.
        /// </summary>
        public override void InitializeInput()
        {
            _logger.Trace("ManualInputReceiver InitializeInput.");
            StartComPortConnectionTimer();
        }

        /// <summary>
        /// fährt den Input herunter.
        /// </summary>
        public override void ShutDownInput()
        {
            _logger.Trace("ManualInputReceiver ShutDownInput.");
            DisconnectComPort();
        }

        /// <summary>
        /// Verbindet an den eingestellten COMPort.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConnectComPort(object sender, ElapsedEventArgs e)
        {
            _logger.Trace("ManualInputReceiver ConnectComPort. Sender = {0}, Event = {1}", sender, e);

            // With no port or an inactive receiver the timer is not restarted, so reconnect
            // attempts stop until ChangeComPort, ChangeBaudRate or InitializeInput starts it
            // again.
            if (!_serialPort.PortName.Equals(string.Empty) && IsActive) //falls ein Port angegeben ist && Receiver aktiv ist
            {
                _serialPort.CheckConnection();

                if (_serialPort.OpenPort())
                {
                    ActivateAllDevices();
                }
                // Restarted even after a successful open so the connection keeps being checked.
                _comPortConnectionTimer.Start();
            }
        }

        /// <summary>
        /// beendet die Verbindung zum COMPort.
        /// </summary>
        private void DisconnectComPort()
        {
            _logger.Trace("ManualInputReceiver DisconnectComPort");

            // The timer is stopped before closing so a pending check cannot reopen the port during
            // a change.
            _comPortConnectionTimer.Stop();
            _serialPort.ClosePort();
            DeactivateAllDevices();
        }

        /// <summary>
        /// Startet den Timer, welcher die Verbindung zum COM-Port prüft.
        /// </summary>
        private void StartComPortConnectionTimer()
        {
            _logger.Trace("ManualInputReceiver ComPortConnectionTimer gestartet");
            _comPortConnectionTimer.Start();
        }

        /// <summary>
        /// Setzt den Timer des GlobalBuffers zurück.
        /// </summary>
        private void ResetClearBufferTimer()
        {
            _logger.Trace("ManualInputReceiver ResetClearBufferTimer");
            // Reassigning Interval on a System.Timers.Timer restarts the countdown, so each parsed
            // value grants another 2 s.
            _clearBufferTimer.Interval = _clearBufferInterval;
            _clearBufferTimer.Enabled = true;
        }

        /// <summary>
        /// Löscht den Inhalt des globalen Buffers.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ClearGlobalBuffer(object sender, ElapsedEventArgs e)
        {
            lock (_lockGlobalBuffer)
            {
                _logger.Debug("ManualInputReceiver ClearGlobalBuffer. Sender = {0}, Event = {1}", sender, e);
                _globalBuffer = string.Empty;
            }
        }

        /// <summary>
        /// Wird ausgelöst wenn Daten am COMPort empfangen wurden.
        /// </summary>
        /// <param name="data">empfangene Daten</param>
        private void DataReceivedEvent(byte[] data)
        {
            lock (_lockGlobalBuffer)
            {
                // Runs under the same lock as ClearGlobalBuffer, so the timer cannot wipe the
                // buffer between append and parse.
                _clearBufferTimer.Start();
                /*GlobalBuffer FIFO*/
                //lese bytes wie es reinkommt. ManualInput ist rein asynchron, deshalb gibt es kein Paket, das irgendwie ausgewertet werden muss, sondern die Werte kommen einfach.
                string serialPortData = "";
                try
                {
                    // On a decode error the chunk is treated as empty and the buffer is left
                    // unchanged.
                    serialPortData = _encoding.GetString(data);
                }
                catch (System.Exception ex)
                {
                    _logger.ErrorException("Fehler beim dekodieren der einkommenden Daten", ex);
                }

                _logger.Trace("serialPortData Received: {0}", serialPortData);

                _globalBuffer += serialPortData;

                _logger.Trace("new globalBuffer: {0}", _globalBuffer);

                // Any other format value leaves the data in the buffer until the clear timer drops
                // it.
                if (ManualFormat.Equals("Manual10", System.StringComparison.OrdinalIgnoreCase))
                {
                    parseMeasurementDataManual10();
                }
                else if (ManualFormat.Equals("Manual50", System.StringComparison.OrdinalIgnoreCase))
                {
                    parseMeasurementDataManual50();
                }

                // Leftover text is a partial line; keeping the timer running lets it expire if the
                // rest never arrives.
                if (_globalBuffer.Equals(string.Empty))
                {
                    _logger.Trace("ManualInputReceiver Buffer is Empty.");
                    _clearBufferTimer.Stop();
                }
                else
                {
                    _clearBufferTimer.Start();
                }
            }
        }

        /// <summary>
        /// Verarbeitet die im Buffer enthaltenen Daten nach dem Manual10-Format.
        /// FORMAT: "[x][y][§][zzz][CR][LF]" => x = 1:Aktueller Wert, 2: Maximalwert, 9:Historisch. y= Kanal, § = Kodierung.
        /// </summary>
        private void parseMeasurementDataManual10()
        {
            // Groups: 1 type digit, 2 channel digit, 3 one non-blank coding character, 4 value up
            // to CRLF. Types "0" and "1" (current value) are passed on; other matches are removed
            // but ignored.
            string pattern = @"(\d)(\d)(\S)([+-]?\S*)\r\n";
            int removedLength = 0;

            for (Match match = Regex.Match(_globalBuffer, pattern); match.Success; match = match.NextMatch())
            {
                //Wert holen
                if (match.Groups[1].Value.Equals("0") || match.Groups[1].Value.Equals("1"))
                {
                    string newMeasurement = match.Groups[4].Value;
                    string channel = match.Groups[2].Value;

                    try
                    {
                        // Device keys are receiver id, underscore, channel, e.g.
                        // "ManualInput_0001_1"; since ChangeNumberOfChannels keeps one device,
                        // only channel 1 finds a device.
                        ManualInputDevice device = (ManualInputDevice)StoredDevices[Id + "_" + channel];

                        if (device.IsActive)
                        {

                            FireNewMeasureDataEvent(device.SerialNumber, newMeasurement);
                        }
                    }
                    catch (System.Collections.Generic.KeyNotFoundException keyEx)
                    {
                        _logger.ErrorException("Es ist kein Eingabegerät vorhanden, das auf Kanal " + channel + " sendet.", keyEx);
                    }
                    catch (System.Exception ex)
                    {
                        _logger.ErrorException(ex);
                    }
                }

                //Parse-Wert aus Buffer entfernen
                try
                {
                    // Match.Index refers to the buffer before any removal; subtracting the length
                    // already removed maps it onto the shortened string. Example: matches of 7
                    // characters at 0 and 7 give removals at 0, then at 7 - 7 = 0.
                    _globalBuffer = _globalBuffer.Remove(match.Index - removedLength, match.Value.Length);
                    removedLength += match.Value.Length;
                }
                catch (System.NullReferenceException nullRefEx)
                {
                    _logger.ErrorException("Es sollte etwas aus dem globalBuffer entfernt werden, das nicht mehr vorhanden war.", nullRefEx);
                }

                ResetClearBufferTimer();
            }
        }

        /// <summary>
        /// Verarbeitet die im Buffer enthaltenen Daten nach dem Manual50-Format.
        /// FORMAT: "x yy ±zzzzzMMMMMMMMMMMM LF CR" 
        /// Kanal in Ziffer, zu konfigurieren von 1 bis 8 
        /// Eingabe Messstelle: Messwert, zu konfigurieren mit MW; TO; MT; über die zentralen Column-Befehle 
        /// Leerzeichen 
        /// Wert, sign, max 6 Ziffern, max. 2 hinter dem Komma (wird durch °auf dem Display dargestellt), 
        /// wenn nicht konfiguriert '0' Leerzeichen 
        /// Kommentar, kann konfiguriert werden, falls andere Geräte und der DSManager die Funktion unterstützen 
        /// Steuerzeichen CR / LF 
        /// </summary>
        private void parseMeasurementDataManual50()
        {
            // Groups: 1 channel 1 to 8, 2 two-character code, 3 signed decimal value, 4 comment up
            // to CRLF; only code "MW" produces a value.
            string pattern = @"([1-8]) (\S{2}) ([+-]?\d+\.?\d*) (.+)\r\n";
            int removedLength = 0;

            for (Match match = Regex.Match(_globalBuffer, pattern); match.Success; match = match.NextMatch())
            {
                //Wert holen
                if (match.Groups[2].Value.Equals("MW"))
                {
                    string newMeasurement = match.Groups[3].Value;
                    string channel = match.Groups[1].Value;

                    try
                    {
                        ManualInputDevice device = (ManualInputDevice)StoredDevices[Id + "_" + channel];
                        if (device.IsActive)
                        {
                            FireNewMeasureDataEvent(StoredDevices[Id + "_" + channel].SerialNumber, newMeasurement);
                        }
                    }
                    catch (System.Collections.Generic.KeyNotFoundException keyEx)
                    {
                        _logger.ErrorException("Es ist kein Eingabegerät vorhanden, das auf Kanal " + channel + " sendet.", keyEx);
                    }
                    catch (System.Exception ex)
                    {
                        _logger.ErrorException(ex);
                    }
                }

                //Parse-Wert aus Buffer entfernen
                _globalBuffer = _globalBuffer.Remove(match.Index - removedLength, match.Value.Length);
                removedLength += match.Value.Length;

                ResetClearBufferTimer();
            }
        }

        /// <summary>
        /// Sucht für einen übergebenen Parameter den passenden Wert aus dem Receiver.
        /// Wirft eine Exception bei nicht vorhandenem Parameter.
        /// </summary>
        /// <param name="parameter">Der zu suchende Parameter.</param>
        /// <returns>Der Wert des übergebenen Parameters.</returns>
        protected override System.String[] GetConfigParameter(System.String parameter)
        {
            _logger.Trace("ManualInputReceiver GetConfigParameter. Parameter = {0}", parameter);
            System.String[] value;

            if (parameter.Equals("ManualFormat", System.StringComparison.OrdinalIgnoreCase))
            {
                value = new string[] { this.ManualFormat };
            }
            else if (parameter.Equals("ManualFormats", System.StringComparison.OrdinalIgnoreCase))
            {
                value = new string[] { "Manual10", "Manual50" };
            }
            else if (parameter.Equals("ComPort", System.StringComparison.OrdinalIgnoreCase))
            {
                value = new System.String[] { _serialPort.PortName };
            }
            else if (parameter.Equals("AllComPorts", System.StringComparison.OrdinalIgnoreCase))
            {
                value = getFriendlyPortNames();
            }
            else if (parameter.Equals("baudRate", System.StringComparison.OrdinalIgnoreCase))
            {
                value = new string[] { _serialPort.BaudRate.ToString() };
            }
            else if (parameter.Equals("BaudRates", System.StringComparison.OrdinalIgnoreCase))
            {
                // A fixed list offered to the UI; ChangeBaudRate accepts any integer, not only
                // these.
                value = new string[] { "1200", "2400", "4800", "9600", "14400", "19200", "28800", "38400", "56000", "57600", "115200", "128000", "256000" };
            }
            else if (parameter.Equals("NumberOfChannels", System.StringComparison.OrdinalIgnoreCase))
            {
                value = new string[] { this.StoredDevices.Count.ToString() };
            }
            else
            {
                // Unknown names throw rather than return null; value is never null after the
                // branches above.
                throw new InvalidConfigParameterException(base.Id, parameter);
            }

            if (value == null) throw new InvalidValueException(base.Id, parameter, value);

            return value;

        }


        /// <summary>
        /// Setzt den angeforderten Config-Parameter und übernimmt die neuen Einstellungen.
        /// </summary>
        /// <param name="parameter">angeforderter Config-Parameter</param>
        /// <param name="value">neuer Wert des Config-Parameters</param>
        /// <returns>Gibt true, wenn der Wert gesetzt wurde und der Parameter existiert.</returns>
        protected override System.Boolean SetConfigParameter(System.String parameter, System.String[] value)
        {
            bool success = false;

            if (parameter.Equals("ManualFormat", System.StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    this.ManualFormat = value[0];
                    // ChangeManualFormat only logs an unknown format and keeps the old one.
                    if (this.ManualFormat != value[0]) throw new InvalidValueException(base.Id, parameter, value);
                    success = true;
                }
                catch (System.Exception ex)
                {
                    _logger.ErrorException(ex);
                    throw new InvalidValueException(base.Id, parameter, value);
                }
            }
            else if (parameter.Equals("ComPort", System.StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    this.ComPort = value[0];
                    success = true;
                }
                catch (System.Exception ex)
                {
                    _logger.ErrorException(ex);
                    throw new InvalidValueException(base.Id, parameter, value);
                }
            }
            else if (parameter.Equals("BaudRate", System.StringComparison.OrdinalIgnoreCase))
            {
                int baudRate;
                // TryParse guards against non-numeric input; an empty array also throws
                // InvalidValueException.
                if (value.Length > 0 && int.TryParse(value[0], out baudRate))
                {
                    ChangeBaudRate(baudRate);
                    success = true;
                }
                else
                {
                    throw new InvalidValueException(base.Id, parameter, value);
                }
            }
            else if (parameter.Equals("NumberOfChannels", System.StringComparison.OrdinalIgnoreCase))
            {
                int numberOfChannels;
                if (value.Length > 0 && int.TryParse(value[0], out numberOfChannels))
                {
                    ChangeNumberOfChannels(numberOfChannels);
                    success = true;
                }
                else
                {
                    throw new InvalidValueException(base.Id, parameter, value);
                }
            }

            // Unknown parameters return false instead of throwing, unlike GetConfigParameter.
            return success;
        }

        /// <summary>
        /// Ändert das Eingabeformat.
        /// </summary>
        /// <param name="manualFormat">Neues Eingabeformat.</param>
        private void ChangeManualFormat(string manualFormat)
        {
            _logger.Trace("ManualInputReceiver ChangeManualFormat.");

            if (manualFormat.Equals("Manual10", System.StringComparison.OrdinalIgnoreCase) || manualFormat.Equals("Manual50", System.StringComparison.OrdinalIgnoreCase))
            {
                this._manualFormat = manualFormat;
                // Announced under "ManualFormat", the name the configuration tool reads it by.
                base.FireupdatedConfigDataEvent("ManualFormat", new string[] { manualFormat });
            }
            else
            {
                _logger.Error("Invalid value neither equals Manual10 nor Manual50.");
            }

        }

        /// <summary>
        /// Ändert den COM-Port.
        /// </summary>
        /// <param name="comPort">Neue Comport-Einstellung.</param>
        private void ChangeComPort(string comPort)
        {
            _logger.Trace("ManualInputReceiver ChangeComPort");
            // An unchanged port keeps the connection open; any change closes it first so the new
            // name is never applied to an open port.
            if (comPort != this.ComPort)
            {
                DisconnectComPort();
                _serialPort.PortName = comPort;
                base.FireupdatedConfigDataEvent("comPort", new string[] { comPort });
                StartComPortConnectionTimer();
            }
        }

        /// <summary>
        /// Ändert die Baudrate.
        /// </summary>
        /// <param name="baudRate">Neue Baudrate.</param>
        private void ChangeBaudRate(int baudRate)
        {
            _logger.Trace("ManualInputReceiver ChangeBaudRate.");
            // Compared as strings against the current rate; an equal value causes no reconnect.
            if (baudRate.ToString() != this.BaudRate)
            {
                DisconnectComPort();
                _serialPort.BaudRate = baudRate;
                base.FireupdatedConfigDataEvent("BaudRate", new string[] { baudRate.ToString() });
                StartComPortConnectionTimer();
            }
        }

        /// <summary>
        /// Ändert die Anzahl an Kanäle (mit Nummer als Name und aktiv).
        /// </summary>
        /// <param name="newChannelNumber">Die gewünschte neue Anzahl an Devices.</param>
        private void ChangeNumberOfChannels(int newChannelNumber)
        {
            _logger.Trace("ManualInputReceiver ChangeNumberOfChannels");
            int currentNumberOfDevices = this.StoredDevices.Count;
            // The argument is always overwritten, so the receiver keeps exactly one device
            // whatever count is requested.
            newChannelNumber = 1;   // immer nur 1 Channel!
            if (newChannelNumber != currentNumberOfDevices)
            {
                string devicePrefix = Id + "_";
                if (currentNumberOfDevices > newChannelNumber)       // entfernen
                {
                    // Removes keys by number, e.g. with 3 devices it removes "<Id>_2" and
                    // "<Id>_3"; devices with other keys are not removed, so the count may stay
                    // above 1.
                    for (int i = newChannelNumber + 1; i <= currentNumberOfDevices; i++)
                    {
                        this.StoredDevices.Remove(devicePrefix + i);
                    }
                }
                else if (newChannelNumber > currentNumberOfDevices)    // hinzufügen
                {
                    for (int i = currentNumberOfDevices + 1; i <= newChannelNumber; i++)
                    {
                        // New devices get keys "<Id>_2" and up, in the same form the parsers and
                        // SendManualInput look up.
                        string deviceSerial = devicePrefix + i;

                        ManualInputDevice device = new ManualInputDevice(this, deviceSerial)
                        {
                            Name = i.ToString(),
                            IsActive = true
                        };

                        base.AddDeviceToStored(device);
                    }
                }

                // Connection state of new devices follows the port state.
                if (_serialPort.IsOpen)
                {
                    ActivateAllDevices();
                }
                else
                {
                    DeactivateAllDevices();
                }

                FireupdatedConfigDataEvent("deviceList", new string[0]);
            }
        }

        /// <summary>
        /// Setzt den IsConnected-Wert aller Devices auf true.
        /// </summary>
        private void ActivateAllDevices()
        {
            _logger.Trace("ManualInputReceiver ActivateAllDevices");
            foreach (MeasurementDevice device in StoredDevices.Values)
            {
                device.Connected = true;
            }
        }

        /// <summary>
        /// Setzt den IsConnected-Wert aller Devices auf false.
        /// </summary>
        private void DeactivateAllDevices()
        {
            _logger.Trace("ManualInputReceiver DeactivateAllDevices");
            foreach (MeasurementDevice device in StoredDevices.Values)
            {
                device.Connected = false;
            }
        }

        #region MANAGEMENT






        /// <summary>
        /// Holt sich alle verfügbaren PortName
        /// </summary>
        /// <returns></returns>
        private string[] getPortNames()
        {
            string[] portnames = SerialPort.GetPortNames();
            // Keeps names starting with COM and a nonzero digit; IsMatch also matches the pattern
            // anywhere in the name.
            portnames = portnames.Where(port => Regex.IsMatch(port, @"COM[1-9]\d*")).ToArray();
            portnames = eliminateDuplicates(portnames);
            return portnames;
        }



        private string[] eliminateDuplicates(string[] srcArray)
        {
            List<string> list = new List<string>();
            //Für jeden Port in srcArray prüfen
            foreach (string port in srcArray)
            {
                if (!list.Contains(port))
                {
                    list.Add(port);
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Holt sich einen Friendly-Name zum korrospondierenden PortName.
        /// </summary>
        /// <param name="portName">Name des Ports.</param>
        /// <returns></returns>
        private string getFriendlyName(string portName)
        {
            return portName + ": " + SerialPortReceiver.GetFriendlyComPortName(portName);
        }

        /// <summary>
        /// Holt alle FriendlyNames aller verfügbaren PortNames.
        /// </summary>
        /// <returns></returns>
        private string[] getFriendlyPortNames()
        {
            string[] portNames = getPortNames();
            string[] friendlyNames = new string[portNames.Length];

            for (int i = 0; i < portNames.Length; i++)
            {
                friendlyNames[i] = getFriendlyName(portNames[i]);
            }

            return friendlyNames;
        }

        #endregion

        /// <summary>
        /// nicht verfügbar zu nutzen
        /// </summary>
        /// <param name="ledStatus">Rückmeldung der LED-Beleuchtung für den Input</param>
        public override void RequestMeasurements(EventResponseData.responseMode ledStatus)
        {
        }

        /// <summary>
        /// übergibt an Device1 das übergebene Ergebnis
        /// </summary>
        /// <param name="inputValue">eingegebenes Messergebnis</param>
        public override void SendManualInput(System.String inputValue)
        {
            // Typed-in values always go to channel 1; a missing device throws KeyNotFoundException
            // to the caller.
            ManualInputDevice device = (ManualInputDevice)StoredDevices[Id + "_1"];
            if (device.IsActive)
            {
                FireNewMeasureDataEvent(device.SerialNumber, inputValue);
            }
            
        }

        /// <summary>
        /// hinzufügen nur bis 1 Device
        /// </summary>
        /// <param name="seriennummer">Seriennummer des hinzugefügten Geräts</param>
        protected override void AddedDevice(string seriennummer)
        {
            // Any addition is routed through ChangeNumberOfChannels, which holds the receiver at
            // one device.
            ChangeNumberOfChannels(1);
        }

        /// <summary>
        /// entfernen nix
        /// </summary>
        /// <param name="device">entferntes device</param>
        protected override void RemovedDevice(DeviceBase device)
        {
        }
    }
}
