/*
 * Loads and saves the serial-port input configuration for one receiver as an XML file, and exposes
 * that receiver as the plugin's only entry in Inputs. LoadPlugin reads the file through
 * LoadReceivers and then raises UpdatedInputs. LoadPluginSettings first deactivates the receiver,
 * empties Inputs and raises UpdatedInputs so listeners see the empty state, then loads again. The
 * same receiver object lives for the plugin's whole life, and each reload clears and refills its
 * stored devices instead of creating a new one. SaveReceivers writes receivers and devices back in
 * the shape LoadReceivers reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Telvatec.Common.Logging;
using Telvatec.Mdm.Interface;

namespace Telvatec.Mdm.Plugins
{
    public class ComPortInputPlugin : IInputPlugin
    {
        private static Logger _logger = LogManager.GetLogger();
        /// <summary>
        /// Keyed by input id. It only ever holds the one receiver, under the id given in the
        /// constructor.
        /// </summary>
        private Dictionary<string, IInputBase> _inputs;
        private ComPortInputReceiver _receiver;
        /// <summary>
        /// Lies under the machine-wide common application data folder, so every user shares it.
        /// LoadReceivers reads it and SaveReceivers overwrites it.
        /// </summary>
        private string _settingsFile = string.Concat(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "\\TELVATEC GmbH\\mdm\\plugins\\ComPortInputConfig.xml");

        public ComPortInputPlugin()
        {
            _logger.Trace("ComPortPlugin Konstruktor.");
            this._inputs = new Dictionary<string, IInputBase>();
            // Built once here with a fixed id. Every reload refills this same instance rather than
            // replacing it.
            this._receiver = new ComPortInputReceiver(this, "ComPortInput_0001");
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so callers see the receiver being removed and
        /// re-added during LoadPluginSettings.
        /// </summary>
        public IDictionary<string, IInputBase> Inputs
        {
            get
            {
                return _inputs;
            }
        }

        /// <summary>
        /// Raised after each load, and also after Inputs is emptied in LoadPluginSettings. The
        /// sender is this plugin and the arguments are empty.
        /// </summary>
        public event EventHandler UpdatedInputs;

        public string PluginName
        {
            get
            {
                _logger.Trace("ComPortPlugin PluginName.");
                return "ComPort";
            }
        }

        /// <summary>
        /// Must not run twice unless Inputs is emptied in between. LoadReceivers adds the receiver
        /// with Dictionary.Add, which throws on an id that is already present, so
        /// LoadPluginSettings clears Inputs first.
        /// </summary>
        public void LoadPlugin()
        {
            _logger.Trace("ComPortPlugin LoadPlugin.");
            LoadReceivers();
            if (UpdatedInputs != null)
            {
                UpdatedInputs(this, new EventArgs());
            }
        }

        public void UnloadPlugin()
        {
            _logger.Trace("ComPortPlugin UnloadPlugin.");
            // Switched off through IsActive, so that LoadReceivers' IsActive = true starts the
            // devices again.
            _receiver.IsActive = false;
        }

        /// <summary>
        /// A failed file write is logged inside SaveReceivers and is not rethrown.
        /// </summary>
        public void SavePluginSettings()
        {
            _logger.Trace("ComPortPlugin SavePluginSettings.");
            SaveReceivers();
        }

        /// <summary>
        /// The order matters: deactivating, then clearing, lets LoadReceivers add the receiver
        /// again and switch it back on.
        /// </summary>
        public void LoadPluginSettings()
        {
            UnloadPlugin();
            _inputs.Clear();

            if (UpdatedInputs != null)
            {
                UpdatedInputs(this, new EventArgs());
            }
            LoadPlugin();
        }

        /// <summary>
        /// A missing file, an unreadable file or a file with no receiver element each leave the
        /// receiver in Inputs and active. Otherwise each receiver element clears Inputs and the
        /// receiver's stored devices and refills them, so only the devices of the last element
        /// processed remain.
        /// </summary>
        public void LoadReceivers()
        {
            _logger.Trace("ComPortPlugin LoadReceivers.");
            this._inputs.Add(this._receiver.Id, this._receiver);

            if (File.Exists(_settingsFile))
            {
                try
                {
                    XDocument settings;
                    // DTD processing is prohibited and no resolver is set, so the file cannot pull
                    // in external entities.
                    using (XmlReader reader = XmlReader.Create(_settingsFile, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                    {
                        settings = XDocument.Load(reader);
                    }
                    // SaveReceivers filters out receivers without stored devices, so a file it
                    // wrote has no receiver element when no receiver had any device.
                    if (settings.Descendants("receiver").Count() == 0)
                    {
                        _receiver.IsActive = true;
                    }
                    else
                    {
                        foreach (XElement element in settings.Descendants("receiver"))
                        {
                            // Inputs is cleared per element because the receiver was already added
                            // above and is added again at the end of this block.
                            _inputs.Clear();
                            try
                            {
                                _receiver.StoredDevices.Clear();
                                // Descendants is used rather than Elements, so the Devices wrapper
                                // that SaveReceivers puts around each device is skipped over.
                                foreach (XElement item in element.Descendants("comPort-Device"))
                                {
                                    try
                                    {
                                        string portname = (string)item.Attribute("PortName") ?? "";
                                        string serial = (string)item.Attribute("Serialnumber");
                                        ComPortInputDevice comPortInputDevice = new ComPortInputDevice(_receiver, serial, portname);

                                        // BaudRate is the one setting without a fallback. A
                                        // missing or non-numeric value throws, the outer catch
                                        // logs it, and the device is never added to the stored
                                        // devices. For example, BaudRate="abc" drops that device,
                                        // while the devices after it still load.
                                        comPortInputDevice.BaudRate = (int)item.Attribute("BaudRate");
                                        try
                                        {
                                            // Casting a missing attribute to int throws, so an
                                            // absent Databits falls back to 8.
                                            comPortInputDevice.Databits = (int)item.Attribute("Databits");
                                        }
                                        catch
                                        {
                                            comPortInputDevice.Databits = 8;
                                        }

                                        try
                                        {
                                            comPortInputDevice.DtrEnabled = (bool)item.Attribute("DtrEnabled");
                                        }
                                        catch
                                        {
                                            comPortInputDevice.DtrEnabled = true;
                                        }

                                        System.IO.Ports.Handshake temp_Hanshake = System.IO.Ports.Handshake.None;
                                        try
                                        {
                                            // A missing attribute makes .Value throw, which is
                                            // caught below and leaves None. Text that TryParse
                                            // rejects sets the out value to the enum's zero value,
                                            // which for Handshake is also None.
                                            Enum.TryParse<System.IO.Ports.Handshake>(item.Attribute("Handshake").Value, out temp_Hanshake);
                                        }
                                        catch { }
                                        comPortInputDevice.Handshake = temp_Hanshake;

                                        System.IO.Ports.Parity temp_Parity = System.IO.Ports.Parity.None;
                                        try
                                        {
                                            // This follows the same pattern as Handshake, and
                                            // Parity's zero value is None too, so both failure
                                            // paths end at None.
                                            Enum.TryParse<System.IO.Ports.Parity>(item.Attribute("Parity").Value, out temp_Parity);
                                        }
                                        catch
                                        {

                                        }
                                        comPortInputDevice.Parity = temp_Parity;

                                        try
                                        {
                                            comPortInputDevice.RtsEnabled = (bool)item.Attribute("RtsEnabled");
                                        }
                                        catch
                                        {
                                            comPortInputDevice.RtsEnabled = false;
                                        }

                                        System.IO.Ports.StopBits temp_Stopbits = System.IO.Ports.StopBits.One;
                                        try
                                        {
                                            // Text that does not parse keeps One, not the zero
                                            // value None, which a port refuses.
                                            if (!Enum.TryParse<System.IO.Ports.StopBits>(item.Attribute("Stopbits").Value, out temp_Stopbits))
                                            {
                                                temp_Stopbits = System.IO.Ports.StopBits.One;
                                            }
                                        }
                                        catch
                                        {

                                        }
                                        comPortInputDevice.Stopbits = temp_Stopbits;
                                        // The string cast of a missing attribute gives null, which
                                        // could not be saved again, so the defaults apply then.
                                        comPortInputDevice.InstanceName = (string)item.Attribute("InstanceName") ?? "";
                                        string name = "";
                                        try
                                        {
                                            name = (string) item.Attribute("Name");
                                            if (name == null)
                                            {
                                                name = "ComPortDevice";
                                            }
                                        }
                                        catch
                                        {
                                            name = "ComPortDevice";
                                        }
                                        comPortInputDevice.Name =name;

                                        try
                                        {
                                            comPortInputDevice.DeviceType = (string)item.Attribute("DeviceType") ?? "ComPort";
                                        }
                                        catch
                                        {
                                            comPortInputDevice.DeviceType = "ComPort";
                                        }

                                        try
                                        {
                                            comPortInputDevice.ReactOutputId = (string)item.Attribute("ReactOutputID") ?? "";
                                        }
                                        catch
                                        {
                                            comPortInputDevice.ReactOutputId = "";
                                        }
                                        // Reads the protocol attributes that ProtocolAttributes
                                        // writes on save, from the same element.
                                        comPortInputDevice.LoadProtocolAttributes(item);

                                        // Relations are cleared, then rebuilt from the outputID
                                        // children, each one sent through SetParameter as a
                                        // toggleRelation update.
                                        comPortInputDevice.ConnectedOutputPlugins.Clear();
                                        foreach (XElement outputIdElemente in item.Descendants("outputID"))
                                        {
                                            if ((string)outputIdElemente != null)
                                            {
                                                ParameterValueUpdate toggleMessage = new ParameterValueUpdate("toggleRelation", new[] { (string)outputIdElemente });
                                                comPortInputDevice.SetParameter(toggleMessage);
                                            }
                                        }

                                        // The device is stored before its IsActive flag is set, so
                                        // activation happens on a device the receiver already
                                        // holds.
                                        _receiver.AddDeviceToStored(comPortInputDevice);

                                        var isActive = false;
                                        try
                                        {
                                            // A missing or malformed isActive leaves the device
                                            // inactive.
                                            isActive = (bool)item.Attribute("isActive");
                                        }
                                        catch { }

                                        comPortInputDevice.IsActive = isActive;
                                    }
                                    catch (Exception e3)
                                    {

                                        _logger.WarningException(e3, "Cannot load ComPortInput Config");
                                    }
                                }
                                // The receiver is put back into the inputs whether or not a device
                                // loaded.
                                if (_receiver.StoredDevices.Count > 0)
                                {
                                    _inputs.Add(_receiver.Id, _receiver);
                                    // A missing isActive on the receiver element throws after the
                                    // add. The catch below logs it, and the receiver stays in
                                    // Inputs with its activity unchanged.
                                    _receiver.IsActive = (bool)element.Attribute("isActive");
                                }
                                else
                                {
                                    _inputs.Add(_receiver.Id, _receiver);
                                    // With no device loaded, the receiver is switched on whatever
                                    // its stored flag says.
                                    _receiver.IsActive = true;
                                }
                            }
                            catch (Exception e4)
                            {
                                _logger.WarningException(e4, "Cannot load ComPortInput Config");
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any read or parse error switches the receiver on, as in the case where no
                    // file exists.
                    _logger.WarningException(e, "ComPort failed to load settingsFile: {0}", this._settingsFile);
                    _receiver.IsActive = true;
                }
            }
            else
            {
                _receiver.IsActive = true;
            }
        }

        /// <summary>
        /// Builds one receiver element per input that holds devices. Each device is wrapped in its
        /// own Devices element, with its serial settings as attributes and one outputID child per
        /// connected output. Enum settings are written by name, e.g. Handshake.None as "None",
        /// which Enum.TryParse reads back. Booleans are written as "true" or "false", which the
        /// bool casts in LoadReceivers accept.
        /// </summary>
        public void SaveReceivers()
        {
            _logger.Trace("ComPortPlugin SaveReceivers.");
            var settings = new XDocument(
                new XDeclaration("1.1", "ISO-8859-1", "yes"),
                    new XElement("receivers",
                        (from receiver
                            in _inputs.Values
                         where receiver.StoredDevices.Count != 0
                         select
                         new XElement("receiver",
                         new XAttribute("ID", receiver.Id),
                         new XAttribute("Name", receiver.Name),
                         new XAttribute("isActive", receiver.IsActive),
                         from device
                            in receiver.StoredDevices.Values.Cast<MeasurementDevice>()
                         select
                         new XElement("Devices",
                            new XElement("comPort-Device",
                                new XAttribute("Serialnumber", device.SerialNumber),
                                new XAttribute("Name", device.Name),
                                new XAttribute("isActive", device.IsActive),
                                new XAttribute("DeviceType", device.DeviceType),
                                new XAttribute("ReactOutputID", device.ReactOutputId),
                                device.ProtocolAttributes(),
                                new XAttribute("InstanceName", ((ComPortInputDevice)device).InstanceName),
                                new XAttribute("BaudRate", ((ComPortInputDevice)device).BaudRate),
                                new XAttribute("Databits", ((ComPortInputDevice)device).Databits),
                                new XAttribute("DtrEnabled", ((ComPortInputDevice)device).DtrEnabled),
                                new XAttribute("Handshake", ((ComPortInputDevice)device).Handshake),
                                new XAttribute("Parity", ((ComPortInputDevice)device).Parity),
                                new XAttribute("RtsEnabled", ((ComPortInputDevice)device).RtsEnabled),
                                new XAttribute("Stopbits", ((ComPortInputDevice)device).Stopbits),
                                new XAttribute("PortName", ((ComPortInputDevice)device).PortName),
                                from output
                                    in device.ConnectedOutputPlugins.Values
                                select
                                new XElement("outputID", output.Id)
                            )
                         )
                         )
                    )
                 )
            );
            // The ISO-8859-1 name in the declaration is replaced with UTF-8's header name before
            // saving, and XDocument.Save writes the file in the encoding the declaration names.
            settings.Declaration.Encoding = System.Text.Encoding.UTF8.HeaderName;

            try
            {
                // Save failures are logged; the settings on disk then stay as they were.
                settings.Save(_settingsFile);
            }
            catch (Exception e)
            {
                _logger.WarningException(e, "ComPort failed to save settingsFile: {0}", this._settingsFile);
            }
        }
    }
}
