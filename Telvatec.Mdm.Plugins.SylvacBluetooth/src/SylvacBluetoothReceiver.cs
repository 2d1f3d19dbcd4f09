/*
 * Manages one Bluetooth dongle through the wrapper. It scans for instruments, lists unknown ones
 * as new devices in search mode, connects stored active ones otherwise, and routes incoming data
 * to the stored devices. StartScanning sets the Scanning state and hands the receiver to the
 * plugin's ScanStarter. StartScan starts a wrapper scan, and either the ScanStop event or a 5 s
 * timeout ends it through FinishScan, which notifies ScanFinished. While the state is Scanning,
 * each finished scan immediately requests the next one. A connect moves the state to
 * ConnectingDevice until the connect succeeds or fails, and then scanning resumes. Scan-related
 * events are matched to this dongle by its unique id, and instrument events are matched by looking
 * up the stored device by serial number.
 */
using System;
using Telvatec.Common.Logging;
using Telvatec.Mdm.Interface;
using System.Diagnostics;
using System.Globalization;
using System.Timers;

namespace Telvatec.Mdm.Plugins
{
    public class SylvacBluetoothReceiver : InputBase
    {
        #region Enum

        /// <summary>
        /// Scanning means a new scan is requested whenever one ends. ConnectingDevice blocks
        /// further ConnectDevice calls and stops ScanStop from finishing the scan. Idle means
        /// neither applies.
        /// </summary>
        private enum State
        {
            Idle,
            ConnectingDevice,
            Scanning,
        }

        #endregion

        #region private members

        private State _state;

        /// <summary>
        /// The dongle's deviceNumber selects it in most wrapper calls and its uniqueId filters
        /// wrapper events. It is passed by ref to SendCommand and Disconnect.
        /// </summary>
        internal SylvacDllWrapper _sylvacWrapper;
        internal DeviceInfo _dongle;

        /// <summary>
        /// True only between StartScan and FinishScan. SylvacWrapperFoundInstrument ignores events
        /// while it is false.
        /// </summary>
        private bool _isScanning;
        /// <summary>
        /// One-shot 5000 ms guard that ends a scan if the wrapper never reports ScanStop. It is
        /// enabled by StartScan and disabled by ScanStop.
        /// </summary>
        private Timer _scanningTimeout;
        /// <summary>
        /// Reset by StartScan and set by ScanStop for this dongle. The timeout handler acts only
        /// while it is still false.
        /// </summary>
        private bool _scanStop;
        private bool _scanFinished;

        private static Logger _logger = LogManager.GetLogger();

        #endregion

        #region Constructor

        /// <summary>
        /// Invoked by FinishScan inside the lock, with this receiver as the argument.
        /// </summary>
        public Action<SylvacBluetoothReceiver> ScanFinished { get; internal set; }

        /// <summary>
        /// Several handlers subscribe to one wrapper, so each handler filters by dongle id or
        /// stored serial number. Disconnected and DesiredDisconnected share a single handler.
        /// </summary>
        public SylvacBluetoothReceiver(SylvacBluetoothPlugin inputPlugin, string id, SylvacDllWrapper sylvacWrapper,
            DeviceInfo dongle)
            : base(inputPlugin, id, true)
        {
            Name = "Sylvac Bluetooth";
            _state = State.Idle;

            _dongle = dongle;

            this._sylvacWrapper = sylvacWrapper;
            this._sylvacWrapper.FoundInstrument += SylvacWrapperFoundInstrument;
            this._sylvacWrapper.ConnectSuccess += SylvacWrapperConnectSuccess;
            this._sylvacWrapper.ConnectFail += SylvacWrapperConnectFail;
            this._sylvacWrapper.Disconnected += SylvacWrapperDisconnect;
            this._sylvacWrapper.DesiredDisconnected += SylvacWrapperDisconnect;
            this._sylvacWrapper.DataMessage += SylvacWrapperDataMessage;
            this._sylvacWrapper.ScanStop += SylvacWrapperScanStop;
            this._sylvacWrapper.ScanStart += SylvacWrapperScanStart;
            this._sylvacWrapper.Error += SylvacWrapperError;
            this._sylvacWrapper.InfoMessage += _sylvacWrapper_InfoMessage;

            // AutoReset is false, so each StartScan arms exactly one elapse.
            this._scanningTimeout = new Timer {Interval = 5000};
            this._scanningTimeout.Elapsed += ScanningTimeoutElapsed;
            this._scanningTimeout.AutoReset = false;

            UpdatedDeviceConfigEvent += UpdatedDeviceConfig;
            SearchModeChangedEvent += SylvacSearchModeChangedEvent;

            IsActive = true;

        }

        #endregion

        /// <summary>
        /// This lock is static, so StartScan, FinishScan and found-instrument handling are
        /// serialized across every receiver instance, not just this one.
        /// </summary>
        private static object _lockFoundInstrument = new object();
        private static object _lockScan = new object();

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread 5 s after StartScan if
        /// ScanStop has not arrived. The handler stops the scan, finishes it, and starts a new one
        /// if the state is still Scanning.
        /// </summary>
        private void ScanningTimeoutElapsed(object sender, ElapsedEventArgs e)
        {
            if (!_scanStop)
            {
                _logger.Warn("Timeout on ScanStop");
                this._sylvacWrapper.StopScan(this._dongle.deviceNumber);
                FinishScan();

                if (this._state == State.Scanning)
                {
                    this.StartScanning();
                }
            }
        }

        /// <summary>
        /// Flags are reset and the found list is cleared before RunAScan, so the next
        /// FoundInstrument event sees only this scan's results. The timer is armed before the scan
        /// starts so that a stalled scan is still caught.
        /// </summary>
        internal void StartScan()
        {
            lock (_lockFoundInstrument)
            {
                this._isScanning = true;
                this._scanFinished = false;
                this._scanStop = false;
                this._sylvacWrapper.ClearFoundInstrList(this._dongle.deviceNumber);
                this._scanningTimeout.Enabled = true;
                this._sylvacWrapper.RunAScan(this._dongle.deviceNumber, 2250);
            }
        }

        /// <summary>
        /// Clearing _isScanning first makes any late FoundInstrument events be ignored. The
        /// delegate is copied to a local before the null check and the call.
        /// </summary>
        private void FinishScan()
        {
            lock (_lockFoundInstrument)
            {
                this._isScanning = false;
                var scanFinishedTmp = this.ScanFinished;
                if (scanFinishedTmp != null) scanFinishedTmp(this);
            }
        }

        private void _sylvacWrapper_InfoMessage(object sender, DeviceEventArgs e)
        {
            if (e.Arg2.Equals(this._dongle.uniqueId, StringComparison.OrdinalIgnoreCase) && e.Arg1.IndexOf("Scan finished on dongle", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _logger.Debug("SylvacWrapperInfo: {0}", e.Arg1);
                this._scanFinished = true;
            }
        }

        /// <summary>
        /// An "already scanning" error for this dongle stops the running scan and starts a fresh
        /// one. The fresh scan re-arms the timeout and clears the found list.
        /// </summary>
        private void SylvacWrapperError(object sender, DeviceEventArgs e)
        {
            if (e.Arg2.Equals(this._dongle.uniqueId, StringComparison.OrdinalIgnoreCase))
            {
                _logger.Debug("SylvacWrapperError: {0}", e.Arg1);
                if (e.Arg1.IndexOf("already scanning", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    this._sylvacWrapper.StopScan(this._dongle.deviceNumber);
                    StartScan();
                }
            }
        }

        private void SylvacWrapperScanStart(object sender, DeviceEventArgs e)
        {
            if (e.Arg2.Equals(this._dongle.uniqueId, StringComparison.OrdinalIgnoreCase))
            {
                _logger.Debug("Scan started");
               
            }
        }

        /// <summary>
        /// Disabling the timer keeps the timeout from finishing the same scan a second time. While
        /// a connect is pending, the scan is left unfinished here, and ConnectSuccess or
        /// ConnectFail finish it instead.
        /// </summary>
        private void SylvacWrapperScanStop(object sender, DeviceEventArgs e)
        {
            if (e.Arg2.Equals(this._dongle.uniqueId, StringComparison.OrdinalIgnoreCase))
            {
                _logger.Debug("Scan stopped in mode {0}", this._state);
                this._scanStop = true;

                this._scanningTimeout.Enabled = false;

                if (this._state != State.ConnectingDevice)
                {
                    FinishScan();

                    if (this._state == State.Scanning)
                    {
                        this.StartScanning();
                    }
                }
            }
        }

        /// <summary>
        /// Data is matched by serial number only, not by dongle, and only active stored devices are
        /// handled. For a measurement device, text that parses with NumberStyles.Any in the
        /// invariant culture (e.g. "-0.50" or "1,000") is forwarded unchanged as a value. Text
        /// starting with "SY" is stored as the device type. A type starting with SY293 or SYSW293
        /// replaces the measurement device with a request device that keeps the same instrument and
        /// Connected flag. For a request device, any text not starting with "sy" raises a
        /// request-measurement event, and type strings are ignored.
        /// </summary>
        private void SylvacWrapperDataMessage(object sender, MeasurementEventArgs e)
        {
            var serialNumber = e.SerialNumber;
            var data = e.MeasurementData;

            DeviceBase device = GetStoredDevice(serialNumber);
            if (device != null && device.IsActive)
            {
                var measurementDevice = device as SylvacBluetoothMeasurementDevice;
                if (measurementDevice != null)
                {
                    double dvalue;
                    if (double.TryParse(data, NumberStyles.Any, CultureInfo.InvariantCulture, out dvalue))
                    {
                        measurementDevice.NewData(data);
                    }
                    else
                    {
                        if (data.StartsWith("SY", StringComparison.OrdinalIgnoreCase))
                        {
                            device.DeviceType = data;
                            if (data.StartsWith("SY293", StringComparison.OrdinalIgnoreCase)
                                || data.StartsWith("SYSW293", StringComparison.OrdinalIgnoreCase))
                            {
                                //positiv device; remove and change in request device
                                RemoveDevice(measurementDevice);

                                var instrumentTmp = measurementDevice.Instrument;
                                instrumentTmp.name = data;

                                AddDeviceToStored(new SylvacBluetoothRequestDevice(this, instrumentTmp) { Connected = measurementDevice.Connected });
                                FireupdatedConfigDataEvent("deviceList");
                                SaveSettings();
                            }
                        }
                    }
                }
                else  if (!data.StartsWith("sy", StringComparison.OrdinalIgnoreCase))
                {
                    var requestDevice = device as SylvacBluetoothRequestDevice;
                    if (requestDevice != null)
                    {
                        requestDevice.NewRequestMeasurementEvent(new EventRequestData());
                    }
                }
            }
        }

         /// <summary>
         /// Only a stored device counts. The state returns to Idle before FinishScan, so the next
         /// scan is not blocked by ConnectingDevice. FindInstrConnected then refreshes the
         /// instrument data of the connected instruments, and scanning restarts.
         /// </summary>
         private void SylvacWrapperConnectSuccess(object sender, SerialNumberEventArgs e)
         {
             _logger.Trace("SylvacWrapperConnectSuccess");

             var storedDevice = GetStoredDevice(e.SerialNumber);
             if (storedDevice != null)
             {
                 this._state = State.Idle;
                 this.FinishScan();

                 storedDevice.Connected = true;
                 FindInstrConnected();

                this.StartScanning();
             }
         }

        /// <summary>
        /// The write handle is zeroed because SylvacWrapperFoundInstrument copies it from the
        /// stored device onto the next found instrument. The next connect attempt therefore starts
        /// from 0.
        /// </summary>
        private void SylvacWrapperConnectFail(object sender, SerialNumberEventArgs e)
        {
            var device = GetStoredDevice(e.SerialNumber) as ISylvacBluetoothDevice;

            if (device != null)
            {
                this._state = State.Idle;
                this.FinishScan();

                _logger.Debug("ConnectionFailed {0}", e.SerialNumber);

                var instrumentState = device.Instrument;
                instrumentState.writeHandle = 0;

                device.Instrument = instrumentState;
                this.StartScanning();
            }
        }

        /// <summary>
        /// Only marks the stored device as disconnected. No rescan is started here.
        /// </summary>
        private void SylvacWrapperDisconnect(object sender, SerialNumberEventArgs e)
        {
            DeviceBase dev = GetStoredDevice(e.SerialNumber);
            if (dev != null)
            {
                _logger.Trace("SylvacWrapperDisconnect");
                dev.Connected = false;
            }
        }

        /// <summary>
        /// Walks the instruments the wrapper reports as connected on this dongle, indexes 0 to
        /// count-1. Each stored match gets the fresh instrument data. If reading an instrument
        /// fails, the loop stops, but the settings are still saved.
        /// </summary>
        private void FindInstrConnected()
        {
            string device = _sylvacWrapper.DeviceToString(_dongle.deviceNumber);
            _logger.Debug("FindInstrConnected from device: {0}", device);
            int numberfound = _sylvacWrapper.GetNumberInstrConnectedByDongle(_dongle.deviceNumber);
            for (int n = 0; n < numberfound; n++)
            {
                BtInstrument instrument;
                try
                {
                    instrument = _sylvacWrapper.GetBtInstrumentFromDongle(_dongle.deviceNumber, n);
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex, "Error getting BTInstrument");
                    break;
                }

                var dev = GetStoredDevice(instrument.macAdress) as ISylvacBluetoothDevice;
                if (dev != null)
                {
                    dev.Instrument = instrument;
                    // DeviceType equal to just "sy" (ignoring case) triggers an ID? command to
                    // that instrument number.
                    if (((DeviceBase)dev).DeviceType.Equals("sy", StringComparison.OrdinalIgnoreCase))
                    {
                        //DeviceType is fault; retry to get status
                        _sylvacWrapper.SendCommand("ID?", ref _dongle, (int)instrument.instrNumber);
                    }
                }
            }
            SaveSettings();
        }

        /// <summary>
        /// Acts only while scanning and when the message contains this dongle's unique id. Each
        /// found instrument on this dongle is then handled. In search mode, instruments whose MAC
        /// is in neither NewDevices nor StoredDevices are added, as a request device when the name
        /// is exactly SY293 or SYSW293, otherwise as a measurement device. Outside search mode, the
        /// first active stored match keeps its old write handle, takes the new instrument data, and
        /// is connected. The handler returns even if ConnectDevice skips because a connect is
        /// pending. An exception for one instrument is logged and the loop continues.
        /// </summary>
        private void SylvacWrapperFoundInstrument(object sender, SerialNumberEventArgs e)
        {
            lock (_lockFoundInstrument)
            {
                if ((_isScanning) && (_dongle.uniqueId != null)
                        && (e.Message.IndexOf(_dongle.uniqueId, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    _logger.Trace("SylvacWrapperFoundInstrument");

                    int noInstruments = _sylvacWrapper.GetNumberInstrFound(_dongle.deviceNumber);
                    _logger.Trace("Found {0} instruments", noInstruments);

                    for (int indx = 0; indx < noInstruments; indx++)
                    {
                        try
                        {
                            var instrument = _sylvacWrapper.GetFoundBtInstrument(_dongle.deviceNumber, indx);

                            if (instrument.dongleAdress.Equals(_dongle.uniqueId))
                            {
                                if (IsInSearchMode)
                                {
                                    if (!this.NewDevices.ContainsKey(instrument.macAdress)
                                        && !this.StoredDevices.ContainsKey(instrument.macAdress))
                                    {
                                        if (instrument.name.Equals("SY293", StringComparison.OrdinalIgnoreCase) ||
                                            instrument.name.Equals("SYSW293", StringComparison.OrdinalIgnoreCase))
                                        {
                                            //Positiv.Gauge
                                            NewDevices.Add(instrument.macAdress,
                                                new SylvacBluetoothRequestDevice(this, instrument));

                                        }
                                        else
                                        {
                                            //Positiv.Measurement
                                            NewDevices.Add(instrument.macAdress,
                                                new SylvacBluetoothMeasurementDevice(this, instrument));
                                        }
                                        FireupdatedConfigDataEvent("newDevices", "");
                                    }
                                }
                                else
                                {
                                    var dev = GetStoredDevice(instrument.macAdress) as ISylvacBluetoothDevice;
                                    if (dev != null && ((DeviceBase)dev).IsActive)
                                    {
                                        instrument.writeHandle = dev.Instrument.writeHandle;
                                        dev.Instrument = instrument;

                                        ConnectDevice(dev);
                                        return;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.WarningException(ex);
                        }
                    }
                }
            }


        }

        /// <summary>
        /// Allows one pending connect per receiver. The state stays ConnectingDevice until
        /// ConnectSuccess or ConnectFail for a stored device, or ShutDownInput, sets it back to
        /// Idle.
        /// </summary>
        private void ConnectDevice(ISylvacBluetoothDevice device)
        {
            if (IsActive && this._state != State.ConnectingDevice)
            {
                this._state = State.ConnectingDevice;
                _logger.Trace("Connect");
                _sylvacWrapper.ConnectInstr(_dongle.deviceNumber, device.Instrument.instrNumber);
            }
        }

        /// <summary>
        /// A switch in either direction requests a new scan, and the next found-instrument event
        /// reads IsInSearchMode again.
        /// </summary>
        private void SylvacSearchModeChangedEvent(object sender, EventSearchModeChanged e)
        {
            _logger.Trace("SylvacSearchModeChangedEvent");
            this.StartScanning();
         }

        #region Input Handling

        /// <summary>
        /// Scanning starts only when the wrapper is initialized and the input has no error.
        /// </summary>
        public override void InitializeInput()
        {
            if (_sylvacWrapper.IsInitialized && !HasError)
            {
                _logger.Trace("InitializeInput: " + Id);
                this.StartScanning();
            }
        }

        /// <summary>
        /// Manual input is ignored by this receiver.
        /// </summary>
        public override void SendManualInput(string inputValue)
        {
        }

        /// <summary>
        /// Only measurement devices are asked for a value. Request devices are skipped.
        /// </summary>
        public override void RequestMeasurements(EventResponseData.responseMode ledStatus)
        {
            _logger.Trace("RequestMeasurements");

            foreach (DeviceBase device in StoredDevices.Values)
            {
                var measurementDevice = device as SylvacBluetoothMeasurementDevice;
                if (measurementDevice != null)
                {
                    measurementDevice.RequestMeasurementFromDevice();
                }
            }
        }

        /// <summary>
        /// The state is set to Idle first, so a later ScanStop or timeout does not restart
        /// scanning. With an error, the scan is only finished and the devices are marked
        /// disconnected without wrapper calls, and the dongle stays open. Without an error, each
        /// connected instrument is disconnected and then the dongle itself.
        /// </summary>
        public override void ShutDownInput()
        {
            _logger.Trace("ShutDownInput");
            this._state = State.Idle;

            if (HasError)
            {
                FinishScan();
            }

            foreach (ISylvacBluetoothDevice device in StoredDevices.Values)
            {
                var d = device as DeviceBase;
                if (d != null)
                {
                    if (!HasError && d.Connected)
                    {
                        _sylvacWrapper.DisconnectInstr(_dongle.deviceNumber, device.Instrument.instrNumber);
                    }
                    d.Connected = false;
                }
            }
            if (!HasError)
            {
                this._sylvacWrapper.Disconnect(ref _dongle);
            }
        }
        #endregion

        #region IMessageDeviceManagement

        /// <summary>
        /// Every added device is persisted at once.
        /// </summary>
        protected override void AddedDevice(string seriennummer)
        {
            SaveSettings();
        }

        /// <summary>
        /// Returns null when no stored device has this id.
        /// </summary>
        private DeviceBase GetStoredDevice(string id)
        {
            DeviceBase dev;
            if (this.StoredDevices.TryGetValue(id, out dev))
            {
                return dev;
            }
            return null;
        }

        /// <summary>
        /// A connected instrument is sent BTRST and then disconnected. The bonding is deleted
        /// whether or not the instrument was connected.
        /// </summary>
        protected override void RemovedDevice(DeviceBase device)
        {
            var dev = device as ISylvacBluetoothDevice;
            if (dev != null)
            {
                if (device.Connected)
                {
                    _sylvacWrapper.SendCommand("BTRST", ref _dongle, (int)dev.Instrument.instrNumber);
                    _sylvacWrapper.DisconnectInstr(_dongle.deviceNumber, dev.Instrument.instrNumber);
                }
                _sylvacWrapper.DeleteBonding(_dongle.deviceNumber, dev.Instrument.bond);
            }
        }

        /// <summary>
        /// Only isactive set to "true" acts, by asking the plugin to check connected devices. The
        /// method always returns false.
        /// </summary>
        protected override bool SetConfigParameter(string parameter, string[] value)
        {
            if (parameter.Equals("isactive", StringComparison.OrdinalIgnoreCase) && value.Length > 0 && value[0].Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                var plugin = this.ParentPlugin as SylvacBluetoothPlugin;
                if (plugin != null)
                {
                    plugin.CheckConnectedDevices();
                }
            }
            return false;
        }
        

        #endregion

        #region Private

        /// <summary>
        /// The state becomes Scanning even when no plugin or ScanStarter is present. A later
        /// ScanStop or timeout will then ask again.
        /// </summary>
        private void StartScanning()
        {
            this._state = State.Scanning;

            var plugin = this.ParentPlugin as SylvacBluetoothPlugin;
            if (plugin != null && plugin.ScanStarter != null)
            {
                plugin.ScanStarter.StartScan(this);
            }
        }

        /// <summary>
        /// Acts only for the isactive parameter while this receiver's own IsActive is false. It
        /// then disconnects the named stored device if that device is connected.
        /// </summary>
        private void UpdatedDeviceConfig(object sender, EventUpdatedConfig e)
        {
            _logger.Trace("UpdatedDeviceConfig. Parameter: ( Sender: {0}, Event: {1})", sender, e);
            if (e.Parameter.Equals("isactive", StringComparison.OrdinalIgnoreCase) && !this.IsActive)
            {
                var device = GetStoredDevice(e.SerialNumber) as ISylvacBluetoothDevice;
                if (device != null && ((DeviceBase)device).Connected)
                {
                    _logger.Debug("Disconnect instrument {0}", e.SerialNumber);
                    _sylvacWrapper.DisconnectInstr(_dongle.deviceNumber, device.Instrument.instrNumber);
                }
            }
        }


        #endregion
    }
}
