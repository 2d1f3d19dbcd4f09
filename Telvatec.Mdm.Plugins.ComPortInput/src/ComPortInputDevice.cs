/*
 * Drives a serial-port measuring device whose settings live as strings in the inherited
 * parameterList; OpenComPort builds a SerialPort from them, with fixed fallbacks where a value
 * won't convert. A self-disabling test timer opens the port, reopens it after a failure has closed
 * it, and polls for waiting bytes; Initialize and SetConfigParameter arm it with a 50 ms first
 * tick. GetMeasureData writes a request, and replies arrive in DataReceived, which appends them to
 * a shared buffer, cuts out each CR-terminated line, extracts a number and raises a measure event.
 * A 5 s timer drops a partial line left unfinished, and two locks serialize port access and timer
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Telvatec.Mdm.Interface;
using System.IO.Ports;
using Telvatec.Common.Logging;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Threading;
using SerialPortTester;

namespace Telvatec.Mdm.Plugins
{

    /// <summary>
    /// The port is never opened in the constructor; OpenComPort is called only from a test-timer
    /// tick, so nothing is connected until the timer has been armed while IsActive is true.
    /// </summary>
    public class ComPortInputDevice : MeasurementDevice
    {
        #region private Attributes
        
        /// <summary>
        /// Null before the first open and after a successful close; DataReceived and GetMeasureData
        /// rely on their catch blocks when it is null.
        /// </summary>
        private SerialPort _comPort;
        /// <summary>
        /// Kept so CloseAndDisposeComPort can detach the same handler that OpenComPort attached.
        /// </summary>
        private SerialDataReceivedEventHandler _serialDataReceivedEventHandler;
        private ComPortInputReceiver _inputPlugin = null;
        /// <summary>
        /// Received text not yet part of a complete line; written by DataReceived and cleared by
        /// the buffer timeout, both under _lockComPort.
        /// </summary>
        private String _globalBuffer;
        /// <summary>
        /// Regexes by name: "package" cuts one line out of the buffer, and every other entry is
        /// tried against that line, each able to fire one event per line.
        /// </summary>
        private IDictionary<String, String> _packages = new Dictionary<String, String>();
        private static Logger _logger = LogManager.GetLogger();
        /// <summary>
        /// Restarted by each DataReceived that leaves text in the buffer, so a partial line
        /// survives at most 5 s without new data.
        /// </summary>
        private System.Timers.Timer _comPortBufferTimeoutTimer = null;
        /// <summary>
        /// The test timer reads waiting bytes, checks or reopens the port every 2 s while the device
        /// is active.
        /// </summary>
        private System.Timers.Timer _comPortTestTimer = null;

        /// <summary>
        /// Guards _comPort and _globalBuffer; where both locks are taken, _comPortTestTimer is
        /// locked first.
        /// </summary>
        private Object _lockComPort = new Object();
        
        #endregion private Attributes
        // End of Private Attributes

        #region public Contructors
        public ComPortInputDevice(ComPortInputReceiver inputPlugin, string serialNumber, string portName)
            : base(inputPlugin, serialNumber)
        {
            _logger.Trace("ComPortDevice Konstruktor. Input = {0}. ", inputPlugin);

            DeviceCatagory = DeviceCatagoryEnum.Scanner;
            _inputPlugin = inputPlugin;
            // Starts inactive, so the port stays closed until IsActive is set and the test timer
            // is armed.
            IsActive = false;

            // Defaults are single-element string arrays; the typed properties below read element 0
            // and fall back to fixed values when it won't convert.
            parameterList.Add("PortName", new string[] { portName });
            parameterList.Add("BaudRate", new string[] { "19200" });
            parameterList.Add("Databits", new string[] { "8" });
            parameterList.Add("Stopbits", new string[] { "One" });
            parameterList.Add("Handshake", new string[] { "None" });
            parameterList.Add("Parity", new string[] { "None" });
            parameterList.Add("RtsEnabled", new string[] { "false" });
            parameterList.Add("DtrEnabled", new string[] { "true" });
            parameterList.Add("InstanceName", new string[] { "" });

            _globalBuffer = String.Empty;

            // Created disabled; each tick disables it while it works and re-arms it at 2000 ms
            // only while the device is active.
            _comPortTestTimer = new System.Timers.Timer(2000);
            _comPortTestTimer.Elapsed += new System.Timers.ElapsedEventHandler(ComPortTestTimerElapsed);
            _comPortTestTimer.AutoReset = true;

            // AutoReset is true, but the handler disables the timer, so it fires once per Start.
            _comPortBufferTimeoutTimer = new System.Timers.Timer(5000);
            _comPortBufferTimeoutTimer.Elapsed += new System.Timers.ElapsedEventHandler(ComPortBufferTimerElapsed);
            _comPortBufferTimeoutTimer.AutoReset = true;

            // Matches a non-empty run of characters other than CR and LF, followed by CRLF or a
            // lone CR. A bare LF, such as one arriving after its CR was already consumed, never
            // matches and stays in the buffer until the timeout clears it.
            _packages.Add("package", @"[^\r\n]+((\r\n)|\r)");
            // Optional sign, optional whitespace, digits and an optional comma or dot fraction: on
            // the line "- 12,50 g" it matches "- 12,50", which DataReceived turns into "-12,50".
            _packages.Add("measure", @"([-+])?(\s)*[\d]+([,.][\d]+)?");
        }

        private void ComPortTestTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Elapsed events can still be queued after Enabled is cleared; checking it first drops
            // those, including ticks arriving after Shutdown, and clearing it stops a slow tick
            // from overlapping the next one.
            if(_comPortTestTimer.Enabled )
            {
                _comPortTestTimer.Enabled = false;
                // Locking the timer object serializes the tick with SetConfigParameter and
                // GetMeasureData, which change the timer under the same lock.
                lock (_comPortTestTimer)
                {
                    _logger.Trace("ComPortReconnectTimerElapsed");

                    if (IsActive == true)
                    {
                        if (Connected == true)
                        {
                            /*Port is still open. Test it by trying to read*/

                            _logger.Trace("ComPortDevice Test for still open.");
                            lock (_lockComPort)
                            {
                                try
                                {
                                    // Mono raises no DataReceived, so waiting bytes are handed to
                                    // it here. BytesToRead only throws when the port can no longer
                                    // be used, and closing it then sends the next tick to the
                                    // reopen branch.
                                    if (_comPort.BytesToRead > 0)
                                    {
                                        DataReceived(_comPort, null);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.ErrorException("Test for ComPort", ex);
                                    CloseAndDisposeComPort();
                                }
                            }
                        }
                        else
                        {
                            _logger.Trace("ComPortDevice OpenComPort.");
                            // If the open fails, OpenComPort closes again and Connected stays
                            // false, so this branch retries on every 2 s tick.
                            OpenComPort();
                        }
                        // Returns a 50 ms first tick to the regular period.
                        _comPortTestTimer.Interval = 2000;
                        _comPortTestTimer.Enabled = true;
                    }
                    else
                    {
                        _logger.Trace("ComPortDevice CloseComPort.");
                        // The timer is left disabled here, so an inactive device gets no further
                        // ticks until something re-arms it.
                        CloseAndDisposeComPort();
                    }
                }
            }
        }

        private void ComPortBufferTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Runs 5 s after the last read that left text behind; the unfinished line is
            // discarded, not parsed.
            _comPortBufferTimeoutTimer.Enabled = false;
            lock (_lockComPort)
            {
                _globalBuffer = string.Empty;
            }
        }
        #endregion //public Contructors
        // End of Public Contsructor

        #region additional functionalities

        public void Shutdown()
        {
            lock (_lockComPort)
            {
                // Disabled before closing, so ticks that fire afterwards see Enabled false and
                // return at once.
                _comPortTestTimer.Enabled = false ;
            }
            CloseAndDisposeComPort();
        }

        /// <summary>
        /// Arms the test timer at 50 ms so the port is opened on a timer thread almost at once;
        /// when inactive nothing happens and the port stays closed.
        /// </summary>
        public void Initialize()
        {
            _logger.Trace("ComPortDevice OpenComPort.");

            if (IsActive == true)
            {
                lock (_comPortTestTimer)
                {
                    _comPortTestTimer.Interval = 50;
                    _comPortTestTimer.Enabled = true;
                }
            }
        }

        private void CloseAndDisposeComPort()
        {
            _logger.Trace("CloseAndDisposeComPort");
            // Cleared first, so even if the close below throws, the next test tick takes the
            // reopen branch.
            Connected = false;

            try
            {
                if (_comPort != null)
                {
                    // Detached before closing so the port raises no new events into DataReceived.
                    _comPort.DataReceived -= _serialDataReceivedEventHandler;
                    // SerialPort.BaseStream throws InvalidOperationException when the port is not
                    // open, so for a port that never opened the catch below logs it and _comPort
                    // keeps its reference, with the handler already detached; the next OpenComPort
                    // tries closing it again before replacing it.
                    SafeDisconnect(_comPort, _comPort.BaseStream);
                    _comPort = null;
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("Error CloseAndDisposeComPort {0}", ex.Message);
            }
        }

        private void OpenComPort()
        {
            if (_comPort != null)
            {
                CloseAndDisposeComPort();
            }

            _logger.Trace("ComPortDevice ComPort Opening...");

            // Only take the first setting
            _comPort = new SerialPort();
            // The properties fall back to 9600 baud, RTS off, DTR on, no handshake, one stop bit,
            // 8 data bits and no parity when the stored text won't convert.
            _comPort.PortName = PortName;
            _comPort.BaudRate = BaudRate;
            _comPort.RtsEnable = RtsEnabled;
            _comPort.DtrEnable = DtrEnabled;
            _comPort.WriteTimeout = 1000;
            _comPort.ReadTimeout = 1000;
            // ReadExisting decodes with this ASCII encoding, so bytes above 127 come out as '?'.
            _comPort.Encoding = new ASCIIEncoding();
            _comPort.Handshake = Handshake;
            _comPort.StopBits = Stopbits;
            _comPort.DataBits= Databits;
            _comPort.Parity = Parity;


            // Attached before Open so the handler is in place for the first event.
            _serialDataReceivedEventHandler = new SerialDataReceivedEventHandler(DataReceived);
            _comPort.DataReceived += _serialDataReceivedEventHandler;

            try
            {
                // Exceptions from this call land in the catch below, like those from Open.
                SerialPortFixer.Execute(PortName);

                // A freshly created SerialPort is not open, so this check passes for the instance
                // made above.
                if (!_comPort.IsOpen)
                {
                    _comPort.Open();

                    _logger.Trace("ComPortDevice ComPort Opening Successfull.");

                    Connected = true;
                    // DTR is switched on after a successful open regardless of the DtrEnabled
                    // setting.
                    _comPort.DtrEnable = true;
                }
            }
            catch(Exception ex)
            {
                _logger.Debug("ComPortDevice ComPort failedOpenComPort.", ex);
                // Leaves Connected false, so the next 2 s tick retries the open.
                CloseAndDisposeComPort();

            }
        }

        public string InstanceName
        {
            get
            {
                // Returns element 0 as stored; unlike the typed properties it has no fallback, and
                // the constructor's default is an empty string.
                return parameterList["InstanceName"][0];
            }
            set
            {
                parameterList["InstanceName"] = new string[] { value };
            }
        }

        public Int32 BaudRate
        {
            get {
                try
                {
                    // Convert.ToInt32 throws on text such as "19200bd" or on out-of-range numbers,
                    // and 9600 is returned instead.
                    return Convert.ToInt32(parameterList["BaudRate"][0]);
                }
                catch
                {
                    _logger.Trace("ComPortDevice BaudRate. Couldnt convert to Int.");
                    //Couldnt convert to Int
                }
                return 9600;
            }
            set { parameterList["BaudRate"] = new string[] { value.ToString() }; }
        }

        public Boolean RtsEnabled {
            get {
                try
                {
                    // Convert.ToBoolean accepts "true" or "false" in any case, including the
                    // "True" the setter writes; anything else, such as "1", yields false.
                    return Convert.ToBoolean(parameterList["RtsEnabled"][0]);
                }
                catch
                {
                    _logger.Trace("ComPortDevice RtsEnabled. Couldnt convert to Bool.");
                }
                return false;
            }
            set { parameterList["RtsEnabled"] = new string[] { value.ToString() }; }
        }

        public Boolean DtrEnabled
        {
            get
            {
                try
                {
                    // Same conversion as RtsEnabled, but unreadable text yields true.
                    return Convert.ToBoolean(parameterList["DtrEnabled"][0]);
                }
                catch
                {
                    _logger.Trace("ComPortDevice DtrEnabled. Couldnt convert to Bool.");
                }
                return true;
            }
            set { parameterList["DtrEnabled"] = new string[] { value.ToString() }; }
        }
        
        public Handshake Handshake {
            get {
                try
                {
                    // Enum.Parse is case-sensitive here, so "none" fails and yields
                    // Handshake.None, while "XOnXOff" parses.
                    return (Handshake)Enum.Parse(typeof(Handshake), parameterList["Handshake"][0]);
                }
                catch
                {
                    _logger.Trace("ComPortDevice Handshake. Couldnt convert to Enum.");
                }
                return Handshake.None;
            }
            set { parameterList["Handshake"] = new string[] { value.ToString() }; }
        }

        public StopBits Stopbits
        {
            get
            {
                try
                {
                    // Reads the key "StopBits"; any exception from the lookup or the parse yields
                    // StopBits.One.
                    return (StopBits)Enum.Parse(typeof(StopBits), parameterList["StopBits"][0]);
                }
                catch
                {
                    _logger.Trace("ComPortDevice StopBits. Couldnt convert to Enum.");
                }
                return StopBits.One;
            }
            // Writes the key "StopBits", the one the getter reads.
            set { parameterList["StopBits"] = new string[] { value.ToString() }; }
        }

        public int Databits
        {
            get
            {
                try
                {
                    // Non-numeric text yields 8; a numeric value is returned as stored.
                    return Convert.ToInt32(parameterList["Databits"][0]);
                }
                catch
                {
                    _logger.Trace("ComPortDevice Databits. Couldnt convert to Int.");
                    //Couldnt convert to Int
                }
                return 8;
               }
            set { parameterList["Databits"] = new string[] { value.ToString() }; }
        }

        public Parity Parity
        {
            get
            {
                try
                {
                    return (Parity)Enum.Parse(typeof(Parity), parameterList["Parity"][0]);
                }
                catch
                {
                    _logger.Trace("ComPortDevice Parity. Couldnt convert to Enum.");
                }
                return Parity.None;
            }
            set { parameterList["Parity"] = new string[] { value.ToString() }; }
        }


        public string PortName
        {
            get { return parameterList["PortName"][0]; }
            set { parameterList["PortName"] = new string[] { value }; }
        }

        /// <summary>
        /// Returns true for the three parameters handled here (isActive, baudRate, portName) and
        /// false otherwise. isActive and baudRate match ignoring case; portName must match exactly.
        /// </summary>
        protected override bool SetConfigParameter(ParameterValueUpdate parameterValueUpdate)
        {
            String parameter = parameterValueUpdate.Parameter;
            String[] valueArr = parameterValueUpdate.Value;

            _logger.Trace("ComPortDevice SetConfigParameter. ({0})", parameterValueUpdate);

            if (parameter.Equals("isActive", StringComparison.OrdinalIgnoreCase))
            {
                // Acts on IsActive as it already stands; valueArr is not read in this branch.
                if (IsActive == true)
                {
                    _logger.Trace("ComPortDevice OpenComPort.");
                    lock (_comPortTestTimer)
                    {
                        // A 50 ms interval makes the first tick open the port almost immediately.
                        _comPortTestTimer.Interval = 50;
                        _comPortTestTimer.Enabled = true;
                    }
                }
                else
                {
                    _logger.Trace("ComPortDevice CloseComPort.");
                    // Disables the test timer and closes the port.
                    Shutdown();
                }
                return true;
            }
            else if (parameter.Equals("baudRate", StringComparison.OrdinalIgnoreCase))
            {
                // An open port must be closed first, because the rate only takes effect when
                // OpenComPort builds a new SerialPort.
                if (_comPort != null && _comPort.IsOpen == true)
                {
                    lock (_comPortTestTimer)
                    {
                        _logger.Trace("ComPortDevice SetBaudRate: Close comport to change BaudRate.");
                        CloseAndDisposeComPort();
                        try
                        {
                            // A null, empty or non-numeric value throws, and InvalidValueException
                            // then carries the unchanged current rate.
                            BaudRate = Convert.ToInt32(valueArr[0]);
                            _comPortTestTimer.Interval = 50;
                            // The quick tick reopens with the new rate if the device is active; if
                            // not, that tick only closes and leaves the timer off.
                            _comPortTestTimer.Enabled = true;
                        }
                        catch
                        {
                            _logger.Warn("ComPortDevice Couldnt set Baud.", PortName, parameter, valueArr);
                            throw new InvalidValueException(BaudRate.ToString(), parameter, valueArr);
                        }
                    }
                }
                else
                {
                    _logger.Trace("ComPortDevice SetBaudRate.");
                    try
                    {
                        BaudRate = Convert.ToInt32(valueArr[0]);
                        // Armed even when the port was closed, so an active device connects with
                        // the new rate within about 50 ms.
                        _comPortTestTimer.Interval = 50;
                        _comPortTestTimer.Enabled = true;
                    }
                    catch
                    {
                        _logger.Warn("ComPortDevice Couldnt set Baud.", PortName, parameter, valueArr);
                        throw new InvalidValueException(BaudRate.ToString(), parameter, valueArr);
                    }
                }
                return true;
            }
            else if (parameter.Equals("portName"))
            {
                // Unlike baudRate, this branch does not arm the timer; a running test timer finds
                // Connected false on its next 2 s tick and opens the new port.
                if (_comPort != null && _comPort.IsOpen == true) //SerialPort is open.
                {
                    lock (_comPortTestTimer)
                    {
                        _logger.Trace("ComPortDevice SetPort: Close comport to change BaudRate.");
                        CloseAndDisposeComPort();

                        try
                        {
                            // Throws when valueArr is null or empty; the exception then reports
                            // the previous name.
                            PortName = valueArr[0];
                        }
                        catch
                        {
                            _logger.Warn("ComPortDevice Couldnt set Port.", PortName, parameter, valueArr);
                            throw new InvalidValueException(PortName, parameter, valueArr);
                        }
                    }
                }
                else
                {
                    _logger.Trace("ComPortDevice SetPort.");
                    try
                    {
                        PortName = valueArr[0];
                    }
                    catch
                    {
                        _logger.Warn("ComPortDevice Couldnt set Port.", PortName, parameter, valueArr);
                        throw new InvalidValueException(PortName, parameter, valueArr);
                    }
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// This runs on a SerialPort worker thread or, for bytes the port test finds waiting, on the
        /// test timer's. The lock serializes it with writes, the port test and the buffer clearing.
        /// </summary>
        public void DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            _logger.Trace("ComPortDevice DataReceived. sender = {0}, Event = {1}. ", sender, e);

            lock (_lockComPort)
            {
                String receivedCurPortData = String.Empty;
                try
                {
                    // Returns whatever bytes are buffered, decoded as ASCII, without waiting; a
                    // null or closed port throws into the catch.
                    receivedCurPortData = _comPort.ReadExisting();
                }
                catch (Exception ex)
                {
                    CloseAndDisposeComPort();
                    // Start re-enables the test timer with its current interval, so the reopen is
                    // left to that tick.
                    _comPortTestTimer.Start();
                    _logger.ErrorException("Error ReadExisting", ex);
                    return;
                }

                // Show all the incoming data in the port's buffer
                _logger.Trace("ComPortData Received: {0}", receivedCurPortData);
                // Appended rather than parsed alone, because one line can arrive split across
                // several reads.
                _globalBuffer = _globalBuffer + receivedCurPortData;

                //Packagesuche
                String packagePattern = _packages["package"];
                Match m = Regex.Match(_globalBuffer, packagePattern);
                int removedLength = 0;

                // Example: buffer "12.5\r\n-3\rab" gives the match "12.5\r\n", then "-3\r"; both
                // fire a measure, and "ab" stays for the next read.
                while (m.Success)
                {
                    // Each non-package pattern is tried once on the line, so "1 2\r" fires only
                    // "1", and a line without digits is removed without an event.
                    foreach (KeyValuePair<String, String> item in _packages)
                    {
                        if (item.Key.Equals("package") == false)
                        {
                            Match m2 = Regex.Match(m.Value, item.Value);

                            if (m2.Success == true)
                            {
                                _logger.Trace("ComPortData Measure: {0}, PackageType: {1}", m2.Value, item.Key);
                                // Only spaces are removed; a tab matched by \s stays, and the
                                // comma or dot is passed on as received.
                                String measure = m2.Value.Replace(" ", String.Empty);
                                InputBase.FireNewMeasureDataEvent(SerialNumber, measure);
                            }
                        }
                    }

                    // Match indices refer to the buffer before the first removal.
                    _globalBuffer = _globalBuffer.Remove(m.Index - removedLength, m.Value.Length);
                    // Example: after the first 6-character line is removed, the next match at
                    // original index 6 is removed at 6 - 6 = 0.
                    removedLength += m.Value.Length;
                    // NextMatch keeps scanning the original input held by the Match, not the
                    // shortened _globalBuffer.
                    m = m.NextMatch();
                }

                if (_globalBuffer.Equals(String.Empty) == false)
                {
                    // Stop then Start restarts the 5 s countdown; when the buffer ends up empty
                    // the timer is left as it is.
                    _comPortBufferTimeoutTimer.Stop();
                    _comPortBufferTimeoutTimer.Start();
                }
                else
                {
                    _logger.Trace("ComPortDevice Buffer is now Empty.");
                }
            }
        } //End of DataReceived

        /// <summary>
        /// Requests a reading; the reply is not read here but arrives through DataReceived. Nothing
        /// is sent while inactive.
        /// </summary>
        public void GetMeasureData()
        {
            _logger.Trace("ComPortDevice GetMeasureData");
            
            if (IsActive == true)
            {
                // The timer lock is taken first, in the test tick's order, since a failed write
                // restarts the timer.
                lock (_comPortTestTimer)
                lock (_lockComPort)
                {
                    try
                    {
                        // Sent with the port's ASCII encoding under a 1000 ms WriteTimeout.
                        _comPort.Write("P\r");
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorException(ex);
                        // A null port, a closed port or a write timeout all end here; the port is
                        // closed and a tick 50 ms later reopens it if the device is still active.
                        CloseAndDisposeComPort();

                        // Monitor locks are reentrant, so taking the timer lock again inside the
                        // outer one does not block.
                        lock (_comPortTestTimer)
                        {
                            _comPortTestTimer.Interval = 50;
                            _comPortTestTimer.Enabled = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops the stream's event loop, then closes the stream and then the port, each in its own
        /// try so a failure in one still lets the next run.
        /// </summary>
        private static void SafeDisconnect(SerialPort port, System.IO.Stream internalSerialStream)
        {
            
            // The finalizers of the port and the stream are suppressed, so cleanup happens only
            // through the explicit calls below.
            GC.SuppressFinalize(port);
            GC.SuppressFinalize(internalSerialStream);

            // Work around .NET bug where waitCommEventWaitHandle mis-uses ManualResetEvent instead of AutoResetEvent
            // Details at https://connect.microsoft.com/VisualStudio/feedback/details/755631/serialport-but-not-safe-for-use-in-using-block
            ShutdownEventLoopHandler(internalSerialStream);

            try {
              _logger.Debug("Disposing internal serial stream");
              internalSerialStream.Close();
            } catch(Exception ex) {
              _logger.Debug("{0}", ex);
            }

            try {
              _logger.Debug("Disposing serial port");
              port.Close();
            } catch(Exception ex) {
              _logger.Debug("{0}", ex);
            }
        } // End of SafeDisconnect


        /// <summary>
        /// Looks up private fields of the runtime's serial stream by name through reflection; when
        /// any is not found, it logs and returns without waiting, and disposal continues.
        /// </summary>
        private static void ShutdownEventLoopHandler(System.IO.Stream internalSerialStream)
        {
            /*
             * This code is a complete albeit very invasive hack to partially fix a bug in the .NET SerialPort implementation.
             * The method we are attempting to shutdown is internal, so we have to use late bound reflection to access the object.
             * The serious, nasty hacking required here is so that we can change an internal flag and crack open the internal
             * ManualResetEvent waitCommEventWaitHandle. Here, our options are to either set waitCommEventWaitHandle or dispose of
             * it, both of which are far more drastic and in the case of set, incorrect, solutions than merely abusing reflection.
             *
             * Another "SAFE" method, such as calling serialPort.Write, would be another way to deal with this, but, is dangerous
             * and fragile code since if the WaitHandleAndFlags wakes up and continues processing, instead of the event loop being
             * shut down, it could result in a NullPointerException in the .NET SerialPort class, which would then crash the
             * application. Therefore, invasive, flawed as it may be, is about the only possible way to handle this problem.
             */
            try
            {
               _logger.Debug("Working around .NET SerialPort class Dispose bug");

                // Find the hidden eventRunner field in the internal serial stream
                FieldInfo eventRunnerField = internalSerialStream.GetType().GetField("eventRunner", BindingFlags.NonPublic | BindingFlags.Instance);

                // A null result means this stream type has no such field.
                if (eventRunnerField == null)
                {
                   _logger.Debug("Unable to find EventLoopRunner field. SerialPort workaround failure. Application may crash after disposing SerialPort unless .NET 1.1 unhandled exception policy is enabled from the application's config file.");
                    return;
                }

                object eventRunner = eventRunnerField.GetValue(internalSerialStream);
                // If eventRunner itself is null, GetType throws and the outer catch logs it.
                Type eventRunnerType = eventRunner.GetType();
                FieldInfo endEventLoopField = eventRunnerType.GetField("endEventLoop", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo eventLoopEndedSignalField = eventRunnerType.GetField("eventLoopEndedSignal", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo waitCommEventWaitHandleField = eventRunnerType.GetField("waitCommEventWaitHandle", BindingFlags.Instance | BindingFlags.NonPublic);

                if (endEventLoopField == null || eventLoopEndedSignalField == null || waitCommEventWaitHandleField == null)
                {
                   _logger.Debug("Unable to find the EventLoopRunner internal wait handle or loop signal fields. SerialPort workaround failure. Application may crash after disposing SerialPort unless .NET 1.1 unhandled exception policy is enabled from the application's config file.");
                    return;
                }

               _logger.Debug("Waiting for the SerialPort internal EventLoopRunner thread to finish...");

                // set the endEventLoop flag in the EventLoopRunner object and set the manual reset waitHandle so it picks up our change
                WaitHandle eventLoopEndedSyncObj = (WaitHandle)eventLoopEndedSignalField.GetValue(eventRunner);
                // The cast throws InvalidCastException if the field holds another WaitHandle type,
                // which the outer catch also logs.
                ManualResetEvent waitCommEventWaitHandle = (ManualResetEvent)waitCommEventWaitHandleField.GetValue(eventRunner);
                // The flag is set before signalling, so the loop sees it as soon as it wakes.
                endEventLoopField.SetValue(eventRunner, true);

                // Sets the handle, then waits up to 2 s for the loop-ended signal and repeats;
                // there is no overall limit, so the call returns only once that signal arrives.
                do
                {
                    waitCommEventWaitHandle.Set();
                }
                while (!eventLoopEndedSyncObj.WaitOne(2000));

               _logger.Debug("Wait completed. Now it is safe to continue disposal.");
            }
            catch (Exception e)
            {
                _logger.Error("SerialPort workaround failure. Application may crash after disposing SerialPort unless .NET 1.1 unhandled exception policy is enabled from the application's config file: " + e.Message);
                _logger.Debug("{0}", e);
            }
        } // End of ShutdownEventLoopHandler

        #endregion
        // End of additional functionalities

        #region Required base class Implmentations
        protected override void OnResponseData(EventResponseData e)
        {
            // Response data is ignored; readings reach the application through DataReceived.
            _logger.Warn("ComPortInputDevice OnResponseData nicht implementiert.");
        }

        protected override void RequestMeasurement()
        {
            _logger.Trace("ComPortInputDevice RequestMeasurement");

            // Sends the request only; the measurement itself is raised later from DataReceived.
            GetMeasureData();
        }
        

        #endregion
        // End of Required base class

    }
}
