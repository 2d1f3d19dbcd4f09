/*
 * Drives one infra-DAT receiver on an FTDI serial adapter through a text command protocol.
 * ConnectReceiver opens the adapter, starts a background reader that splits incoming ASCII into
 * carriage-return lines, and sends KE to begin a configuration handshake. IncomingData then
 * advances the ReceiverState machine reply by reply. _inMeasurement is reset while a handshake
 * runs and set again when it ends or the port shuts down, so channel changes and sender search
 * wait for it. In Measurement state, lines led by an 8-character sender id become measurement
 * events or, in search mode, new devices, while a 3 s probe detects a removed adapter.
 */
using System;
using System.Collections.Generic;
using Telvatec.Common.Serial;
using System.ComponentModel;
using System.Text;
using Telvatec.Mdm.Interface;
using System.Threading;
using FTD2XX_NET;
using System.Timers;
using Telvatec.Common.Logging;

namespace Telvatec.Mdm.Plugins
{
    public class InfraDatProReceiver : InputBase
    {
        static Logger _logger = LogManager.GetLogger();
        /// <summary>
        /// Static, so one lock serialises line handling and channel changes across every receiver
        /// instance, not only this one.
        /// </summary>
        static object _lockReceiver = new object();

        /// <summary>
        /// Keeps writes from the reader thread, timers and callers from interleaving on the port.
        /// </summary>
        private object _writeFTDILock = new object();

        /// <summary>
        /// Pause in ms before sending a command in reply to the receiver.
        /// </summary>
        private const int SEND_COMMAND_DELAY = 100;

        private FTDI _ftdiDevice;
        private FtdiReceiver.FTDIDevice _infraDatReceiver;

        /// <summary>
        /// Signalled by the FTDI driver when a byte arrives; the reader waits on it and resets it.
        /// </summary>
        private ManualResetEvent _eventHandle;
        /// <summary>
        /// Set by RequestMeasurement to let RequestMeasurements skip its 700 ms wait before the
        /// next request.
        /// </summary>
        private ManualResetEvent _handleForRequest;
        /// <summary>
        /// Set when no handshake is running and reset while one is; SetReceiverChannel and
        /// SetSenderChannel wait on it before starting another.
        /// </summary>
        private ManualResetEvent _inMeasurement;
        private BackgroundWorker _worker;

        private System.Timers.Timer _receiverTimoutTimer;
        private System.Timers.Timer _testReceiverTimer;
        /// <summary>
        /// Radio channel as a decimal number; it is sent as two hex digits, so the default 54 goes
        /// out as "36".
        /// </summary>
        private int _channel;

        /// <summary>
        /// Measurement is normal operation; the other states select how IncomingData answers
        /// replies to a running handshake.
        /// </summary>
        enum ReceiverState { Measurement, ReadConfig, SetChannel, NewSenderSetRC, NewSenderSet };
        private ReceiverState _receiverState;

        public InfraDatProReceiver(IInputPlugin input, string id, FtdiReceiver.FTDIDevice Receiver)
            : base(input, id, true)
        {
            _receiverTimoutTimer = new System.Timers.Timer(1500);
            _receiverTimoutTimer.AutoReset = false;
            _receiverTimoutTimer.Elapsed += _receiverTimoutTimer_Elapsed;

            _testReceiverTimer = new System.Timers.Timer(3000);
            _testReceiverTimer.Elapsed += TestReceiverTimer_Elapsed;

            Name = "infra-DAT Pro";

            parameterList.Add("channel", new string[] { "54" });
            _channel = 54;

            parameterList.Add("id", new string[] { "" });

            _ftdiDevice = new FTDI();
            // Starts in error, so the port is opened only after the plugin clears HasError and
            // calls InitializeInput.
            HasError = true;
            _infraDatReceiver = Receiver;

            _handleForRequest = new ManualResetEvent(false);
            _inMeasurement = new ManualResetEvent(false);
        }

        /// <summary>
        /// Every 3 s while connected, a zero-length read probes the adapter, and a failing status
        /// or exception is treated as the adapter being gone. The Enabled check skips an elapse
        /// raised after ShutDownInput disabled the timer.
        /// </summary>
        private void TestReceiverTimer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            if (_testReceiverTimer.Enabled)
            {
                _logger.Trace("TestReceiverTimerElapsed");
                try
                {
                    uint numberOfBytesRead = 0;
                    byte[] buffer = new byte[1];
                    FTDI.FT_STATUS ftStatus = _ftdiDevice.Read(buffer, 0, ref numberOfBytesRead);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        _logger.Info("Error while testing connection to receiver");
                        ReceiverLost();
                    }
                }
                catch (Exception exception)
                {
                    _logger.InfoException(exception, "Error while testing connection to receiver");
                    ReceiverLost();
                }
            }
        }

        // wenn Gerät entfernt wird
        private void ReceiverLost()
        {
            // Closes the port and marks the receiver in error, so FindReceiver re-initialises it
            // if its adapter returns. An active receiver with no stored senders is also removed
            // from the plugin, matching what SaveReceivers would drop; FindReceiver adds it anew
            // when found.
            _logger.Trace("ReceiverLost");
            ShutDownInput();
            HasError = true;
            if (StoredDevices.Count == 0 && IsActive)
            {
                ParentPlugin.Inputs.Remove(this.Id);
                (ParentPlugin as InfraDatProPlugin).UpdateInputs();
            }
        }

        protected override void RemovedDevice(DeviceBase device)
        {
        }

        public override void SendManualInput(string inputValue)
        {
        }

        protected override void AddedDevice(string seriennummer)
        {
        }

        /// <summary>
        /// Sends one request per stored sender with the LED status as two digits, so a status of 3
        /// is sent as "03". Before each send it waits up to 700 ms unless RequestMeasurement has
        /// set the handle, so N senders take up to about N×700 ms.
        /// </summary>
        public override void RequestMeasurements(EventResponseData.responseMode ledStatus)
        {
            foreach (MeasurementDevice device in StoredDevices.Values)
            {
                if (_handleForRequest.WaitOne(700))
                {
                    _handleForRequest.Reset();
                }
                SendData("R " + device.SerialNumber + " " + ((int)ledStatus).ToString("00") + " \r");
            }
        }

        /// <summary>
        /// Always sends status 00, then sets the handle so a running RequestMeasurements loop sends
        /// its next request without waiting.
        /// </summary>
        public void RequestMeasurement(InfraDatProDevice device)
        {
            SendData("R " + device.SerialNumber + " 00 \r");
            _handleForRequest.Set();
        }

        /// <summary>
        /// Returns true for the three names it handles and false for any other.
        /// </summary>
        protected override bool SetConfigParameter(string parameter, string[] value)
        {
            if (parameter.Equals("searchAndConfigure", StringComparison.OrdinalIgnoreCase))
            {
                SetSenderChannel();
                return true;
            }
            if (parameter.Equals("cancelSearchAndConfigure", StringComparison.OrdinalIgnoreCase))
            {
                CancelSearchAndConfigure();
                return true;
            }

            if (parameter.Equals("channel", StringComparison.OrdinalIgnoreCase))
            {
                SetReceiverChannel(value[0]);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Closing the port also ends the reader loop, which checks IsOpen. Setting _inMeasurement
        /// releases any caller waiting for a handshake that the closed port can no longer finish.
        /// </summary>
        public override void ShutDownInput()
        {
            _testReceiverTimer.Enabled = false;
            if (_ftdiDevice.IsOpen)
                _ftdiDevice.Close();
            _receiverState = ReceiverState.Measurement;
            _logger.Debug("Free resetEvent for other threads to continue requesting receiver");
            _inMeasurement.Set();
        }

        /// <summary>
        /// Skipped while a ReadConfig handshake is in progress, so repeated calls do not reopen the
        /// port mid-handshake.
        /// </summary>
        public override void InitializeInput()
        {
            if (!HasError)
            {
                if (_receiverState != ReceiverState.ReadConfig && IsActive)
                {
                    ConnectReceiver();
                }
            }
        }

        /// <summary>
        /// Starts the handshake with KE. IncomingData answers OK with GET, records FQ and ID,
        /// answers RM with EKO, and ends on EK3 by clearing HasError and setting _inMeasurement.
        /// </summary>
        public void ConnectReceiver()
        {
            _inMeasurement.Reset();
            _logger.Debug("Block all other Requests to Receiver");
            _receiverState = ReceiverState.ReadConfig;
            if (_ftdiDevice.IsOpen)
            {
                _ftdiDevice.Close();
            }

            // On failure the handshake is abandoned: state and _inMeasurement are restored before
            // ReceiverLost closes up and flags the error.
            FTDI.FT_STATUS ftStatus = _ftdiDevice.OpenBySerialNumber(_infraDatReceiver.FTDISerialNumber);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                _logger.Warn("Problem OpeningBySerialNumber: {0}", ftStatus);
                _receiverState = ReceiverState.Measurement;
                _logger.Debug("Free resetEvent for other threads to continue requesting receiver");
                _inMeasurement.Set();
                ReceiverLost();
                return;
            }

            // Line settings are 4800 baud, 8 data bits, 1 stop bit, no parity and no flow control,
            // with DTR raised.
            ftStatus = _ftdiDevice.SetDTR(true);
            ftStatus = _ftdiDevice.SetFlowControl(0x0000, 0x00, 0x00);
            ftStatus = _ftdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
            ftStatus = _ftdiDevice.SetBaudRate(4800);

            _eventHandle = new ManualResetEvent(false);
            // Must be registered before the reader starts, because the reader waits on this
            // handle.
            ftStatus = _ftdiDevice.SetEventNotification(FTDI.FT_EVENTS.FT_EVENT_RXCHAR, _eventHandle);

            _worker = new BackgroundWorker();
            _worker.DoWork += Worker_DoWork;
            
            _worker.RunWorkerAsync();

            _testReceiverTimer.Enabled = true;

            // The reader is already running here, so the reply to KE is not missed.
            Thread.Sleep(SEND_COMMAND_DELAY);
            SendData("KE\r");

            _logger.Debug("Receiver {0} connected", Id);
        }

        /// <summary>
        /// Runs until the port closes, waking at least every 200 ms to check IsOpen. Bytes are
        /// appended to a carry-over buffer, each complete line before a carriage return goes to
        /// IncomingData, and the unfinished tail is kept for the next read. Example: "AB\rCD"
        /// delivers "AB" and keeps "CD", while "AB\r" delivers "AB" and leaves the buffer empty.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            uint numBytesAvailable = 0;

            uint numBytesRead = 0;

            string buffer = "";
            while (_ftdiDevice.IsOpen)
            {
                if (_eventHandle.WaitOne(200))
                {
                    _eventHandle.Reset();

                    // Drains everything available before waiting on the event again.
                    while (_ftdiDevice.GetRxBytesAvailable(ref numBytesAvailable) == FTDI.FT_STATUS.FT_OK)
                    {
                        if (numBytesAvailable == 0)
                            break;

                        byte[] dataBuffer = new byte[numBytesAvailable];

                        FTDI.FT_STATUS ftStatus = _ftdiDevice.Read(dataBuffer, numBytesAvailable, ref numBytesRead);
                        if (ftStatus == FTDI.FT_STATUS.FT_OK)
                        {
                            if (numBytesAvailable != numBytesRead)
                            {
                                _logger.Error("Data length error in infra-Dat Receiver {0}", Id);
                            }

                            ASCIIEncoding enc = new ASCIIEncoding();
                            buffer += enc.GetString(dataBuffer);

                            //retouren
                            var splittedData = buffer.Split('\r');
                            if (splittedData.Length > 1)
                            {
                                for (int i = 0; i < splittedData.Length-1; i++)
                                {
                                    IncomingData(splittedData[i]);
                                }
                                buffer = splittedData[splittedData.Length - 1];
                            }
                        }
                        else
                        {
                            _logger.Warn("Problem while reading from FTDI: {0}", ftStatus);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the reader thread. The current state decides how a line is handled, mostly by
        /// its first comma-separated field, and replies not listed for that state are ignored.
        /// </summary>
        private void IncomingData(string data)
        {
            _logger.Trace("incoming Data {0} in {1}",data, Id);
            lock (_lockReceiver)
            {
                string[] dataContent = data.Split(',');
                switch (_receiverState)
                {
                    case ReceiverState.ReadConfig:
                        switch (dataContent[0])
                        {
                            case "OK":
                                SendData("GET\r");
                                break;
                            case "FQ":
                                // The channel arrives as hex, so "FQ,36" sets 54.
                                _channel = int.Parse(dataContent[1], System.Globalization.NumberStyles.AllowHexSpecifier);
                                parameterList["channel"][0] = _channel.ToString();
                                FireupdatedConfigDataEvent("channel", parameterList["channel"]);
                                break;
                            case "ID":
                                parameterList["id"][0] = dataContent[1];
                                FireupdatedConfigDataEvent("id", parameterList["id"]);
                                break;
                            case "RM":
                                Thread.Sleep(SEND_COMMAND_DELAY);
                                SendData("EKO\r");
                                break;
                            case "EK3":
                                _receiverState = ReceiverState.Measurement;
                                HasError = false;
                                _logger.Debug("Free resetEvent for other threads to continue requesting receiver");
                                _inMeasurement.Set();
                                break;
                            case "ERROR":
                                SendData("GET\r");
                                break;
                        }
                        break;
                    case ReceiverState.SetChannel:
                        switch (dataContent[0])
                        {
                            case "OK":
                                Thread.Sleep(SEND_COMMAND_DELAY);
                                SendData(String.Format("SFQ,{0:X2}\r",_channel));
                                break;
                            case "FQ":
                                Thread.Sleep(SEND_COMMAND_DELAY);
                                SendData("EKO\r");
                                break;
                            case "EK3":
                                _receiverState = ReceiverState.Measurement;
                                _logger.Debug("Free resetEvent for other threads to continue requesting receiver");
                                _inMeasurement.Set();
                                break;
                        }
                        break;
                    // Sender search moves the receiver to the fixed channel 54 (hex 36), and at
                    // EK3 switches to NewSenderSet, which handles KONFIG lines.
                    case ReceiverState.NewSenderSetRC:
                        switch (dataContent[0])
                        {
                            case "OK":
                                Thread.Sleep(SEND_COMMAND_DELAY);
                                SendData("SFQ,36\r");
                                break;
                                case "FQ":
                                Thread.Sleep(SEND_COMMAND_DELAY);
                                SendData("EKO\r");
                                break;
                            case "EK3":
                                _receiverState = ReceiverState.NewSenderSet;
                                break;
                        }
                        break;
                    // A KONFIG line is acknowledged with OK and its first 8 characters are taken
                    // as the sender id. A sender that is already new or stored still gets the OK
                    // but is not added again.
                    case ReceiverState.NewSenderSet:
                        if (data.Contains("KONFIG"))
                        {
                            Thread.Sleep(SEND_COMMAND_DELAY);
                            SendData("OK\r");
                            string id = data.Substring(0, 8);
                            if (NewDevices.ContainsKey(id) || StoredDevices.ContainsKey(id))
                                break;
                            InfraDatProDevice device = new InfraDatProDevice(this,id);
                            device.DeviceType = "infra-DAT";
                            device.Name = "infra-DAT " + id;
                            device.IsActive = true;

                            NewDevices.Add(id,device);
                            FireupdatedConfigDataEvent("newDevices", new string[] { });
                        }
                        else
                        {
                            if (dataContent[0].Equals("OK"))
                            {
                                Thread.Sleep(SEND_COMMAND_DELAY);
                                SendData(String.Format("SFQ,{0:X2}\r", _channel));
                            }
                            else if (dataContent[0].Equals("EK2"))
                            {
                                _receiverState = ReceiverState.NewSenderSet;
                            }
                        }
                        break;
                    case ReceiverState.Measurement:
                        // A measurement line has an 8-character sender id, a space at index 8 and
                        // the value after it; "12345678 abc" gives id "12345678" and value "abc".
                        // Lines from unknown senders are dropped outside search mode.
                        if (data.IndexOf(" ") == 8)
                        {
                            string id = data.Substring(0, 8);
                            if (StoredDevices.ContainsKey(id))
                            {
                                FireNewMeasureDataEvent(id, data.Substring(9));
                                ((InfraDatProDevice)StoredDevices[id]).SetConnected();
                            }
                            else if (IsInSearchMode && !NewDevices.ContainsKey(id))
                            {
                                InfraDatProDevice device = new InfraDatProDevice(this, id);
                                device.DeviceType = "infra-DAT";
                                device.Name = "infra-DAT " + id;
                                device.IsActive = true;

                                NewDevices.Add(id, device);
                                FireupdatedConfigDataEvent("newDevices", new string[] { });
                            }
                        }
                        break;
                }
            }
        }

        void _receiverTimoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            switch (_receiverState)
            {
                case ReceiverState.Measurement:
                    break;
                case ReceiverState.ReadConfig:
                    SendData("EKO\r");
                    break;
                case ReceiverState.SetChannel:
                    break;
                case ReceiverState.NewSenderSetRC:
                    break;
                case ReceiverState.NewSenderSet:
                    break;
                default:
                    break;
            }
        }

        public void SendData(string data)
        {
            lock (_writeFTDILock) 
            {
                _logger.Debug("SendData {0} from {1}", data, Id);

                uint numBytesWritten = 0;
                int numBytesToWrite = data.Length;

                _ftdiDevice.Write(data, numBytesToWrite, ref numBytesWritten);
            }
        }

        private void SetReceiverChannel(string sChannel)
        {
            // Waits up to 3 seconds for any running handshake to finish, outside the lock, which
            // the reader needs to end it; if it does not, the change is dropped and logged.
            _inMeasurement.WaitOne(3000);
            lock (_lockReceiver) 
            {
                // Zero-timeout check: proceeds only if _inMeasurement is set now, while the lock
                // is held.
                if (_inMeasurement.WaitOne(0))
                {
                    int channel = int.Parse(sChannel);
                    // Accepts 1 to 69, so "0" or "70" is only logged. An accepted channel is sent
                    // as SFQ with two hex digits once the receiver answers KE. The stored senders
                    // are cleared and a deviceList update is fired.
                    if (0 < channel && channel < 70)
                    {
                        parameterList["channel"][0] = sChannel;
                        _channel = channel;
                        _inMeasurement.Reset();
                        _logger.Debug("Block all other Requests to Receiver");
                        _receiverState = ReceiverState.SetChannel;
                        SendData("KE\r");
                        StoredDevices.Clear();
                        FireupdatedConfigDataEvent("deviceList", new string[] { });
                    }
                    else
                        _logger.Warn("Channel out of Range");
                }
                else
                {
                    _logger.Error("Problem while setting receiverChannel: State= {0}", _receiverState.ToString());
                }
            }
        }

        private void SetSenderChannel()
        {
            // Waits outside the lock, which the reader needs to end a running handshake.
            _inMeasurement.WaitOne(3000);
            lock (_lockReceiver) 
            {
                // Starts the search handshake only if no other handshake is running.
                // _inMeasurement then stays reset through NewSenderSet until the SetChannel
                // handshake from CancelSearchAndConfigure reaches EK3.
                if (_inMeasurement.WaitOne(0))
                {
                    _inMeasurement.Reset();
                    _logger.Debug("Block all other Requests to Receiver");
                    _receiverState = ReceiverState.NewSenderSetRC;
                    SendData("KE\r");
                }
                else
                {
                    _logger.Error("Error while setting channel on sender: State = {0}", _receiverState);
                }
            }
        }

        /// <summary>
        /// Leaves search mode by running the SetChannel handshake, which puts the receiver back on
        /// _channel and sets _inMeasurement at EK3. Does nothing in any other state.
        /// </summary>
        private void CancelSearchAndConfigure()
        {
            lock (_lockReceiver) 
            {
                if (_receiverState == ReceiverState.NewSenderSet || _receiverState == ReceiverState.NewSenderSetRC)
                {
                    _receiverState = ReceiverState.SetChannel;
                    SendData("KE\r");
                }
            }
        }
    }
}
