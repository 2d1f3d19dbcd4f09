/*
 * Keeps the plugin's Valtetra receivers in a dictionary keyed by receiver Id and stores them, with
 * their devices, in an XML settings file. LoadPlugin logs the DLL version and calls LoadReceivers,
 * which hands each receiver element to ParseReceiver and each device element to ParseDevice; if
 * nothing loads, it creates one inactive default receiver. SaveReceivers writes the same element
 * and attribute names that the parsers read back. LoadPluginSettings switches the current
 * receivers off, empties the dictionary and tells listeners, then loads again. The Inputs
 * property, SaveReceivers and UnloadPlugin all read the dictionary that loading fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telvatec.Mdm.Interface;
using System.IO;
using System.Xml.Linq;
using Telvatec.Common.Logging;

namespace Telvatec.Mdm.Plugins
{
    public class ValtetraInputPlugin : IInputPlugin
    {
        private static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// SaveReceivers writes this path and LoadReceivers reads it, so both always use the same
        /// file under the common application data folder.
        /// </summary>
        private string _settingsFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\TELVATEC GmbH\mdm\plugins\ValtetraInput.xml";
        /// <summary>
        /// Keyed by receiver Id, so a second receiver with an Id already present cannot be added.
        /// </summary>
        private Dictionary<string, IInputBase> _inputs;

        #region konstruktoren und setter / getter
        public ValtetraInputPlugin()
        {
            _logger.Trace("ValtetraInputPlugin Konstruktor.");
            _inputs = new Dictionary<string, IInputBase>();
        }
        #endregion #region konstruktoren und setter / getter

      #region IPlugin
        public void SavePluginSettings()
        {
            _logger.Trace("ValtetraPlugin SavePluginSettings.");
            SaveReceivers();
        }

        public void LoadPluginSettings()
        {
            UnloadPlugin();
            _inputs.Clear();
            // Listeners are told once with the emptied dictionary, then once more from
            // LoadReceivers after the reload.
            if(UpdatedInputs != null)
                UpdatedInputs(this, new EventArgs());

            LoadPlugin();
        }
        
        private void SaveReceivers()
        {
            _logger.Trace("ValtetraPlugin SaveReceivers.");
            // Layout: receivers/receiver(ID, Name, ComPort, BaudRate,
            // isActive)/Devices/MUX-Input-Device(Serialnumber, Name, isActive, DeviceType,
            // ReactOutputID, protocol attributes) with one outputID child per connected output.
            // Every receiver is cast to ValtetraInputReceiver for port and baud; all entries this
            // class adds are of that type.
            var doc = new XDocument(new XDeclaration("1.1", "utf-8", "yes"),
              new XElement("receivers",  from receiver in _inputs.Values select
                  new XElement("receiver", new XAttribute("ID", receiver.Id), new XAttribute("Name", receiver.Name), 
                      new XAttribute("ComPort", ((ValtetraInputReceiver)receiver).PortName), new XAttribute("BaudRate", ((ValtetraInputReceiver)receiver).BaudRate),
                      new XAttribute("isActive", receiver.IsActive), 
                    new XElement("Devices", from device in receiver.StoredDevices.Values.Cast<MeasurementDevice>() 
                        select
                      new XElement("MUX-Input-Device", new XAttribute("Serialnumber", device.SerialNumber), new XAttribute("Name", device.Name), 
                          new XAttribute("isActive", device.IsActive), new XAttribute("DeviceType", device.DeviceType), new XAttribute("ReactOutputID", device.ReactOutputId),
                          device.ProtocolAttributes(),
                        from output in device.ConnectedOutputPlugins.Values
                            select
                                new XElement("outputID", output.Id)
                          )
            ))));
            // The whole file is rewritten from the current dictionary; XDocument.Save does not
            // create a missing folder.
            doc.Save(_settingsFile);
        }

        public void LoadPlugin()
        {
            _logger.Trace("ValtetraInputPlugin LoadPlugin");
            // The version is only logged; a library that cannot be loaded fails here, before any
            // receiver is read.
            string packageVersion = DcHiNetWrapper.GetVersion();
            _logger.Info("DcHiNet Dll Version: {0}", packageVersion);
            LoadReceivers();
        }

        public void LoadReceivers()
        {
            _logger.Trace("ValtetraInputPlugin LoadReceivers.");
            // Clearing first keeps a repeated load from stacking receivers on top of those already
            // held.
            _inputs.Clear();
            if (File.Exists(_settingsFile))
            {
                try
                {
                    // Descendants finds receiver elements at any depth. Unreadable or malformed
                    // XML is logged here, and receivers parsed before the failure stay loaded.
                    foreach (var receiverElement in XDocument.Load(_settingsFile).Descendants("receiver"))
                    {
                        ParseReceiver(receiverElement);
                    }
                }
                catch (Exception ex)
                {
                    _logger.WarningException(ex, "ValtetraInputPlugin failed to load settingsfile");
                }
            }
            //Prüfen ob ein receiver vorhanden ist.
            if (_inputs.Count == 0)
               CreateBasicReceiver();
              

                // Raised on every load, whether the file existed, failed or produced the default
                // receiver.
                if (UpdatedInputs != null)
                UpdatedInputs(this, new EventArgs());
        }

        public event EventHandler UpdatedInputs;

        public string PluginName
        {
            get 
            {
                _logger.Trace("ValtetraInputPlugin PluginName.");
                return "Valtetra"; 
            }
        }

        public IDictionary<string, IInputBase> Inputs
        {
            get 
            {
                _logger.Trace("ValtetraInputPlugin Receivers Get.");
                // Returns the field itself, so changes made by callers act on the plugin's own
                // dictionary.
                return _inputs; 
            }

        }
        public void UnloadPlugin()
        {
            _logger.Trace("ValtetraInputPlugin UnloadPlugin.");
            // The DLL holds one gateway connection per process: switching the receivers off stops
            // their timers and closes it, so the receivers loaded next can connect.
            foreach (IInputBase receiver in _inputs.Values)
                receiver.IsActive = false;
        }
        #endregion

        public void CreateBasicReceiver()
        {
            _logger.Trace("ValtetraInputPlugin CreateBasicReceiver.");
            // The default receiver's Id is "ValtetraInput_0001", so its channel devices become
            // "ValtetraInput_0001_1", "ValtetraInput_0001_2" and so on.
            ValtetraInputReceiver receiver = new ValtetraInputReceiver(this, "ValtetraInput_0001");
            _inputs.Add(receiver.Id, receiver);
            // The receiver is added before isActive is set, the same order ParseReceiver uses.
            receiver.SetInputConfigParameter("isActive", new string[] { "false" });
        }

        #region laden Plugin

        private void ParseReceiver(XElement receiverElement)
        {
            try
            {
                string receiverId = (string)receiverElement.Attribute("ID");
                //setinputreceiver
                ValtetraInputReceiver receiver = new ValtetraInputReceiver(this, receiverId);
                try
                {
                    receiver.PortName =(string)receiverElement.Attribute("ComPort");
                }
                catch
                {
                    receiver.PortName = null;
                }
                try
                {
                    // The explicit int conversion throws on a missing attribute or on non-integer
                    // text, e.g. "fast", and the catch then falls back to 9600.
                    receiver.BaudRate = (int)receiverElement.Attribute("BaudRate");
                }
                catch
                {
                    receiver.BaudRate = 9600;
                }
                // Devices are read before the receiver is added, so a receiver that fails later
                // still takes its parsed devices out of use with it.
                foreach (var deviceElement in receiverElement.Descendants("MUX-Input-Device"))
                {
                    ParseDevice(receiver, deviceElement);
                }
                // A duplicate ID throws here into the outer catch, so the second receiver is
                // logged and dropped and never gets its isActive setting.
                _inputs.Add(receiver.Id, receiver);
                //bool prüfen
                try
                {
                    // The explicit bool conversion accepts the "True"/"False" text SaveReceivers
                    // writes; a missing or unreadable value leaves the receiver inactive through
                    // the fallback.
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

        /// <summary>
        /// Ließt alle Bauteile aus der Konfiguration ein
        /// </summary>
        /// <param name="deviceElement"></param>
        private void ParseDevice(ValtetraInputReceiver receiver, XElement deviceElement)
        {
            try
            {
                string serialnumber = (string)deviceElement.Attribute("Serialnumber");
                ValtetraInputDevice device = new ValtetraInputDevice(receiver, serialnumber);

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
                    // The explicit bool conversion throws on a missing attribute, which the catch
                    // turns into an inactive device.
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
                    device.DeviceType = "Valtetra";
                }

                try
                {
                    device.ReactOutputId = (string)deviceElement.Attribute("ReactOutputID");
                }
                catch
                {
                    device.ReactOutputId = "";
                }
                // Reads back the protocol attributes that ProtocolAttributes() wrote into the same
                // element when saving.
                device.LoadProtocolAttributes(deviceElement);
              
                          
                #region Output XML-Datei
                // Each outputID restores one output link through the "toggleRelation" parameter,
                // onto a list cleared of the preset output the constructor linked.
                device.ConnectedOutputPlugins.Clear();
                // Descendants also picks up outputID elements nested deeper inside the device
                // element.
                foreach (var outputElement in deviceElement.Descendants("outputID"))
                {
                    if (outputElement != null)
                        device.SetParameter(new ParameterValueUpdate("toggleRelation", new string[] { (string)outputElement }));

                }
                #endregion


                // Reached only if nothing above threw; otherwise the device is logged and left
                // out, and the receiver's other devices still load.
                receiver.AddDeviceToStored(device);
            }
            catch (Exception ex)
            {
                _logger.WarningException(ex, "Failed to load Valtetra-Input-Device");
            }
        }

        #endregion
    }
}
