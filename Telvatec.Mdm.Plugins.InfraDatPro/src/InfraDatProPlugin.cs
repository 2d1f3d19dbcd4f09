/*
 * Discovers infra-DAT receivers on FTDI USB serial adapters, keeps them in a case-insensitive
 * table keyed by receiver id, and stores their known senders in an XML settings file. LoadPlugin
 * first rebuilds receivers and senders from that file, then starts a one-shot search timer that
 * re-arms itself at a random 0.7 to 1.5 s interval while the plugin is loaded. After a change in
 * the FTDI device count, each search tick scans up to ten times, adding unseen receivers and
 * re-initialising known ones that are in error. Listeners learn of a changed table through
 * UpdatedInputs.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Telvatec.Mdm.Interface;
using Telvatec.Mdm.Plugins;
using System.Xml.Linq;
using System.Timers;
using System.Linq;
using System.IO;
using Telvatec.Common.Logging;
using Telvatec.Common.Serial;

namespace Telvatec.Mdm.Plugins
{
    public class InfraDatProPlugin : IInputPlugin
    {
        static Logger _logger = LogManager.GetLogger();
        static object _lockFindReceiverTimer = new object();

        /// <summary>
        /// Receivers keyed by an id made of "InfraDatPro_" plus the FTDI serial; the comparer makes
        /// ids that differ only in case the same key.
        /// </summary>
        Dictionary<string, IInputBase> _inputs;
        Timer _findReceiverTimer;
        /// <summary>
        /// FTDI device count seen at the last search; a change in it restarts the scan trials.
        /// </summary>
        int _numberConnectedDevices;
        bool _loaded;

        const int _getNameTrials = 10;
        /// <summary>
        /// Remaining scans before the search stops calling FindReceiver; counts down from
        /// _getNameTrials.
        /// </summary>
        int _trials;
        /// <summary>
        /// Time of the most recent scan, used to grant two more scans once a minute has passed
        /// without one.
        /// </summary>
        DateTime _lastTryWithName;

        /// <summary>
        /// Settings XML under the all-users application data folder, written by SaveReceivers and
        /// read by LoadReceivers.
        /// </summary>
        string _settingsFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\TELVATEC GmbH\mdm\plugins\infra-DAT-Config.xml";

        public InfraDatProPlugin()
        {
            _inputs = new Dictionary<string, IInputBase>(StringComparer.OrdinalIgnoreCase);
            _loaded = false;
            // One-shot timer: each elapse sets a new Interval instead of repeating at a fixed
            // rate, see FindReceiverTimer_Elapsed.
            _findReceiverTimer = new Timer(2000.0);
            _findReceiverTimer.AutoReset = false;
            _findReceiverTimer.Elapsed += FindReceiverTimer_Elapsed;
        }

        public IDictionary<string, IInputBase> Inputs
        {
            get { return _inputs; }
        }

        public string PluginName
        {
            get { return "InfraDatPro"; }
        }

        /// <summary>
        /// Resetting the count to 0 makes the first search treat any attached adapter as a change
        /// and start ten scans. Receivers from the file are in place before the timer can add new
        /// ones.
        /// </summary>
        public void LoadPlugin()
        {
            _loaded = true;
            _numberConnectedDevices = 0;
            LoadReceivers();
            _findReceiverTimer.Enabled = true;
        }

        /// <summary>
        /// Clearing _loaded stops the search timer from re-arming itself; every receiver is shut
        /// down but stays in the table.
        /// </summary>
        public void UnloadPlugin()
        {
            _loaded = false;
            _findReceiverTimer.Enabled = false;
            foreach(IInputBase receiver in _inputs.Values)
            {
                ((InfraDatProReceiver)receiver).ShutDownInput();
            }
        }

        public void SavePluginSettings()
        {
            SaveReceivers();
        }

        /// <summary>
        /// Writes only receivers that have stored senders or were switched inactive; an active
        /// receiver with no senders is left out and is added again by FindReceiver when its adapter
        /// is found. Each sender keeps its serial number, name, active flag, type, ReactOutputID,
        /// protocol attributes and one outputID element per connected output plugin.
        /// </summary>
        private void SaveReceivers()
        {
            XDocument xDoc = new XDocument(
                new XDeclaration("1.1", "utf-8", "yes"),
                new XElement("receivers",
                    from receiver in _inputs.Values where receiver.StoredDevices.Count != 0 || !receiver.IsActive  
                    select 
                        new XElement("receiver",
                            new XAttribute("ID", receiver.Id),
                            new XAttribute("Name", receiver.Name),
                            new XAttribute("isActive", receiver.IsActive),
                            new XElement("Devices",
                                from device in receiver.StoredDevices.Values.Cast<MeasurementDevice>()
                                select 
                                    new XElement("infra-DAT-Device",
                                        new XAttribute("Serialnumber", device.SerialNumber),
                                        new XAttribute("Name", device.Name),
                                        new XAttribute("isActive", device.IsActive),
                                        new XAttribute("DeviceType", device.DeviceType),
                                        new XAttribute("ReactOutputID", device.ReactOutputId),
                                        device.ProtocolAttributes(),
                                        from output in device.ConnectedOutputPlugins.Values
                                        select new XElement("outputID", output.Id)

                                    )

                            )

                        )
                )
            );
            xDoc.Save(_settingsFile);
        }

        /// <summary>
        /// Rebuilds the receiver table from the settings file. A missing or unreadable file leaves
        /// the table untouched, because Clear runs only after the load succeeded. A receiver or
        /// sender whose entry throws is logged and skipped alone. Loaded receivers start with
        /// HasError set, so they are opened only once FindReceiver sees their adapter.
        /// </summary>
        private void LoadReceivers()
        {
            if (File.Exists(_settingsFile))
            {
                try
                {
                    XDocument xDoc = XDocument.Load(_settingsFile);                   
                    _inputs.Clear();
                    foreach (XElement xReceiver in xDoc.Descendants("receiver"))
                    {
                        try
                        {
                            // Mitgespeichrte Daten holen
                            FtdiReceiver.FTDIDevice FTDIreceiver = new FtdiReceiver.FTDIDevice();

                            string receiverId = (string)xReceiver.Attribute("ID");

                            // *Übergang von alt nach neu (Damit die Bestehenden Quellen nicht in einem neuem ganz gezählt werden*
                            if (receiverId.StartsWith("InfraDat-"))
                            {
                                // Example: a stored id "InfraDat-X1" becomes "InfraDatPro_X1", so
                                // it matches the key FindReceiver builds for the same adapter.
                                receiverId = receiverId.Replace("InfraDat-", "InfraDatPro_");
                            }

                            // Strips the 12-character prefix "InfraDatPro_" to get the FTDI
                            // serial; an id shorter than 12 characters throws here and the
                            // receiver is skipped.
                            FTDIreceiver.FTDISerialNumber = receiverId.Substring(12);

                            // neues Objekt des Infra-Dat-Receievers
                            InfraDatProReceiver receiver = new InfraDatProReceiver(this, receiverId, FTDIreceiver);
                            // Mitgespeichrte Devices holen 
                            foreach (XElement xDevice in xReceiver.Descendants("infra-DAT-Device"))
                            {
                                try
                                {
                                    // neues Device
                                    string seriennummer = (string)xDevice.Attribute("Serialnumber");
                                    InfraDatProDevice device = new InfraDatProDevice(receiver, seriennummer);

                                    try
                                    {
                                        // A missing or non-boolean isActive throws, and the sender
                                        // falls back to inactive.
                                        device.IsActive = (bool)xDevice.Attribute("isActive");
                                    }
                                    catch
                                    {
                                        device.IsActive = false;
                                    }
                                    // Casting a missing attribute to string yields null, not an
                                    // exception, so the fallbacks are also given for null, which
                                    // could not be saved again.
                                    try
                                    {
                                        device.Name = (string)xDevice.Attribute("Name") ?? "infra-DAT " + device.SerialNumber;
                                    }
                                    catch
                                    {
                                        device.Name = "infra-DAT " + device.SerialNumber;
                                    }
                                    try
                                    {
                                        device.DeviceType = (string)xDevice.Attribute("DeviceType") ?? "infra-DAT";
                                    }
                                    catch
                                    {
                                        device.DeviceType = "infra-DAT";
                                    }
                                    try
                                    {
                                        device.ReactOutputId = (string)xDevice.Attribute("ReactOutputID") ?? "";
                                    }
                                    catch
                                    {
                                        device.ReactOutputId = "";
                                    }
                                    device.LoadProtocolAttributes(xDevice);
                                    // Relations are rebuilt only from the saved outputID elements,
                                    // each applied through the device's toggleRelation parameter.
                                    device.ConnectedOutputPlugins.Clear();
                                    foreach (XElement xOutput in xDevice.Descendants("outputID"))
                                    {
                                        if ((string)xOutput != null)
                                        {
                                            ParameterValueUpdate parameterValueUpdate = new ParameterValueUpdate("toggleRelation", new string[] { (string)xOutput });
                                            device.SetParameter(parameterValueUpdate);
                                        }
                                    }
                                    receiver.AddDeviceToStored(device);
                                }
                                catch(Exception exo)
                                {
                                    _logger.WarningException(exo, "Failed to load infra-DAT device");
                                }
                            }

                            // mitgespeicherter isActive-Status
                            bool isActive = (bool)xReceiver.Attribute("isActive");

                            // Applies the same filter as SaveReceivers. The receiver's isActive is
                            // read above with a cast that throws when the attribute is missing,
                            // which skips the whole receiver.
                            if (receiver.StoredDevices.Count > 0 || !isActive)
                            {
                                _inputs.Add(receiver.Id, receiver);
                                receiver.IsActive = isActive;
                            }
                        }
                        catch (Exception exr)
                        {
                            _logger.WarningException(exr, "Failed to load infra-DAT receiver");
                        }
                    }
                    // Raised once after all receivers are read, even if none were added.
                    UpdateInputs();
                }
                catch (Exception ex)
                {
                    _logger.WarningException(ex, "infraDat failed to load settingsfile");
                }
            }
        }

        public event EventHandler UpdatedInputs;

        /// <summary>
        /// Decides whether to scan. A change in the FTDI device count arms ten scans, one per tick;
        /// once they are used up, a gap of over a minute since the last scan grants two more.
        /// Example: plugging in an adapter moves the count from 1 to 2, so the next ten ticks,
        /// roughly 7 to 15 s, each call FindReceiver.
        /// </summary>
        private void FindReceiverTimer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            _logger.Trace("Search for infra-DAT Receiver");
            int newNumberFtdis = FtdiReceiver.GetNumberOfFtdiDevices();
            _logger.Debug("Ftdi Devices old: {0}, new {1}", _numberConnectedDevices, newNumberFtdis);

            if (newNumberFtdis != _numberConnectedDevices)
            {
                _numberConnectedDevices = newNumberFtdis;
                _trials = _getNameTrials;
                _logger.Debug("Set Trials to {0}", _trials);
            }
            if (_trials != 0)
            {
                _trials--;
                _logger.Debug("FindReceiver and try again {0} times", _trials);
                _lastTryWithName = DateTime.Now;
                FindReceiver();
            }
            else
            {
                // Also true on the first tick when no adapter is present, as _lastTryWithName
                // still holds its default minimum value.
                if ((DateTime.Now - _lastTryWithName) > new TimeSpan(0,1,0))
                {
                    _trials = 2;
                }
            }
            if (_loaded)
            {
                // The one-shot timer has stopped by now, and setting Interval arms it again, so
                // searching continues only while _loaded. Next yields 700 to 1499 ms.
                _findReceiverTimer.Interval = new Random().Next(700, 1500);
            }
        }

        /// <summary>
        /// Scans all FTDI adapters and treats those whose description holds both marker words as
        /// receivers. A known receiver is re-initialised only when it is in error, so healthy ones
        /// are left alone on repeated scans. An unknown one is added as active, and a single
        /// UpdatedInputs is raised after the loop. Any exception from the FTDI query ends the scan
        /// and is logged.
        /// </summary>
        private void FindReceiver()
        {
            _logger.Trace("FindReceiver()");
            try
            {
                FtdiReceiver.FTDIDevice[] devices = FtdiReceiver.GetFtdiDevices();

                bool newDevice = false;

                List<string> receiverIds = new List<string>();

                foreach (FtdiReceiver.FTDIDevice device in devices)
                {
                    // Parameter um Geräte aus anderen Ftdi Seriendevices zu identifizieren
                    if (device.FTDIDescription.IndexOf("telvatec", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        device.FTDIDescription.IndexOf("transceiver", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        string id = "InfraDatPro_" + device.FTDISerialNumber;
                        receiverIds.Add(id);
                        if (_inputs.ContainsKey(id))
                        {
                            _logger.Debug("InfraDatPro old Device found: {0}", device.FTDISerialNumber);
                            //alt Geräte wieder einbinden
                            if (_inputs[id].HasError)
                            {
                                _inputs[id].HasError = false;
                                _inputs[id].InitializeInput();
                            }
                        }
                        else
                        {
                            _logger.Debug("InfraDatPro new Device found: {0}", device.FTDISerialNumber);
                            //neue Geräte einbinden
                            InfraDatProReceiver receiver = new InfraDatProReceiver(this, id, device);
                            // Cleared here because the constructor starts every receiver in error;
                            // a receiver loaded from the file keeps HasError until the branch
                            // above resets it.
                            receiver.HasError = false;
                            _inputs.Add(receiver.Id, receiver);

                            receiver.IsActive = true;

                            newDevice = true;
                        }
                    }
                }
                if (newDevice)
                {
                    UpdateInputs();
                }
            }
            catch(Exception e)
            {
                _logger.ErrorException("Error FindReceiver", e);
            }
        }

        /// <summary>
        /// Public so receivers can announce a change, as ReceiverLost does after removing itself.
        /// </summary>
        public void UpdateInputs()
        {
            if (UpdatedInputs != null) UpdatedInputs(this, new EventArgs());
        }

        /// <summary>
        /// Raises UpdatedInputs with an empty table between unloading and reloading, so listeners
        /// see it empty before LoadPlugin rebuilds it from the file and restarts the search.
        /// </summary>
        public void LoadPluginSettings()
        {
            UnloadPlugin();
            _inputs.Clear();
            if (UpdatedInputs != null)
                UpdatedInputs(this, new EventArgs());
            LoadPlugin();
        }
    }
}
