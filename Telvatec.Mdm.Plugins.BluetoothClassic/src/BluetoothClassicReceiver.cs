/*
 * Runs Bluetooth discovery and keeps serial-port links open to the stored devices, turning their
 * incoming text into measurement events. InitializeInput starts a first discovery of known
 * devices. Its completion stores the matching devices as inactive and switches to connection mode.
 * In that mode a self-restarting 333 ms timer opens links for active devices and closes links for
 * inactive ones. While search mode is on, discovery of unknown devices repeats and fills
 * NewDevices. Each connect chains into a read loop that appends bytes to the device's string
 * buffer and fires one measurement per carriage-return-terminated line. An inactivity timer
 * deactivates every device after the configured number of minutes.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using Telvatec.Mdm.Interface;
using InTheHand.Net.Sockets;
using InTheHand.Net.Bluetooth;
using InTheHand.Net;
using Telvatec.Common.Logging;

namespace Telvatec.Mdm.Plugins
{
    public class BluetoothClassicReceiver : InputBase
    {
        private InTheHand.Net.Bluetooth.BluetoothComponent _btComponent;

        /// <summary>
        /// _actualDiscoverMode is the mode of the discovery now running, and the completion handler
        /// uses it to decide what to do with the results. _newDiscoverMode chooses what runs after
        /// that discovery ends.
        /// </summary>
        private DiscoverMode _actualDiscoverMode;
        private DiscoverMode _newDiscoverMode;
        /// <summary>
        /// Holds the result of the most recent BeginConnect on any device. The isActive handler
        /// uses it to end a connect that is still pending.
        /// </summary>
        private IAsyncResult _lastConnectResult;
        private Timer _reconnectBTDeviceTimer;
        private Timer _inActiveTimer;
        private bool _reconnectTimerEnabled;
        /// <summary>
        /// This is the reconnect timer period in milliseconds. The timer does not auto-reset and is
        /// restarted at the end of each tick, so ticks never overlap.
        /// </summary>
        private const int RECONNECTTIME = 333;

        private static Logger _logger = LogManager.GetLogger();
        private int _inActiveTime = 5;
        /// <summary>
        /// Both locks are static, so every receiver instance shares them. The reconnect tick takes
        /// _lockDiscoverhMode before _lockCallbacks.
        /// </summary>
        private static object _lockDiscoverhMode = new object();
        private static object _lockCallbacks = new object();

        private enum DiscoverMode
        {
            SearchNew,
            SearchInitial,
            SearchForConnection
        }

        public BluetoothClassicReceiver(BluetoothClassicPlugin parentPlugin, string id)
            : base(parentPlugin, id, true)
        {
            _reconnectBTDeviceTimer = new Timer(RECONNECTTIME);
            _reconnectBTDeviceTimer.AutoReset = false;
            _reconnectBTDeviceTimer.Elapsed += new ElapsedEventHandler(ReconnectBTDeviceTimer_Elapsed);
            // The default of 5 minutes gives 5 * 1000 * 60 = 300000 ms.
            _inActiveTimer = new Timer(_inActiveTime * 1000 * 60);
            _inActiveTimer.AutoReset = false;
            _inActiveTimer.Elapsed += new ElapsedEventHandler(InActiveTimer_Elapsed);

            Name = "infra-DAT BTS";

            // The receiver starts in error, so the plugin's dongle check adds and activates it the
            // first time it finds a supported radio.
            HasError = true;
            _reconnectTimerEnabled = false;

            SearchModeChangedEvent += new EventHandler<Telvatec.Mdm.Interface.EventSearchModeChanged>(BluetoothClassicReceiver_SearchModeChanged);
            UpdatedDeviceConfigEvent += new EventHandler<EventUpdatedConfig>(BluetoothClassicReceiver_UpdatedDeviceConfig);
            parameterList.Add("inActiveTime", new string[] { _inActiveTime.ToString() });
        }

        private void BluetoothClassicReceiver_UpdatedDeviceConfig(object sender, Telvatec.Mdm.Interface.EventUpdatedConfig e)
        {
            if (e.Parameter.Equals("isActive", StringComparison.OrdinalIgnoreCase))
            {
                // Activating one device restarts the inactivity countdown and deactivates every
                // other stored device. Those other devices are announced as inactive, and any
                // connect still pending for them is cancelled. Their open links are closed by the
                // next reconnect tick.
                if (e.Value[0].Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    _inActiveTimer.Stop();
                    _inActiveTimer.Start();

                    // At first, disconnect all actual BTClients
                    foreach (var device in StoredDevices.Values)
                    {
                        var btDevice = device as BluetoothClassicDevice;
                        if (btDevice != null && !btDevice.SerialNumber.Equals(e.SerialNumber))
                        {
                            btDevice.IsActive = false;
                            FireupdatedDeviceConfigDataEvent(btDevice.SerialNumber, "isActive", new string[] { "False" });
                            lock (_lockCallbacks)
                            {
                                // A pending connect is ended by closing the client and then
                                // calling EndConnect with errors ignored. The device is marked
                                // Disconnected, so the reconnect tick skips it while it is
                                // inactive.
                                if (btDevice.State == BluetoothClassicDevice.BTDeviceState.IsConnecting)
                                {
                                    _logger.Debug("Disconnect because of reconnect");
                                    btDevice.BTClient.Close();
                                    try
                                    {
                                        btDevice.BTClient.EndConnect(_lastConnectResult);
                                    }
                                    catch { }
                                    _logger.Debug("done");
                                    btDevice.State = BluetoothClassicDevice.BTDeviceState.Disconnected;
                                }
                            }
                        }
                    }
                }
            }
            else if (e.Parameter.Equals("CONNECTED", StringComparison.OrdinalIgnoreCase))
            {
                // While a device is connected the inactivity timer is held stopped. A disconnect
                // restarts the full countdown.
                if (e.Value[0].ToUpper() == "TRUE")
                {
                    _inActiveTimer.Stop();
                }
                else
                {
                    _inActiveTimer.Stop();
                    _inActiveTimer.Start();
                }
            }
        }

        private void InActiveTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // When the timer fires, every stored device is deactivated and announced. The
            // reconnect tick then closes their links.
            foreach (var device in StoredDevices.Values)
            {
                device.IsActive = false;
                FireupdatedDeviceConfigDataEvent(device.SerialNumber, "isActive", new string[] {"False"});
            }
        }

        private void ReconnectBTDeviceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The tick holds the discovery-mode lock so it can't run alongside a discovery
            // callback or a search-mode change. For each device it also takes the callback lock,
            // so a connect or read callback can't change that device's state mid-decision.
            lock (_lockDiscoverhMode)
            {
                foreach (var device in StoredDevices.Values)
                {
                    var btDevice = device as BluetoothClassicDevice;
                    if (btDevice != null)
                    {
                        lock (_lockCallbacks)
                        {
                            // Devices found in the initial discovery start inactive, so no link is
                            // opened until a device is activated.
                            if (btDevice.IsActive)
                            {
                                if (btDevice.State == BluetoothClassicDevice.BTDeviceState.Disconnected)
                                {
                                    btDevice.State = BluetoothClassicDevice.BTDeviceState.IsConnecting;
                                    try
                                    {
                                        _logger.Debug("Connecting to {0}", btDevice.SerialNumber);
                                        btDevice.State = BluetoothClassicDevice.BTDeviceState.IsConnecting;
                                        var ep = new InTheHand.Net.BluetoothEndPoint(btDevice.DeviceAdress, InTheHand.Net.Bluetooth.BluetoothService.SerialPort);
                                        ep.Port = 0;
                                        btDevice.BTClient = new BluetoothClient();
                                        _lastConnectResult = btDevice.BTClient.BeginConnect(ep, new AsyncCallback(CallbackBTDeviceConnected), btDevice);
                                    }
                                    catch (Exception)
                                    {
                                        btDevice.State = BluetoothClassicDevice.BTDeviceState.Disconnected;
                                        _logger.Debug("Failed to connect to {0}", btDevice.SerialNumber);
                                    }
                                }
                            }
                            else
                            {
                                // For an inactive connected device only the client is closed here.
                                // The state is left as it is for the read loop to handle.
                                if (btDevice.State == BluetoothClassicDevice.BTDeviceState.Connected)
                                {
                                    try
                                    {
                                        btDevice.BTClient.Close();
                                    }
                                    finally
                                    {
                                        btDevice.BTClient = null;
                                    }
                                }
                            }
                        }
                    }
                }

                // The next tick is scheduled only while connection mode is enabled. Search mode
                // and ShutDownInput clear the flag, which ends the loop after this tick.
                if (_reconnectTimerEnabled)
                {
                    _reconnectBTDeviceTimer.Start();
                }
            }
        }

        private void _btComponent_DiscoverDevicesComplete(object sender, DiscoverDevicesEventArgs e)
        {
            lock (_lockDiscoverhMode)
            {
                // The results are handled according to the discovery that just finished. A
                // completion in SearchForConnection mode leaves the results unused.
                switch (_actualDiscoverMode)
                {
                    case DiscoverMode.SearchNew:
                        foreach (var device in e.Devices)
                        {
                            // The address text has no separators, so it is compared with the name
                            // after its colons are removed.
                            string address = device.DeviceAddress.ToString();
                            int serialnumber = 0;
                            _logger.Trace("DiscoverDevicesComplete new found: {0} {1}", address, device.DeviceName);
                            // Skips devices whose name is still their address and accepts only
                            // 13-character names whose 5 characters after "TELVATEC" parse as an
                            // integer, which becomes the key.
                            if (!address.Equals(device.DeviceName.Replace(":", ""))
                                && device.DeviceName.StartsWith("TELVATEC")
                                && device.DeviceName.Length == 13 && int.TryParse(device.DeviceName.Substring(8, 5), out serialnumber)
                                && !NewDevices.ContainsKey(serialnumber.ToString())
                                && !StoredDevices.ContainsKey(serialnumber.ToString())
                                )
                            {
                                // Any entry filed under the device's address is dropped before the
                                // device is added under its serial number.
                                if (NewDevices.ContainsKey(address))
                                {
                                    _logger.Trace("added but new Name");
                                    NewDevices.Remove(address);
                                }
                                // The key is the parsed number, so leading zeros are lost. For
                                // example, the prefix followed by 00042 gives key "42".
                                BluetoothClassicDevice newDevice = new BluetoothClassicDevice(this, serialnumber.ToString(), device);
                                NewDevices.Add(serialnumber.ToString(), newDevice);
                            }
                        }
                        FireupdatedConfigDataEvent("newDevices", new string[] { });
                        break;
                    case DiscoverMode.SearchInitial:
                        foreach (var device in e.Devices)
                        {
                            int serialnumber = 0;
                            // This filter has no check against a name that equals the address, and
                            // it does not look at NewDevices. It accepts any 13-character name
                            // with the prefix and a parseable number that is not already stored.
                            if (device.DeviceName.StartsWith("TELVATEC")
                                && device.DeviceName.Length == 13 && int.TryParse(device.DeviceName.Substring(8, 5), out serialnumber)
                                && !StoredDevices.ContainsKey(serialnumber.ToString()))
                            {
                                BluetoothClassicDevice initialDevice = new BluetoothClassicDevice(this, serialnumber.ToString(), device);
                                // Stored devices start inactive, so the reconnect loop leaves them
                                // alone until one is activated.
                                initialDevice.IsActive = false;
                                AddDeviceToStored(initialDevice);
                            }
                        }
                        FireupdatedConfigDataEvent("deviceList", new string[] { });
                        // After the initial discovery the receiver moves on to connection mode.
                        _newDiscoverMode = DiscoverMode.SearchForConnection;
                        break;
                }

                // Chooses what runs next. While search mode is on, _newDiscoverMode stays
                // SearchNew, so each completed search starts another. Once search mode is turned
                // off, the next completion starts the reconnect loop.
                switch (_newDiscoverMode)
                {
                    case DiscoverMode.SearchNew:
                        _actualDiscoverMode = DiscoverMode.SearchNew;
                        // These flags match the search started when search mode is turned on:
                        // unknown devices only, with known and remembered devices left out.
                        _btComponent.DiscoverDevicesAsync(byte.MaxValue, false, false, true, true, null);
                        break;
                    case DiscoverMode.SearchInitial:
                        _actualDiscoverMode = DiscoverMode.SearchInitial;
                        _btComponent.DiscoverDevicesAsync(byte.MaxValue, true, true, false, true, null);
                        break;
                    case DiscoverMode.SearchForConnection:
                        _actualDiscoverMode = DiscoverMode.SearchForConnection;
                        // Entering connection mode enables the self-restarting reconnect timer. It
                        // also clears the candidates gathered during search.
                        _reconnectTimerEnabled = true;
                        _reconnectBTDeviceTimer.Start();
                        NewDevices.Clear();
                        break;
                }
            }
        }

        private void _btComponent_DiscoverDevicesProgress(object sender, DiscoverDevicesEventArgs e)
        {
            lock (_lockDiscoverhMode)
            {
                // Results seen during progress are used only in SearchNew mode. Other modes wait
                // for the completion handler.
                if (_actualDiscoverMode == DiscoverMode.SearchNew)
                {
                    foreach (var device in e.Devices)
                    {
                        string address = device.DeviceAddress.ToString();
                        _logger.Trace("DiscoverDevicesProgess new found: {0} {1}", address, device.DeviceName);
                        if (!address.Equals(device.DeviceName.Replace(":", ""))
                        && device.DeviceName.StartsWith("TELVATEC", StringComparison.OrdinalIgnoreCase))
                        {
                            _logger.Trace("Found with Name");
                            int serialnumber = 0;
                            // A serial number already in NewDevices or StoredDevices is skipped.
                            // This way the progress and completion handlers never add the same
                            // device twice.
                            if (device.DeviceName.Length == 13 && int.TryParse(device.DeviceName.Substring(8, 5), out serialnumber)
                                && !NewDevices.ContainsKey(serialnumber.ToString()) && !StoredDevices.ContainsKey(serialnumber.ToString()))
                            {
                                if (NewDevices.ContainsKey(device.DeviceAddress.ToString()))
                                {
                                    _logger.Trace("added but new Name");
                                    NewDevices.Remove(device.DeviceAddress.ToString());
                                }
                                BluetoothClassicDevice newDevice = new BluetoothClassicDevice(this, serialnumber.ToString(), device);
                                NewDevices.Add(serialnumber.ToString(), newDevice);
                            }
                        }
                    }
                    FireupdatedConfigDataEvent("newDevices", new string[] { });
                }
            }
        }

        private void CallbackBTDeviceConnected(IAsyncResult ar)
        {
            if (ar.IsCompleted)
            {
                BluetoothClassicDevice btDevice = ar.AsyncState as BluetoothClassicDevice;
                if (btDevice != null)
                {
                    lock (_lockCallbacks)
                    {
                        // The refresh picks up the device's Connected flag and details after the
                        // connect attempt.
                        btDevice.RefreshDeviceInfo();
                        bool erg = false;

                        try
                        {
                            // A failed connect marks the device Disconnected, and the next
                            // reconnect tick tries again.
                            btDevice.BTClient.EndConnect(ar);
                        }
                        catch (Exception ex)
                        {
                            _logger.InfoException(ex, "Error while endConnect");
                            btDevice.State = BluetoothClassicDevice.BTDeviceState.Disconnected;
                            return;
                        }
                        erg = true;
                        // We need to check this for clients that use Vista Bluetooth stack because EndConnect will not fail, even though the client is not connected
                        try
                        {
                            // Getting the stream and starting the first 20-byte read starts the
                            // read loop. If either step throws, the attempt is treated as failed.
                            btDevice.NetStream = btDevice.BTClient.GetStream();
                            btDevice.NetStream.BeginRead(btDevice.InputByteBuffer, 0, 20, new AsyncCallback(CallbackDataReceived), btDevice);
                        }
                        catch { erg = false; }
                        if (erg)
                        {
                            // Setting Connected through the State setter also sets the device's
                            // Connected flag.
                            btDevice.State = BluetoothClassicDevice.BTDeviceState.Connected;
                            _logger.Debug("Connected to {0}", btDevice.SerialNumber);
                        }
                        else
                        {
                            _logger.Debug("Connect failed to {0}", btDevice.SerialNumber);
                            btDevice.State = BluetoothClassicDevice.BTDeviceState.Disconnected;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This is the callback when this hardware sent data and it must read the response
        /// </summary>
        /// <param name="ar"></param>
        public void CallbackDataReceived(IAsyncResult ar)
        {
            BluetoothClassicDevice btDevice = ar.AsyncState as BluetoothClassicDevice;
            if (btDevice != null)
            {
                lock (_lockCallbacks)
                {
                    try
                    {
                        string tmpInput = "";

                        // The refresh updates Connected, which the finally block checks after the
                        // data is handled.
                        btDevice.RefreshDeviceInfo();
                        if (btDevice.NetStream.CanRead)
                        {
                            int bytes = btDevice.NetStream.EndRead(ar);

                            // Each byte becomes the character with the same code, and no encoding
                            // is applied.
                            for (int i = 0; i < bytes; i++)
                            {
                                tmpInput += string.Format("{0}", Convert.ToChar(btDevice.InputByteBuffer[i]));
                            }

                            // The buffer starts as null, and appending to null gives just the new
                            // text, so the first read needs no setup.
                            btDevice.InputStringBuffer = btDevice.InputStringBuffer + tmpInput;
                            // Only the first complete line is handled per read. Later complete
                            // lines stay in the buffer until the next callback.
                            int posLineBreak = btDevice.InputStringBuffer.IndexOf("\r");
                            if (posLineBreak >= 0)
                            {
                                if (_logger.IsDebugEnabled)
                                {
                                    _logger.Debug("Incoming Data: {0}", btDevice.InputStringBuffer.Substring(0, posLineBreak + 1));
                                }

                                // The measurement starts one past the first space and is
                                // posLineBreak - 9 characters long. For example, with the space at
                                // index 7 and the carriage return at index 20, 11 characters are
                                // taken from index 8 to index 18. The line is skipped when there
                                // is no space, when the space is at index 0, when the carriage
                                // return comes before index 9, or when the range would pass the
                                // end of the buffer.
                                int posFirstSpace = btDevice.InputStringBuffer.IndexOf(" ");
                                int measureStart = posFirstSpace + 1;
                                int measureLength = posLineBreak - 9;
                                if (posFirstSpace > 0 && measureLength >= 0
                                    && measureStart + measureLength <= btDevice.InputStringBuffer.Length)
                                {
                                    string measureData =
                                    btDevice.InputStringBuffer.Substring(measureStart, measureLength);
                                    // Lines whose measurement text begins with K are consumed
                                    // without firing an event.
                                    if (!measureData.StartsWith("K"))
                                    {
                                        FireNewMeasureDataEvent(btDevice.SerialNumber, measureData);
                                    }
                                }

                                // The line up to and including the carriage return is removed
                                // whether or not an event was fired.
                                btDevice.InputStringBuffer = btDevice.InputStringBuffer.Remove(0, posLineBreak + 1);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // A read that failed on a lost or closed link must not escape this pool
                        // thread; the finally below ends the session or reads again.
                        _logger.InfoException(ex, "Error while reading from {0}", btDevice.SerialNumber);
                    }
                    finally
                    {
                        try
                        {
                            btDevice.RefreshDeviceInfo();
                            // After every read, the device either ends its session or starts the
                            // next read. If the refreshed info shows no link, the client is closed
                            // and the state set to Disconnected, so the reconnect loop can reopen
                            // it. Otherwise another 20-byte read is queued.
                            if (!btDevice.Connected)
                            {
                                btDevice.BTClient.Close();
                                btDevice.BTClient = null;
                                btDevice.State = BluetoothClassicDevice.BTDeviceState.Disconnected;
                                _logger.Debug("Disconnected from {0}", btDevice.SerialNumber);
                            }
                            else
                            {
                                btDevice.NetStream.BeginRead(btDevice.InputByteBuffer, 0, 20, new AsyncCallback(CallbackDataReceived), btDevice);
                            }
                        }
                        catch (Exception ex)
                        {
                            // If cleanup or re-arming throws, the device is dropped to
                            // Disconnected without a client, so the reconnect loop can start over.
                            _logger.WarningException(ex, "cannot refresh device info from {0}", btDevice.SerialNumber);
                            btDevice.BTClient = null;
                            btDevice.State = BluetoothClassicDevice.BTDeviceState.Disconnected;
                        }
                    }
                }
            }
        }

        private void BluetoothClassicReceiver_SearchModeChanged(object sender, EventSearchModeChanged e)
        {
            lock (_lockDiscoverhMode)
            {
                // Turning search mode on stops the reconnect loop and starts a search for unknown
                // devices. That search runs under the current _actualDiscoverMode, and its
                // completion switches the actual mode to SearchNew and starts the next pass.
                if (IsInSearchMode)
                {
                    _reconnectTimerEnabled = false;
                    _reconnectBTDeviceTimer.Stop();
                    _newDiscoverMode = DiscoverMode.SearchNew;
                    _btComponent.DiscoverDevicesAsync(byte.MaxValue, false, false, true, true, null);
                }
                else
                {
                    // Turning search mode off only changes the next mode. The reconnect loop
                    // resumes when the running discovery completes.
                    NewDevices.Clear();
                    _newDiscoverMode = DiscoverMode.SearchForConnection;
                }
            }
        }

        public override void SendManualInput(string inputValue)
        {
        }

        protected override bool SetConfigParameter(string parameter, string[] value)
        {
            if (parameter.Equals("inActiveTime", StringComparison.OrdinalIgnoreCase))
            {
                // A non-numeric value throws from int.Parse before anything changes. For example,
                // "10" gives an interval of 600000 ms.
                _inActiveTime = int.Parse(value[0]);
                _inActiveTimer.Interval = _inActiveTime * 1000*60;

                parameterList["inActiveTime"] = value;
                FireupdatedConfigDataEvent("inActiveTime", parameterList["inActiveTime"]);
                return true;
            }
            return false;
        }

        public override void RequestMeasurements(EventResponseData.responseMode ledStatus)
        {
            // The LED status code is sent to every stored device as decimal text plus a carriage
            // return. Devices without a writable stream drop it.
            foreach (DeviceBase device in StoredDevices.Values)
            {
                var btDevice = device as BluetoothClassicDevice;
                if (btDevice != null)
                    btDevice.WriteData(((int)ledStatus).ToString() + "\r");
            }
        }

        protected override void AddedDevice(string seriennummer)
        {
            if (StoredDevices.ContainsKey(seriennummer))
            {
                var btDevice = StoredDevices[seriennummer] as BluetoothClassicDevice;
                // Pairing is attempted only for devices not yet authenticated. The refresh then
                // updates Authenticated from the result.
                if (btDevice!=null && !btDevice.Authenticated)
                {
                    bool res = BluetoothSecurity.PairRequest(btDevice.DeviceAdress, "default");
                    btDevice.RefreshDeviceInfo();
                    // If pairing fails, the device is moved back from StoredDevices to NewDevices
                    // and the device list is announced again.
                    if (!res)
                    {
                        StoredDevices.Remove(seriennummer);
                        if (!NewDevices.ContainsKey(seriennummer))
                            NewDevices.Add(seriennummer, btDevice);
                        FireupdatedConfigDataEvent("deviceList", new string[] { });
                    }
                }
            }
        }

        protected override void RemovedDevice(DeviceBase device)
        {
            var btDevice = device as BluetoothClassicDevice;

            if (btDevice != null)
            {
                //erst Verbindung trennen
                if (btDevice.State == BluetoothClassicDevice.BTDeviceState.Connected)
                {
                    try
                    {
                        btDevice.BTClient.Close();
                    }
                    finally
                    {
                        btDevice.BTClient = null;
                    }
                }
                // The device is unpaired whether or not it was connected, and the refresh then
                // reflects the removal.
                InTheHand.Net.Bluetooth.BluetoothSecurity.RemoveDevice(btDevice.DeviceAdress);
                btDevice.RefreshDeviceInfo();
            }
        }

        /// <summary>
        /// Stoppt die aktuelle Datenübertragung.
        /// </summary>
        public override void ShutDownInput()
        {
            // The reconnect loop is stopped first so that no new connect starts while clients are
            // being closed.
            _reconnectTimerEnabled = false;
            _reconnectBTDeviceTimer.Stop();

            foreach (DeviceBase device in StoredDevices.Values)
            {
                BluetoothClassicDevice btDevice = device as BluetoothClassicDevice;
                if (btDevice != null)
                {
                    try
                    {
                        // If Close throws, for example because the device never had a client, the
                        // device is reset to no client and Disconnected. After a successful close,
                        // BTClient and State are left as they were.
                        btDevice.BTClient.Close();
                    }
                    catch
                    {
                        btDevice.BTClient = null;
                        btDevice.State = BluetoothClassicDevice.BTDeviceState.Disconnected;
                    }
                }
            }

            // There is no component when InitializeInput found no supported radio or an earlier
            // shutdown released it; InitializeInput builds a new one.
            if (_btComponent != null)
                _btComponent.Dispose();
            _btComponent = null;
        }

        /// <summary>
        /// Aktiviert den Empfang von Daten.
        /// </summary>
        public override void InitializeInput()
        {
            // Discovery starts only with the Microsoft stack, the same condition the plugin's
            // dongle check uses. Otherwise no component is created and nothing runs.
            var radioHardware = BluetoothRadio.PrimaryRadio;
            if (radioHardware != null && radioHardware.SoftwareManufacturer == Manufacturer.Microsoft)
            {
                _btComponent = new BluetoothComponent();
                _btComponent.DiscoverDevicesProgress += _btComponent_DiscoverDevicesProgress;
                _btComponent.DiscoverDevicesComplete += _btComponent_DiscoverDevicesComplete;
                _actualDiscoverMode = DiscoverMode.SearchInitial;
                _btComponent.DiscoverDevicesAsync(byte.MaxValue, true, true/*allow remembered*/, false/*don't allow unkn*/, false, null);
            }
        }
    }
}
