/*
 * Keeps one receiver per Bluetooth dongle in a shared dictionary, keyed by the receiver id.
 * Receivers saved in the XML settings file are rebuilt first and marked as in error. After that,
 * the instrument library is started, and each dongle it reports either gets a new receiver or is
 * handed to the saved receiver with the same id. Dongle removals put the receiver in error, and
 * receivers with no stored devices are dropped. Listeners get UpdatedInputs whenever receivers are
 * added or removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Telvatec.Common.Logging;
using Telvatec.Mdm.Interface;

namespace Telvatec.Mdm.Plugins
{
    /// <summary>
    /// One receiver per Bluetooth dongle. The instrument library is started on load and reports
    /// its dongles once it has finished initialising; saved receivers wait with an error until
    /// their dongle is reported.
    /// </summary>
    public class SylvacBluetoothPlugin : IInputPlugin
    {
        private static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// A receiver id is this prefix plus the dongle's unique id.
        /// </summary>
        private const string IdPrefix = "SylvacBluetooth_";

        /// <summary>
        /// Only SylvacBluetoothReceiver instances are ever added, which the casts further down rely
        /// on; Inputs hands out this same dictionary, so callers see every later change.
        /// </summary>
        private Dictionary<string, IInputBase> _inputs;
        private string _settingsFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\TELVATEC GmbH\mdm\plugins\SylvacBluetoothConfig.xml";
        private SylvacDllWrapper _sylvacWrapper;
        /// <summary>
        /// Only AddDongle takes this lock, so two rescans reporting the same dongle cannot both
        /// reach Dictionary.Add, which would throw on the duplicate id.
        /// </summary>
        private object _lockDongles = new object();

        public SylvacBluetoothPlugin()
        {
            // Ids that differ only in letter case map to the same receiver, both for saved ids and
            // for ids built from reported dongles.
            _inputs = new Dictionary<string, IInputBase>(StringComparer.OrdinalIgnoreCase);
        }

        public IDictionary<string, IInputBase> Inputs
        {
            get { return _inputs; }
        }

        public string PluginName
        {
            get { return "SylvacBluetooth"; }
        }

        /// <summary>
        /// Lets one receiver scan at a time; exists while the plugin is loaded.
        /// </summary>
        public SylvacScanStarter ScanStarter { get; private set; }

        public event EventHandler UpdatedInputs;

        public void LoadPlugin()
        {
            _logger.Trace("LoadPlugin");
            // A new wrapper per load: the receivers of an earlier load stay subscribed to the old
            // one, which is quit and so passes nothing on.
            _sylvacWrapper = new SylvacDllWrapper();
            // Handlers are attached before Init, so notifications raised from Init onward reach
            // this plugin.
            _sylvacWrapper.EndInit += SylvacWrapperEndInit;
            _sylvacWrapper.NewDevice += SylvacWrapperNewDevice;
            _sylvacWrapper.RemoveDevice += SylvacWrapperRemoveDevice;
            ScanStarter = new SylvacScanStarter();
            // Saved receivers must be in the dictionary before Init, so a reported dongle finds
            // its receiver by id instead of getting a second one.
            LoadReceivers();
            // The receivers are made once the library reports EndInit.
            _sylvacWrapper.Init(TypeDecimalSeparator.DECIMAL_POINT);
        }

        public void UnloadPlugin()
        {
            _logger.Trace("UnloadPlugin");
            foreach (IInputBase receiver in _inputs.Values)
            {
                // Each shutdown is caught on its own, so one failing receiver does not stop the
                // others from being shut down.
                try
                {
                    ((SylvacBluetoothReceiver)receiver).ShutDownInput();
                }
                catch (Exception ex)
                {
                    _logger.WarningException(ex, "Cannot shut down {0}", receiver.Id);
                }
            }
            // Both null checks let UnloadPlugin run before any LoadPlugin or twice in a row.
            if (ScanStarter != null)
                ScanStarter.Dispose();
            ScanStarter = null;
            if (_sylvacWrapper != null)
                _sylvacWrapper.Quit();
        }

        public void SavePluginSettings()
        {
            SaveReceivers();
        }

        public void LoadPluginSettings()
        {
            // Receivers are shut down and removed, listeners are told the list is empty, then the
            // file is read again and the library restarted.
            UnloadPlugin();
            _inputs.Clear();
            UpdateInputs();
            LoadPlugin();
        }

        /// <summary>
        /// Looks for dongles again and restarts scanning on every receiver.
        /// </summary>
        public void CheckConnectedDevices()
        {
            FindDongles();
            // A copy is iterated, so the loop does not depend on the dictionary staying unchanged
            // while receivers initialise.
            foreach (IInputBase receiver in _inputs.Values.ToList())
            {
                receiver.InitializeInput();
            }
        }

        private void SylvacWrapperEndInit(object sender, EventArgs e)
        {
            _logger.Debug("Sylvac library {0} initialised", _sylvacWrapper.GetDllVersion());
            // Dongles already present when the library finishes starting are picked up here.
            FindDongles();
        }

        private void SylvacWrapperNewDevice(object sender, DeviceEventArgs e)
        {
            // The event arguments are ignored and every device is read again; known dongles only
            // get their info refreshed in AddDongle.
            FindDongles();
        }

        /// <summary>
        /// A dongle that is gone puts its receiver in error; it stays listed while it still has
        /// stored devices.
        /// </summary>
        private void SylvacWrapperRemoveDevice(object sender, DeviceEventArgs e)
        {
            IInputBase input;
            // Arg2 carries the dongle's unique id. The HasError check makes a second removal of
            // the same dongle do nothing.
            if (_inputs.TryGetValue(IdPrefix + e.Arg2, out input) && !input.HasError)
            {
                input.HasError = true;
                ((SylvacBluetoothReceiver)input).ShutDownInput();
                // A receiver with stored devices is kept, so it is still saved and AddDongle can
                // revive it when the dongle returns.
                if (input.StoredDevices.Count == 0)
                {
                    _inputs.Remove(input.Id);
                    UpdateInputs();
                }
            }
        }

        private void FindDongles()
        {
            int number = _sylvacWrapper.GetNumberDeviceConnected();
            // i is uint and number is int, so the comparison is done as long; a zero or negative
            // count gives no iterations.
            for (uint i = 0; i < number; i++)
            {
                try
                {
                    DeviceInfo info = _sylvacWrapper.GetDeviceInfo(i);
                    // Only dongles get receivers; other device types reported by the library are
                    // skipped.
                    if (info.type == TypeDevice.DONGLE_DEVICE)
                        AddDongle(info);
                }
                catch (Exception ex)
                {
                    _logger.WarningException(ex, "Cannot read device {0}", i);
                }
            }
        }

        /// <summary>
        /// Makes the receiver of a dongle, or hands the dongle to its saved receiver and clears its
        /// error.
        /// </summary>
        internal void AddDongle(DeviceInfo dongle)
        {
            lock (_lockDongles)
            {
                IInputBase input;
                // For example, unique id "A1B2" gives the receiver id "SylvacBluetooth_A1B2".
                string id = IdPrefix + dongle.uniqueId;
                if (_inputs.TryGetValue(id, out input))
                {
                    var receiver = (SylvacBluetoothReceiver)input;
                    // The dongle info is replaced on every report, so even a working receiver
                    // holds the library's latest data.
                    receiver._dongle = dongle;
                    // Only a receiver in error is re-initialised, so a working one is not
                    // restarted by each rescan.
                    if (receiver.HasError)
                    {
                        receiver.HasError = false;
                        receiver.InitializeInput();
                    }
                }
                else
                {
                    // The receiver starts active, so it starts scanning as it is made.
                    var receiver = new SylvacBluetoothReceiver(this, id, _sylvacWrapper, dongle);
                    _inputs.Add(receiver.Id, receiver);
                    // Listeners are called while _lockDongles is still held.
                    UpdateInputs();
                }
            }
        }

        private void UpdateInputs()
        {
            if (UpdatedInputs != null)
                UpdatedInputs(this, new EventArgs());
        }

        private void SaveReceivers()
        {
            // Only receivers that have instruments, or were switched off by the user, are saved;
            // the others come back with their dongle.
            XDocument xDoc = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("receivers",
                    from receiver in _inputs.Values
                    where receiver.StoredDevices.Count != 0 || !receiver.IsActive
                    select new XElement("receiver",
                        new XAttribute("ID", receiver.Id),
                        new XAttribute("Name", receiver.Name),
                        new XAttribute("isActive", receiver.IsActive),
                        new XElement("Devices",
                            from device in receiver.StoredDevices.Values
                            let measurementDevice = device as MeasurementDevice
                            select new XElement("SylvacBluetooth-Device",
                                new XAttribute("Serialnumber", device.SerialNumber),
                                new XAttribute("Name", device.Name ?? ""),
                                new XAttribute("isActive", device.IsActive),
                                new XAttribute("DeviceType", device.DeviceType ?? ""),
                                new XAttribute("Request", measurementDevice == null),
                                new XAttribute("ReactOutputID", measurementDevice == null ? "" : measurementDevice.ReactOutputId ?? ""),
                                measurementDevice?.ProtocolAttributes(),
                                measurementDevice == null ?
                                    from serialNumber in receiver.GetDeviceConfigParameter(device.SerialNumber, "RequestedDevices")
                                    select new XElement("requestedDevice", serialNumber) :
                                    from output in measurementDevice.ConnectedOutputPlugins.Values
                                    select new XElement("outputID", output.Id)
                            )
                        )
                    )
                )
            );
            try
            {
                // A failed save is only logged; the caller gets no error.
                xDoc.Save(_settingsFile);
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Cannot save file {0}", _settingsFile);
            }
        }

        private void LoadReceivers()
        {
            // Without a settings file the dictionary is left as it is.
            if (!File.Exists(_settingsFile))
                return;
            try
            {
                // The file is parsed before the dictionary is cleared, so an unreadable file
                // leaves the current receivers in place.
                XDocument xDoc = XDocument.Load(_settingsFile);
                _inputs.Clear();
                foreach (XElement xReceiver in xDoc.Descendants("receiver"))
                {
                    try
                    {
                        // A missing ID, or one shorter than the 16-character prefix, makes
                        // Substring throw; that receiver is skipped by the catch below.
                        // "SylvacBluetooth_A1B2" gives the unique id "A1B2".
                        string receiverId = (string)xReceiver.Attribute("ID");
                        // Until the library reports the dongle, only its unique id is known.
                        var dongle = new DeviceInfo { type = TypeDevice.DONGLE_DEVICE, uniqueId = receiverId.Substring(IdPrefix.Length) };
                        var receiver = new SylvacBluetoothReceiver(this, receiverId, _sylvacWrapper, dongle);
                        // The error stays until AddDongle sees a dongle with this id, clears it
                        // and initialises the receiver.
                        receiver.HasError = true;
                        foreach (XElement xDevice in xReceiver.Descendants("SylvacBluetooth-Device"))
                        {
                            try
                            {
                                string address = (string)xDevice.Attribute("Serialnumber");
                                // A device without isActive loads as inactive, while a receiver
                                // without it loads as active.
                                bool isActive = (bool?)xDevice.Attribute("isActive") ?? false;
                                DeviceBase device;
                                // SaveReceivers writes Request as true for every device that is
                                // not a MeasurementDevice, so this branch rebuilds those devices.
                                if ((bool?)xDevice.Attribute("Request") ?? false)
                                {
                                    device = new SylvacBluetoothRequestDevice(receiver, address, isActive);
                                    // The requestedDevice children are the serial numbers
                                    // SaveReceivers wrote from the RequestedDevices parameter.
                                    device.SetParameter(new ParameterValueUpdate("RequestedDevices",
                                        xDevice.Elements("requestedDevice").Select(x => (string)x).ToArray()));
                                }
                                else
                                {
                                    var measurementDevice = new SylvacBluetoothMeasurementDevice(receiver, address, isActive);
                                    measurementDevice.ReactOutputId = (string)xDevice.Attribute("ReactOutputID") ?? "";
                                    measurementDevice.LoadProtocolAttributes(xDevice);
                                    // Output links are rebuilt through "toggleRelation"; clearing
                                    // first keeps the toggle from undoing a link.
                                    measurementDevice.ConnectedOutputPlugins.Clear();
                                    foreach (XElement xOutput in xDevice.Descendants("outputID"))
                                    {
                                        measurementDevice.SetParameter(new ParameterValueUpdate("toggleRelation", new string[] { (string)xOutput }));
                                    }
                                    device = measurementDevice;
                                }
                                // The address-only constructors do not set a name or type, so both
                                // are taken from the file; a missing name falls back to the
                                // address.
                                device.Name = (string)xDevice.Attribute("Name") ?? address;
                                device.DeviceType = (string)xDevice.Attribute("DeviceType") ?? "";
                                // A device that fails to load is logged and skipped; the rest of
                                // its receiver still loads.
                                receiver.AddDeviceToStored(device);
                            }
                            catch (Exception ex)
                            {
                                _logger.WarningException(ex, "Failed to load Sylvac device");
                            }
                        }
                        receiver.IsActive = (bool?)xReceiver.Attribute("isActive") ?? true;
                        // A second receiver whose id matches an earlier one, ignoring case, makes
                        // Add throw, and it is dropped.
                        _inputs.Add(receiver.Id, receiver);
                    }
                    catch (Exception ex)
                    {
                        _logger.WarningException(ex, "Failed to load Sylvac receiver");
                    }
                }
                // Listeners are told once, after every receiver in the file has been handled.
                UpdateInputs();
            }
            catch (Exception ex)
            {
                _logger.WarningException(ex, "SylvacBluetooth failed to load settingsfile {0}", _settingsFile);
            }
        }
    }
}
