/*
 * Keeps the manual-input receivers in a dictionary keyed by receiver Id, stores them with their
 * devices and output links in an XML file, and rebuilds them from that file. LoadPluginSettings
 * switches the current receivers off, empties the dictionary and raises UpdatedInputs, then
 * LoadPlugin calls LoadReceivers, which builds each receiver through ParseReceiver and its devices
 * through ParseDevice. If nothing loads, one default receiver is created and UpdatedInputs is
 * raised again. SavePluginSettings writes the dictionary back with the element and attribute names
 * the loader reads, casting each entry to ManualInputReceiver.
 */
using Telvatec.Common;
using Telvatec.Common.Logging;
using Telvatec.Mdm.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using Telvatec.Common.Serial;



namespace Telvatec.Mdm.Plugins
{
    /// <summary>
    /// Klasse für ein ManualInputPlugin
    /// </summary>
    public class ManualInputPlugin : IInputPlugin
    {
        private static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// Dateiort der Input-Settings
        /// </summary>
        private string _settingsFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\TELVATEC GmbH\\mdm\\plugins\\ManualInputConfig.xml";

        /// <summary>
        /// der Name des Input-Plugins.
        /// </summary>
        public string PluginName
        {
            get
            {
                _logger.Trace("ManualInputPlugin PluginName.");
                // The same string becomes the initial Name of each ManualInputReceiver, whose
                // constructor copies it.
                return "ManualInput";
            }
        }

        /// <summary>
        /// Eingänge des Input-Plugins.
        /// </summary>
        private Dictionary<string, IInputBase> _inputs;

        /// <summary>
        /// Referenz auf die geladenen Inputs
        /// </summary>
        public IDictionary<string, IInputBase> Inputs
        {
            get
            {
                _logger.Trace("ManualInputPlugin Receivers Get.");
                // Returns the backing dictionary itself, so callers see later loads and clears as
                // they happen.
                return _inputs;
            }
        }

        /// <summary>
        /// Konstruktor
        /// </summary>
        public ManualInputPlugin()
        {
            _logger.Trace("ManualInputPlugin Konstruktor.");
            // The dictionary starts empty; nothing is read until LoadPlugin or LoadPluginSettings
            // runs.
            _inputs = new Dictionary<string, IInputBase>();
        }

        /// <summary>
        /// Speichert die Receiver-Settings
        /// </summary>
        public void SavePluginSettings()
        {
            _logger.Trace("ManualInputPlugin SavePluginSettings.");
            SaveReceivers();
        }

        /// <summary>
        /// Lädt die Receiver-Settings und erstellt die Receiver neu.
        /// </summary>
        public void LoadPluginSettings()
        {
            // Receivers are switched off while they can still be reached through _inputs; once the
            // dictionary is cleared, this class no longer holds them.
            UnloadPlugin();
            _inputs.Clear();
            // alle Devices und EventHandler löschen
            if (UpdatedInputs != null)
            {
                // This first event reports an empty set, so listeners drop the old receivers
                // before LoadPlugin adds the new ones and raises the event again.
                UpdatedInputs(this, new EventArgs());
            }

            LoadPlugin();

        }

        /// <summary>
        /// Speichert die Receiver-Einstellungen in einer XML-Datei.
        /// </summary>
        private void SaveReceivers()
        {
            _logger.Trace("ManualInputPlugin SaveReceivers.");
            // Attribute names and their case ("ID", "isActive", "Serialnumber", "ReactOutputID")
            // must match what ParseReceiver and ParseDevice read back. Each connected output is
            // written as an outputID element holding only its Id.
            XDocument settingsXML = new XDocument(
                new XDeclaration("1.1", "utf-8", "yes"),
                new XElement("receivers",
                    from receiver in _inputs.Values
                    select (new XElement("receiver",
                        new XAttribute("ID", receiver.Id),
                        new XAttribute("Name", receiver.Name),
                        new XAttribute("ManualFormat", ((ManualInputReceiver)receiver).ManualFormat),
                        new XAttribute("ComPort", ((ManualInputReceiver)receiver).ComPort),
                        new XAttribute("BaudRate", ((ManualInputReceiver)receiver).BaudRate),
                        new XAttribute("isActive", receiver.IsActive),
                        new XElement("Devices",
                            from device in receiver.StoredDevices.Values.Cast<MeasurementDevice>()
                            select new XElement("Manual-Input-Device",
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
                    ))
                )
            );
            // No catch here, so a failed write reaches the caller of SavePluginSettings.
            settingsXML.Save(_settingsFile);
        }




        /// <summary>
        /// Lädt die Receiver
        /// </summary>
        public void LoadPlugin()
        {
            _logger.Trace("ManualInputPlugin LoadPlugin.");
            LoadReceivers();
        }


        /// <summary>
        /// Lädt die Receiver-Einstellungen aus der XML-Datei und erstellt die Receiver und Devices zur Laufzeit.
        /// </summary>
        public void LoadReceivers()
        {
            _logger.Trace("ManualInputPlugin LoadReceivers.");
            // Clearing here makes this method replace the loaded set instead of adding to it,
            // whether it is called through LoadPluginSettings or directly.
            _inputs.Clear();
            if (File.Exists(_settingsFile))
            {
                try
                {

                    // This catch handles failures of the file as a whole, such as malformed XML;
                    // errors in a single receiver or device are caught further down and skip only
                    // that entry.
                    XDocument settingsXML = XDocument.Load(_settingsFile);

                    // Descendants finds receiver elements at any depth, not only directly under
                    // the root.
                    var receiverList = settingsXML.Descendants("receiver");
                    foreach (var receiver in receiverList)
                    {
                        ParseReceiver(receiver);
                    }
                }
                catch (Exception ex)
                {
                    _logger.WarningException(ex, "ManualInputPlugin failed to load settingsfile");
                }
            }

            // A missing file, an unreadable file or every receiver failing leaves the count at 0,
            // so at least one receiver exists after loading.
            if (_inputs.Count == 0)
            {
                CreateBasicReceiver();
            }

            if (UpdatedInputs != null)
            {
                UpdatedInputs(this, new EventArgs());
            }
        }


        /// <summary>
        /// Lädt einen Receiver aus einer XML-Datei und weist diesem neue Devices zu.
        /// </summary>
        /// <param name="receiverElement">XML-Element mit Receiver-Informationen</param>
        private void ParseReceiver(XElement receiverElement)
        {
            try
            {
                // A missing ID casts to null; at the latest the dictionary Add below then throws,
                // the outer catch logs it and this receiver is skipped.
                string receiverId = (string)receiverElement.Attribute("ID");

                var receiver = new ManualInputReceiver(this, receiverId);
                try
                {
                    // A string cast of a missing attribute yields null instead of throwing, so
                    // these catches only handle setter failures. Example: no ManualFormat
                    // attribute gives null, Equals throws inside ChangeManualFormat, the catch
                    // passes "", which is rejected, and the constructor's "Manual10" stays.
                    receiver.ManualFormat = (string)receiverElement.Attribute("ManualFormat");
                }
                catch
                {
                    receiver.ManualFormat = "";
                }

                try
                {
                    // ChangeComPort acts only when the value differs from the current port name.
                    receiver.ComPort = (string)receiverElement.Attribute("ComPort");
                }
                catch
                {
                    receiver.ComPort = "";
                }

                try
                {
                    // The BaudRate setter catches its own parse errors, so a missing or
                    // non-numeric value is only logged and the 9600 set by
                    // InitializeStandardSerialPort stays.
                    receiver.BaudRate = (string)receiverElement.Attribute("BaudRate");
                }
                catch
                {
                    receiver.BaudRate = "";
                }

                // Devices are collected from any depth under this receiver element, so they end up
                // in this receiver only.
                var deviceList = receiverElement.Descendants("Manual-Input-Device");
                foreach (var device in deviceList)
                {
                    ParseDevice(receiver, device);
                }
                // A second receiver with an ID already present makes Add throw; the outer catch
                // logs it and that receiver, with its parsed devices, is dropped.
                _inputs.Add(receiver.Id, receiver);
                try
                {
                    // Casting a missing or non-boolean attribute to bool throws, so such a
                    // receiver is switched off; a valid value is passed on as "True" or "False".
                    var isActive = (bool)receiverElement.Attribute("isActive");
                    receiver.SetInputConfigParameter("isActive", new string[] { isActive.ToString() });
                }
                catch
                {
                    receiver.SetInputConfigParameter("isActive", new string[] { "false" });
                }
                // Update-Event an den MDM-Manager erst auslösen lassen, wenn alle Receiver und Devices geladen wurden.
            }
            catch (Exception ex)
            {
                _logger.WarningException(ex, "ManualInputPlugin failed to parse receiver");
            }
        }




        /// <summary>
        /// Parsed eine XElement zu einem Device des Receivers.
        /// </summary>
        /// <param name="deviceElement"></param>
        private void ParseDevice(ManualInputReceiver receiver, XElement deviceElement)
        {
            try
            {
                // A missing Serialnumber casts to null and is passed to the device as is.
                string serialnumber = (string)deviceElement.Attribute("Serialnumber");

                var device = new ManualInputDevice(receiver, serialnumber);
                try
                {
                    device.Name = (string)deviceElement.Attribute("Name");
                }
                catch
                {
                    device.Name = device.SerialNumber;
                }

                try
                {
                    // A missing or invalid isActive throws on the bool cast and leaves the device
                    // inactive; the receiver's parse methods pass no values from inactive devices.
                    device.IsActive = (bool)deviceElement.Attribute("isActive");
                }
                catch
                {
                    device.IsActive = false;
                }
                try
                {
                    device.DeviceType = (string)deviceElement.Attribute("DeviceType");
                }
                catch
                {
                    device.DeviceType = "Manual";
                }

                try
                {
                    device.ReactOutputId = (string)deviceElement.Attribute("ReactOutputID");
                }
                catch
                {
                    device.ReactOutputId = "";
                }
                device.LoadProtocolAttributes(deviceElement);

                // The constructor has linked the preset output already; cleared first, so the
                // stored relations are replayed onto an empty list.
                device.ConnectedOutputPlugins.Clear();
                // Each stored outputID is applied as a "toggleRelation" parameter carrying the
                // element's text.
                foreach (XElement outputId in deviceElement.Descendants("outputID"))
                {
                    if (outputId != null)
                    {
                        device.SetParameter(new ParameterValueUpdate("toggleRelation", new string[] { (string)outputId }));
                    }
                }

                // The device is stored only after all its settings are applied; an exception
                // before this point drops this device, while the receiver still loads.
                receiver.AddDeviceToStored(device);
            }
            catch (Exception ex)
            {
                _logger.WarningException(ex, "Failed to load Manual-Input-device");
            }
        }


        /// <summary>
        /// Ereignishandler, der ausgelöst wird, wenn sich die Eingabegeräte geändert haben.
        /// </summary>
        public event EventHandler UpdatedInputs;

        /// <summary>
        /// erstellt ein Basiseingabegerät
        /// </summary>
        public void CreateBasicReceiver()
        {
            // Added to the dictionary before activation, in the same order ParseReceiver uses.
            var receiver = new ManualInputReceiver(this, "ManualInput_0001");
            _inputs.Add(receiver.Id, receiver);
            receiver.SetInputConfigParameter("isActive", new string[] { "true" });
            receiver.AddDevice("1");
        }


        /// <summary>
        /// entlädt das Plugin
        /// </summary>
        public void UnloadPlugin()
        {
            _logger.Trace("ManualInputPlugin UnloadPlugin.");
            // Switching the receivers off closes their ports, so the receivers loaded next read
            // alone.
            foreach (IInputBase receiver in _inputs.Values)
            {
                // Only IsActive is set here; the receivers stay in the dictionary until the caller
                // clears it.
                receiver.IsActive = false;
            }
        }
    }
}
