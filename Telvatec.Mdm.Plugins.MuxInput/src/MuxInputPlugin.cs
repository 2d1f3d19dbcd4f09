/*
 * Keeps the set of multiplexer serial receivers for the host, saves them to an XML file and
 * rebuilds them from it. LoadPluginSettings first switches the old receivers off and empties the
 * set, then LoadPlugin calls LoadReceivers. LoadReceivers hands each receiver element to
 * ParseReceiver, which in turn hands each nested device element to ParseDevice. If nothing usable
 * was read, LoadReceivers adds one default receiver. SaveReceivers writes the same element and
 * attribute names that the parsers search for, so both sides must change together. UpdatedInputs
 * is raised after the set is replaced, so listeners can re-read Inputs.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using Telvatec.Mdm.Interface;
using System.IO;
using Telvatec.Common.Logging;

namespace Telvatec.Mdm.Plugins
{
    public class MuxInputPlugin : IInputPlugin
    {
        /// <summary>
        /// Fixed path under the machine-wide application data folder. XDocument.Save does not
        /// create missing folders, so that folder must already exist when SaveReceivers runs.
        /// </summary>
        string _settingsFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\TELVATEC GmbH\\mdm\\plugins\\MuxInputConfig.xml";

        public string PluginName
        {
            get { 
                _logger.Trace("MuxInputPlugin PluginName.");
                return "MuxInput";
            }

        }


        /// <summary>
        /// Receivers keyed by their Id. ParseReceiver and CreateBasicReceiver both use
        /// Dictionary.Add, so a repeated Id throws.
        /// </summary>
        Dictionary<string, IInputBase> _inputs;

        /// <summary>
        /// Returns the live dictionary rather than a copy, so callers see every reload and anything
        /// they add or remove changes the plugin's own set.
        /// </summary>
        public IDictionary<string, IInputBase> Inputs
        {
            get
            {
                _logger.Trace("MuxInputPlugin Receivers Get.");
                return _inputs;
            }

        }

        private static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// Im Konstruktor wird die leere Receiver-Liste angelegt.
        /// </summary>
        public MuxInputPlugin()
        {
            _logger.Trace("MuxInputPlugin Konstruktor.");
            _inputs = new Dictionary<string, IInputBase>();

        }

        /// <summary>
        /// Speichert die Empfängerliste in die Datei "MuxInputConfig.xml".
        /// </summary>
        public void SavePluginSettings()
        {
            _logger.Trace("MuxInputPlugin SavePluginSettings.");
            SaveReceivers();
        }

        /// <summary>
        /// Lädt die Empfängerliste aus der Datei "MuxInputConfig.xml" oder legt einen Standard-Empfänger an.
        /// </summary>
        public void LoadPluginSettings()
        {
            // The old receivers are switched off before they are dropped. Listeners are told once
            // with the emptied set, and LoadReceivers raises the event again after the set is
            // refilled.
            UnloadPlugin();
            _inputs.Clear();

            if (UpdatedInputs != null)
            {
                UpdatedInputs.Invoke(this, new EventArgs());
            }

            LoadPlugin();
        }








        /// <summary>
        /// Speichert die Empfänger in die Datei "MuxInputConfig.xml".
        /// </summary>
        private void SaveReceivers()
        {
            _logger.Trace("MuxInputPlugin SaveReceivers.");
            // Builds receivers, receiver, Devices, MUX-Input-Device and outputID elements nested
            // in that order, which is the shape ParseReceiver and ParseDevice search with
            // Descendants. Every input is cast to MuxInputReceiver, so any other IInputBase placed
            // in _inputs makes this throw.
            XDocument doc = new XDocument(
                new XDeclaration("1.1", "utf-8", "yes"),
                new XElement("receivers",
                    from receiver in _inputs.Values
                    select new XElement("receiver",
                        new XAttribute("ID", receiver.Id),
                        new XAttribute("Name", receiver.Name),
                        new XAttribute("MuxFormat", ((MuxInputReceiver)receiver).MuxFormat),
                        new XAttribute("ComPort", ((MuxInputReceiver)receiver).ComPort),
                        new XAttribute("BaudRate", ((MuxInputReceiver)receiver).BaudRate),
                        new XAttribute("isActive", receiver.IsActive),

                        new XElement("Devices",
                            from device in receiver.StoredDevices.Values.Cast<MeasurementDevice>()
                            select new XElement("MUX-Input-Device",
                                new XAttribute("Serialnumber", device.SerialNumber),
                                new XAttribute("Name", device.Name),
                                new XAttribute("isActive", device.IsActive),
                                new XAttribute("DeviceType", device.DeviceType),
                                new XAttribute("ReactOutputID", device.ReactOutputId),
                                device.ProtocolAttributes(),
                                    from output in device.ConnectedOutputPlugins.Values
                                    select new XElement("outputID", 
                                        output.Id)
                                
                            )
                        )
                    )
                )
            );
            // An IO exception here is not caught and reaches whoever called SavePluginSettings.
            doc.Save(_settingsFile);
        }

        /// <summary>
        /// Lädt den Input (wird aufgerufen, sobald das Eingabe-Plugin geladen ist (nach den Einstellungen)
        /// </summary>
        public void LoadPlugin()
        {
            _logger.Trace("MuxInputPlugin LoadPlugin.");
            LoadReceivers();
        }

        public void LoadReceivers()
        {
            _logger.Trace("MuxInputPlugin LoadReceivers.");
            // Also cleared here so that a direct call to the public LoadPlugin rebuilds from
            // scratch.
            _inputs.Clear();

            // ParseReceiver logs its own errors, so this catch mainly covers XDocument.Load
            // failing on a broken file. In that case no receivers are read.
            if (File.Exists(_settingsFile))
            {
                try
                {
                    XDocument doc = XDocument.Load(_settingsFile);

                    foreach (XElement receiverElement in doc.Descendants("receiver"))
                    {
                        ParseReceiver(receiverElement);
                    }

                }
                catch (Exception ex)
                {
                    _logger.WarningException(ex, "MuxInputPlugin failed to load settingsfile");

                }
            }

            // Reached when the file is missing, cannot be loaded, or every receiver in it failed
            // to parse, so the plugin is left with at least one receiver.
            if (_inputs.Count == 0)
            {
                CreateBasicReceiver();
            }

            if (UpdatedInputs != null)
            {
                UpdatedInputs.Invoke(this, new EventArgs());
            }
        }

        private void ParseReceiver(XElement receiverElement)
        {

            try
            {

                // Casting a missing attribute to string gives null rather than throwing.
                string id = (string)receiverElement.Attribute("ID");

                MuxInputReceiver receiver = new MuxInputReceiver(this, id);

                try
                {
                    // A missing MuxFormat gives null, and ChangeMuxFormat throws on null.Equals.
                    // The catch then passes "", which ChangeMuxFormat rejects, so the receiver
                    // keeps the MUX10 set in its constructor.
                    receiver.MuxFormat = (string)receiverElement.Attribute("MuxFormat");
                }
                catch
                {
                    receiver.MuxFormat = "";
                }
                
                try
                {
                    receiver.ComPort = (string)receiverElement.Attribute("ComPort");
                }
                catch
                {
                    receiver.ComPort = "";
                }
                
                try
                {
                    // The BaudRate setter catches its own parse errors, so a missing or
                    // non-numeric value is only logged and the default 9600 stays.
                    receiver.BaudRate = (string)receiverElement.Attribute("BaudRate");
                }
                catch
                {
                    receiver.BaudRate = "";
                }

                // Descendants also finds device elements nested below the Devices element, not
                // only its direct children.
                foreach (XElement deviceElement in receiverElement.Descendants("MUX-Input-Device"))
                {
                    ParseDevice(receiver, deviceElement);
                }

                // A repeated ID makes Add throw. The outer catch logs it and skips this receiver,
                // including the devices already attached to it.
                _inputs.Add(receiver.Id, receiver);

                try
                {
                    // The explicit bool conversion throws on a missing attribute or on text
                    // XmlConvert cannot read as a boolean. The catch then stores "false", so such
                    // a receiver loads switched off.
                    bool isActive = (bool)receiverElement.Attribute("isActive");
                    receiver.SetInputConfigParameter("isActive", new string[] { isActive.ToString() });
                }
                catch 
                {
                    receiver.SetInputConfigParameter("isActive", new string[] { "false" });
                }
                
            }
            catch (Exception ex)
            {
                _logger.WarningException(ex, "MuxInputPlugin failed to parse receiver");
            }
        }

        private void ParseDevice(MuxInputReceiver receiver, XElement deviceElement)
        {
            try
            {

                string serialnumber = (string)deviceElement.Attribute("Serialnumber");

                MuxInputDevice device = new MuxInputDevice(receiver, serialnumber);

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
                    // A missing or non-boolean isActive makes the conversion throw, which leaves
                    // the device inactive.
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
                    device.DeviceType = "MUX";
                }

                try
                {
                    device.ReactOutputId = (string)deviceElement.Attribute("ReactOutputID");
                }
                catch
                {
                    device.ReactOutputId = "";
                }
                // Reads back the attributes that device.ProtocolAttributes() wrote in
                // SaveReceivers.
                device.LoadProtocolAttributes(deviceElement);

                // The constructor has linked the preset output already; cleared first, so the
                // stored relations are replayed onto an empty list.
                device.ConnectedOutputPlugins.Clear();
                foreach (XElement outputElement in deviceElement.Descendants("outputID"))
                {
                    if (outputElement != null)
                    {
                        // Each stored output ID is replayed as one toggleRelation update, in file
                        // order.
                        device.SetParameter(new ParameterValueUpdate("toggleRelation", new string[] { (string)outputElement }));
                    }
                }


                // The device is stored on the receiver only after all its settings are applied. An
                // exception anywhere above skips this device and is logged.
                receiver.AddDeviceToStored(device);

            }
            catch (Exception ex)
            {
                _logger.WarningException(ex, "Failed to load Mux-Input-device");
            }
        }

        /// <summary>
        /// Fallback receiver with a fixed Id, switched on but without devices. Its channels can be
        /// added later through the receiver's NumberOfChannels parameter.
        /// </summary>
        public void CreateBasicReceiver()
        {
            // Only called when _inputs is empty, so this Id cannot collide.
            MuxInputReceiver muxReceiver = new MuxInputReceiver(this, "MuxInput_0001");
            _inputs.Add(muxReceiver.Id, muxReceiver);
            muxReceiver.SetInputConfigParameter("isActive", new string[] { "true" });
        }

        public void UnloadPlugin()
        {
            _logger.Trace("MuxInputPlugin UnloadPlugin.");
            // Switching the receivers off closes their ports, so the receivers loaded next read
            // alone.
            foreach (IInputBase receiver in _inputs.Values)
            {
                receiver.IsActive = false;
            }
        }
        /// <summary>
        /// Raised after the receiver set is replaced. During LoadPluginSettings it fires twice,
        /// once for the emptied set and once for the filled one.
        /// </summary>
        public event EventHandler UpdatedInputs;






    }

}
