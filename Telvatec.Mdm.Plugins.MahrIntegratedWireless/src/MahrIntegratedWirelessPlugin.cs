/*
 * Plugin entry point that owns a single receiver and stores its devices in an XML file under the
 * common application data folder. LoadReceivers rebuilds the receiver's stored devices from that
 * file and puts the receiver into Inputs only when at least one device loaded. SaveReceivers
 * writes every input that has devices back in the same element and attribute layout.
 * LoadPluginSettings deactivates and shuts down the receiver, clears Inputs, notifies listeners,
 * then loads again. UpdatedInputs is raised after loading, after that clear, and when the HasError
 * setter adds or removes the receiver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Linq;
using System.Xml.Schema;
using Telvatec.Common.Logging;
using Telvatec.Mdm.Interface;
using System.Diagnostics.CodeAnalysis;

namespace Telvatec.Mdm.Plugins
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Reviewed.")]
    public class MahrIntegratedWirelessPlugin : IInputPlugin
    {
        private static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// Keyed by input Id; the code here only ever adds the one receiver.
        /// </summary>
        private Dictionary<string, IInputBase> _inputs;
        private string _settingsFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\TELVATEC GmbH\mdm\plugins\MahrIntegratedWirelessConfig.xml";

        private MahrIntegratedWirelessReceiver _receiver;

        public MahrIntegratedWirelessPlugin()
        {
            _logger.Trace("MahrIntegradedWireless Constructor");
            _inputs = new Dictionary<string, IInputBase>();
            // The receiver is created once and reused across reloads; only its stored devices and
            // active state are replaced.
            _receiver = new MahrIntegratedWirelessReceiver(this, "MahrIntegratedWireless_0001");
        }

        public IDictionary<string, IInputBase> Inputs
        {
            get { return _inputs; }
        }

        public event EventHandler UpdatedInputs;

        #region IPlugin

        public string PluginName
        {
            get { return "MahrIntegratedWireless"; }
        }

        public void LoadPlugin()
        {
            _logger.Trace("LoadPlugin");
            LoadReceivers();
            // Raised after loading so listeners see the rebuilt Inputs.
            UpdatedInputs?.Invoke(this, new System.EventArgs());}

        public void UnloadPlugin()
        {
            _logger.Trace("UnloadPlugin");
            _receiver.ShutDownInput();
        }

        public void SavePluginSettings()
        {
            SaveReceivers();
        }

        /// <summary>
        /// Order matters: deactivate and shut down the receiver, empty Inputs, let listeners drop
        /// the old entry, then rebuild from the file.
        /// </summary>
        public void LoadPluginSettings()
        {
            _receiver.IsActive = false;
            UnloadPlugin();
            _inputs.Clear();
            UpdatedInputs?.Invoke(this, new System.EventArgs());
            LoadPlugin();
        }
        #endregion

        public void SaveReceivers()
        {

            _logger.Trace("SaveReceivers");

            // Inputs without stored devices are left out, so a receiver with no devices saves as
            // an empty receivers element, which LoadReceivers treats as a first start. The
            // XElement constructors enumerate the queries here, outside the try, so every stored
            // device must be a MahrIntegratedWirelessDevice for the casts to succeed. MahrType is
            // written as its int value, matching the int cast used when loading.
            XDocument saveData = new XDocument(new XDeclaration("1.1", "ISO-8859-1", "yes"),
                new XElement("receivers",
                    from receiver in _inputs.Values
                    where receiver.StoredDevices.Count != 0
                    select new XElement("receiver",
                        new XAttribute("ID", receiver.Id),
                        new XAttribute("Name", receiver.Name),
                        new XAttribute("isActive", receiver.IsActive),
                        new XElement("Devices",
                            from device in receiver.StoredDevices.Values.Cast<MeasurementDevice>()
                            select new XElement("MahrIntWireless-Device",
                                new XAttribute("Serialnumber", device.SerialNumber),
                                new XAttribute("Name", device.Name),
                                new XAttribute("isActive", device.IsActive),
                                new XAttribute("ReactOutputID", device.ReactOutputId),
                                device.ProtocolAttributes(),
                                new XAttribute("DeviceNumber", ((MahrIntegratedWirelessDevice)device).DeviceNumber),
                                new XAttribute("MahrType", (int)((MahrIntegratedWirelessDevice)device).MahrType),
                                new XAttribute("EcoMode", ((MahrIntegratedWirelessDevice)device).EcoMode),
                                new XAttribute("FreqId", ((MahrIntegratedWirelessDevice)device).FreqId),
                                from output in device.ConnectedOutputPlugins.Values
                                select new XElement("outputID", output.Id)
                            )
                        )
                    )
                )
            );
            // XDocument.Save takes its encoding from the declaration, so switching it to UTF-8
            // here means the file is written as UTF-8, not ISO-8859-1.
            saveData.Declaration.Encoding = System.Text.Encoding.UTF8.HeaderName;
            try
            {
                // A failed write is only logged; the caller is not told.
                saveData.Save(_settingsFile);
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Cannot save file {0}", _settingsFile);
            }
        }

        public void LoadReceivers()
        {
            _logger.Trace("LoadReceivers");

            // A missing file, a file with no receiver element, or a file that fails to parse all
            // end the same way: no input is added and the receiver is set active.
            if (File.Exists(_settingsFile))
            {
                try
                {
                    XDocument savedData = XDocument.Load(_settingsFile);
                    if (savedData.Descendants("receiver").Count() == 0)
                    {
                        _receiver.IsActive = true;
                        return;
                    }

                    foreach (XElement receiverElement in savedData.Descendants("receiver"))
                    {
                        // Inputs and stored devices are cleared for each receiver element, so with
                        // two receiver elements only the second one's devices remain.
                        _inputs.Clear();
                        try
                        {
                            _receiver.StoredDevices.Clear();
                            foreach (XElement device in receiverElement.Descendants("MahrIntWireless-Device"))
                            {
                                try
                                {
                                    // A missing Serialnumber gives null here, while the int and
                                    // bool casts below throw on a missing attribute, which skips
                                    // only this device via the catch further down.
                                    string serienummer = (string)device.Attribute("Serialnumber");
                                    var newDevice = new MahrIntegratedWirelessDevice(_receiver, serienummer);
                                    newDevice.DeviceNumber = (int)device.Attribute("DeviceNumber");
                                    newDevice.MahrType = (MwlDeviceEnum)(int)device.Attribute("MahrType");
                                    newDevice.FreqId = (int)device.Attribute("FreqId");
                                    newDevice.EcoMode = (bool)device.Attribute("EcoMode");

                                    string deviceName = "";
                                    try
                                    {
                                        // Casting a missing attribute to string gives null, so the
                                        // default name is used.
                                        deviceName = (string)device.Attribute("Name");
                                        if (deviceName == null)
                                            deviceName = "Mahr i-Device";
                                    }
                                    catch
                                    {
                                        deviceName = "Mahr i-Device";
                                    }
                                    newDevice.Name = deviceName;
                                    try
                                    {
                                        // A missing attribute gives null, not an empty string; the
                                        // catch is reached only if the assignment itself throws.
                                        newDevice.ReactOutputId = (string)device.Attribute("ReactOutputID");
                                    }
                                    catch
                                    {
                                        newDevice.ReactOutputId = "";
                                    }
                                    newDevice.LoadProtocolAttributes(device);

                                    // Relations are cleared first and then rebuilt by sending one
                                    // "toggleRelation" parameter for each outputID element that
                                    // has a value.
                                    newDevice.ConnectedOutputPlugins.Clear();
                                    foreach (XElement outputConfig in device.Descendants("outputID"))
                                    {
                                        if ((string)outputConfig != null)
                                        {
                                            ParameterValueUpdate paremter = new ParameterValueUpdate("toggleRelation", (string)outputConfig);
                                            newDevice.SetParameter(paremter);
                                        }
                                    }
                                    // Defaults to inactive when the attribute is missing or is not
                                    // a valid boolean.
                                    bool isActive = false;
                                    try { isActive = (bool)device.Attribute("isActive"); }
                                    catch { }
                                    newDevice.IsActive = isActive;
                                    _receiver.AddDeviceToStored(newDevice);
                                }
                                catch (Exception ex)
                                {
                                    _logger.WarningException(ex, "Cannot load ComPortInput Config");
                                }
                            }
                            // With no devices loaded the receiver is set active and stays out of
                            // Inputs. With devices it is added first and then reads its own
                            // isActive attribute; if that attribute is missing, the cast throws
                            // after the add.
                            bool receiverActive = true;
                            if (_receiver.StoredDevices.Count > 0)
                            {
                                _inputs.Add(_receiver.Id, _receiver);
                                receiverActive = (bool)receiverElement.Attribute("isActive");
                            }
                            // bool.ToString gives "True" or "False".
                            _receiver.SetInputConfigParameter("isActive", receiverActive.ToString());
                        }
                        catch (Exception ex)
                        {
                            _logger.WarningException(ex, "Cannot load ComPortInput Config");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.WarningException(ex, "ComPort failed to load settingsFile: {0}", _settingsFile);
                    _receiver.IsActive = true;
                }
            }
            else
                _receiver.IsActive = true;
        }

        public bool HasError
        {
            // Passing true removes the receiver from Inputs only when it has no stored devices.
            // Passing false adds it back if it is absent. Listeners are notified only when Inputs
            // actually changes.
            set
            {
            _logger.Trace("MahrIntegratedWirelessPlugin SetHasError");
                if (value == true)
                {
                    if (_receiver.StoredDevices.Count == 0 && _inputs.ContainsKey(_receiver.Id))
                    {
                        _inputs.Remove(_receiver.Id);
                        UpdatedInputs?.Invoke(this, new System.EventArgs());
                    }
                }
                else
                {
                    if (!_inputs.ContainsKey(_receiver.Id))
                    {
                        _inputs.Add(_receiver.Id, _receiver);
                        UpdatedInputs?.Invoke(this, new EventArgs());
                    }
                }
            }
        }
    }
}
