/*
 * Connects the plugin to the native wireless library through MwlWrapper and keeps its device
 * handles in step with the USB sticks present. InitializeInput loads the library and registers
 * MessageCallback, and ShutDownInput closes every handle before unregistering and freeing it. The
 * library then drives MessageCallback: stick-count changes switch the error state on this receiver
 * and its parent plugin and close or reopen stored devices. Connect messages go to pairing
 * candidates in search mode and otherwise to stored devices. Every part relies on a DeviceId of -1
 * meaning closed, and on _usbStickCount, which caps how many devices may be open.
 */
using Telvatec.Common.Logging;
using Telvatec.Mdm.Interface;
using System;
using System.Linq;

namespace Telvatec.Mdm.Plugins
{
    public class MahrIntegratedWirelessReceiver : InputBase
    {
        private static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// Static, so all receivers share one generator; only GenerateUniqueDeviceNumber draws from
        /// it.
        /// </summary>
        private static readonly Random _random = new Random();

        /// <summary>
        /// Held in a field for the receiver's lifetime, like the data callback in the device,
        /// because the native library keeps calling it after registration.
        /// </summary>
        private MwlMsgCallbackDelegate _msgCallbackDelegate;
        private object _lockOpenAllConnections = new object();
        /// <summary>
        /// Pairing candidates, one slot per device type, filled when search mode starts and emptied
        /// when it ends.
        /// </summary>
        private MahrIntegratedWirelessDevice[] _searchedDevices;

        /// <summary>
        /// The last stick count reported by the library; 0 means no stick, and each stick allows 8
        /// open devices in OpenAllActiveConnections.
        /// </summary>
        private int _usbStickCount = 0;

        public MahrIntegratedWirelessReceiver(MahrIntegratedWirelessPlugin input, string id)
            : base(input, id, true)
        {
            _msgCallbackDelegate = new MwlMsgCallbackDelegate(MessageCallback);

            // Array size is the largest enum value; slot i holds type i + 1, so values are taken
            // to start at 1.
            _searchedDevices = new MahrIntegratedWirelessDevice[
                Enum.GetValues(typeof(MwlDeviceEnum)).Cast<int>().Last()];
            Name = "Mahr i-Stick";
            // Subscribes its own handler, so switching search mode on or off runs the pairing
            // logic below.
            SearchModeChangedEvent += SearchModeChanged;
            // Starts in error until the message callback reports at least one USB stick.
            HasError = true;
        }

        /// <summary>
        /// The native library is also freed when the finalizer runs, in case ShutDownInput was
        /// never called.
        /// </summary>
        ~MahrIntegratedWirelessReceiver()
        {
            MwlWrapper.FreeLibrary();
        }

        /// <summary>
        /// For example, with enum values 1, 2 and 4, the array has 4 slots; slots 0, 1 and 3 get
        /// candidates of types 1, 2 and 4, and slot 2 stays null.
        /// </summary>
        private void SearchModeChanged(object sender, EventSearchModeChanged e)
        {
            if (e.SearchModeEnabled)
            {
                // close all connections
                CloseAllConnections();

                // try to pair devices
                for (int i = 0; i < _searchedDevices.Length; i++)
                {
                    // Skips gaps in the enum values; those slots stay null.
                    if (Enum.IsDefined(typeof(MwlDeviceEnum), i + 1))
                    {
                        // The same random number serves as the candidate's serial number key and
                        // as the device number handed to the library.
                        int serNumber = GenerateUniqueDeviceNumber();
                        _searchedDevices[i] = new MahrIntegratedWirelessDevice(this, serNumber.ToString());                        
                        _searchedDevices[i].MahrType = (MwlDeviceEnum)(i + 1);
                        _searchedDevices[i].FreqId = 0;
                        _searchedDevices[i].EcoMode = false;
                        _searchedDevices[i].DeviceNumber = serNumber;
                        _searchedDevices[i].Name = _searchedDevices[i].MahrType.ToString();
                        // Candidates open in pairing mode; AddedDevice clears the flag once a
                        // candidate is taken into the stored devices.
                        _searchedDevices[i].Pairing = true;
                        _searchedDevices[i].IsActive = true;
                        // Open assigns the DeviceId that MessageCallback later uses to find this
                        // candidate when it connects.
                        _searchedDevices[i].OpenConnection();
                    }
                }
            }
            else
            {
                // close the pairing connections
                // and open only active connections
                for (int i = 0; i < _searchedDevices.Length; i++)
                {
                    if (_searchedDevices[i] != null)
                    {
                        // A candidate already added to the stored devices is the same object, so
                        // it is closed here too; being active with id -1, it is then reopened
                        // below without pairing.
                        _searchedDevices[i].CloseConnection();
                        _searchedDevices[i] = null;
                    }
                }
                // Stored connections are reopened only while a stick is present.
                if (!HasError)
                    OpenAllActiveConnections();
            }
        }

        public override void ShutDownInput()
        {
            _logger.Debug("ShutDownInput");

            // Handles are closed while the library is still loaded, since CloseConnection calls
            // into it; unregistering and freeing follow.
            CloseAllConnections();

            MwlReturnCodes returncode = MwlWrapper.UnregisterMsgCallback();
            if (returncode != MwlReturnCodes.MCI_SUCCESS)
            {
                _logger.Error("MwlRegisterMsgCallback failed with: {0}", returncode);
            }

            _logger.Debug("MwlFreeLibrary");
            returncode = MwlWrapper.FreeLibrary();
            if (returncode == MwlReturnCodes.MCI_SUCCESS)
            {
                _logger.Debug("MwlFreeLibrary success");
            }
            else
            {
                _logger.Warn("MwlFreeLibrary failed with: {0}", returncode);
            }
        }

        /// <summary>
        /// The constructor sets HasError, so on a first start this usually skips opening; the
        /// stick-count message then triggers it instead.
        /// </summary>
        public override void InitializeInput()
        {
            _logger.Trace("InitializeInput");

            MwlReturnCodes returncode = MwlWrapper.InitializeLibrary();
            if (returncode == MwlReturnCodes.MCI_SUCCESS)
            {
                _logger.Debug("MwlInitializeLibrary success");
            }
            else
            {
                _logger.Error("MwlInitializeLibrary failed with: {0}", returncode);
            }

            // The version is read only for the log; a failure here does not stop initialisation.
            MwlVersion version = new MwlVersion();
            returncode = MwlWrapper.GetVersion(ref version);
            if (returncode != MwlReturnCodes.MCI_SUCCESS)
            {
                _logger.Warn("MwlGetVersion failed with: {0}", returncode);
            }
            else
            {
                _logger.Debug("Mwl.dll Version: {0}.{1}.{2}.{3}", version.major, version.minor, version.micro, version.nano);
            }

            // Registered after library initialisation, because stick and connect messages reach
            // the receiver only through this callback.
            returncode = MwlWrapper.RegisterMsgCallback(_msgCallbackDelegate);
            if (returncode != MwlReturnCodes.MCI_SUCCESS)
            {
                _logger.Error("MwlRegisterMsgCallback failed with: {0}", returncode);
            }
            else
            {
                _logger.Debug("MwlRegisterMsgCallback success");
            }

            // Without a stick, connections are opened later, when the stick count rises above
            // zero.
            if (!HasError)
                OpenAllActiveConnections();
        }

        /// <summary>
        /// Each stored device requests one value; devices not marked Connected return without a
        /// request, and values arrive later through each device's data callback.
        /// </summary>
        public override void RequestMeasurements(EventResponseData.responseMode ledStatus)
        {
            foreach (var device in StoredDevices.Values)
            {
                ((MahrIntegratedWirelessDevice)device).GetMeasureData();
            }
        }

        protected override bool SetConfigParameter(string parameter, string[] value)
        {
            return false;
        }

        /// <summary>
        /// The Pairing flag is copied into the device structure passed to Open, so clearing it
        /// makes later opens of this stored device plain connections.
        /// </summary>
        protected override void AddedDevice(string seriennummer)
        {
            if(StoredDevices.ContainsKey(seriennummer))
            {
                ((MahrIntegratedWirelessDevice)StoredDevices[seriennummer]).Pairing = false;
            }
        }

        /// <summary>
        /// Closing here releases the library handle and unregisters the data callback before the
        /// device leaves the stored set.
        /// </summary>
        protected override void RemovedDevice(DeviceBase device)
        {
            MahrIntegratedWirelessDevice mahrDevice = device as MahrIntegratedWirelessDevice;

            if (mahrDevice != null)
            {
                mahrDevice.CloseConnection();
            }
        }

        public override void SendManualInput(string inputValue)
        {
        }

        /// <summary>
        /// Called by the native library; message ids not covered by the switch are ignored.
        /// </summary>
        public void MessageCallback(int messageId, int deviceId, int parameter)
        {
            _logger.Trace("messageId {0}, deviceId {1}, parameter {2}", messageId, deviceId, parameter);

            switch ((MwlMessageIdEnum)messageId)
            {
                case MwlMessageIdEnum.WM_MarWL_Tick:
                    _logger.Trace("Mwl Message Callback Tick");
                    break;
                case MwlMessageIdEnum.WM_MarWL_UsbStickCountChanged:
                    _logger.Debug("Mwl Message Callback UsbStickCountChanged to : {0}", parameter);
                    // Counts that repeat are ignored; only changes start the handling below.
                    if (parameter != _usbStickCount)
                    {
                        // Worked cases: 0 to 1 clears both error flags and opens devices; 1 to 2
                        // closes and reopens so up to 16 can be open; 2 to 0 sets the errors and
                        // closes everything.
                        int saved = _usbStickCount;
                        _usbStickCount = parameter;
                        if(_usbStickCount == 0)
                        {
                            ((MahrIntegratedWirelessPlugin)ParentPlugin).HasError = true;
                            this.HasError = true;
                            // With no stick left, all device handles are closed and their ids
                            // reset to -1.
                            CloseAllConnections();
                        }
                        else if (saved == 0 && _usbStickCount > 0)
                        {
                            ((MahrIntegratedWirelessPlugin)ParentPlugin).HasError = false;
                            this.HasError = false;
                            if (IsActive)
                                OpenAllActiveConnections();
                        }
                        else if (saved > 0 && _usbStickCount > 0)
                        {
                            // Closing first puts every DeviceId back to -1, so the reopen below
                            // recounts against the new limit from zero.
                            CloseAllConnections();
                            if (IsActive)
                                OpenAllActiveConnections();
                        }
                    }
                    break;
                case MwlMessageIdEnum.WM_MarWL_DeviceOpened:
                    _logger.Debug("Mwl Message Callback DeviceOpened");
                    break;
                case MwlMessageIdEnum.WM_MarWL_DeviceConnected:

                    // While searching, only candidates are matched; Connected flags of stored
                    // devices are not updated here.
                    if (IsInSearchMode)
                    {
                        switch (parameter)
                        {
                            case 0:
                                _logger.Debug("Mwl Message Callback Device Disconnected");
                                break;
                            case 1:
                                _logger.Debug("Mwl Message Callback Device Connected");
                                // Slots are null for undefined enum values and until pairing has
                                // filled them.
                                var foundDevice = _searchedDevices.FirstOrDefault(d => d != null && d.DeviceId == deviceId);
                                // A device already in NewDevices is skipped, so repeated connect
                                // messages raise the event only once.
                                if(foundDevice != null && !NewDevices.ContainsKey(foundDevice.SerialNumber))
                                {
                                    // Keyed by serial number, the same key AddedDevice later looks
                                    // up in the stored devices.
                                    NewDevices.Add(foundDevice.SerialNumber, foundDevice);
                                    FireupdatedConfigDataEvent("newDevices");
                                }
                                break;
                            case 2:
                                _logger.Debug("Mwl Message Callback Device Connect failed!");
                                break;
                        }
                    }
                    else
                    {
                        // During normal use, messages are matched to stored devices by the id from
                        // Open; unknown ids are dropped.
                        MahrIntegratedWirelessDevice device = (MahrIntegratedWirelessDevice)StoredDevices.Values.FirstOrDefault(d => ((MahrIntegratedWirelessDevice)d).DeviceId == deviceId);
                        if (device != null)
                        {
                            switch (parameter)
                            {
                                case 0:
                                    _logger.Debug("Mwl Message Callback Device Disconnected");
                                    // Connected gates GetMeasureData, so a disconnected device
                                    // stops issuing data requests.
                                    device.Connected = false;
                                    break;
                                case 1:
                                    _logger.Debug("Mwl Message Callback Device Connected");
                                    device.Connected = true;
                                    break;
                                case 2:
                                    _logger.Debug("Mwl Message Callback Device Connect failed!");
                                    break;
                            }
                        }
                    }
                    break;
                case MwlMessageIdEnum.WM_MarWL_NewMeasVal:
                    _logger.Debug("Mwl Message Callback NewMeasVal");
                    break;
            }
        }

        /// <summary>
        /// Example with one stick and 10 active closed devices: the first 8 are opened, and once
        /// the count is 8 each further device only logs the limit warning.
        /// </summary>
        private void OpenAllActiveConnections()
        {
            lock (_lockOpenAllConnections)
            {
                int countOpenedDevices = 0;
                // The lock stops two callbacks from opening the same device twice;
                // CloseAllConnections takes no lock.
                foreach (MahrIntegratedWirelessDevice iDevice in StoredDevices.Values)
                {
                    // At most 8 devices per stick are opened per call; devices with an id of 0
                    // or above are already open.
                    if (iDevice.IsActive && countOpenedDevices < 8 * _usbStickCount &&iDevice.DeviceId < 0)
                    {
                        iDevice.OpenConnection();
                        countOpenedDevices++;
                    }
                    else if (countOpenedDevices == 8 * _usbStickCount)
                    {
                        _logger.Warn("Maximum of {0} Mahr integrated wireless devices reached!", (8 * _usbStickCount));
                    }
                }
            }
        }

        private void CloseAllConnections()
        {
            // Only devices with an open handle are closed; CloseConnection sets each back to -1,
            // so a second call does nothing.
            foreach (MahrIntegratedWirelessDevice iDevice in StoredDevices.Values)
            {
                if (iDevice.DeviceId >= 0)
                {
                    iDevice.CloseConnection();
                }
            }
        }

        private int GenerateUniqueDeviceNumber()
        {
            // Range 1 to 63999; on a clash with a stored serial it draws again, so it relies on
            // free numbers being common.
            int serNumber = _random.Next(1, 64000);
            // Only stored serial numbers are checked; on a clash the method calls itself and draws
            // again.
            if(StoredDevices.ContainsKey(serNumber.ToString()))
            {
                return GenerateUniqueDeviceNumber();
            }
            return serNumber;
        }
    }
}
