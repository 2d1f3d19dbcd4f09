/*
 * A per-call WCF service that lets a configuration client subscribe for callbacks and read or
 * write settings of inputs, outputs, devices and the main service, all through the shared
 * Database.Instance singleton. Subscribed callback channels live in one static list guarded by its
 * own lock, and the first and last subscriber switch ConfigClientConnected on every input and
 * output. Each get or set looks up the target by id and turns the exceptions raised by inputs and
 * outputs into typed FaultExceptions carrying the FaultDetails contracts, or into a plain
 * FaultException for anything else. The ReloadConfigs command unpacks a zip into the common
 * application data folder and then reloads every plugin's settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Telvatec.Mdm.Interface;
using Telvatec.Mdm.Service.FaultDetails;
using Telvatec.Common.Logging;
using System.IO;
using Ionic.Zip;

namespace Telvatec.Mdm.Service {
    // NOTE: If you change the class name "MdmWcfConfigService" here, you must also update the reference to "MdmWcfConfigService" in App.config.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class MdmWcfConfigService :MdmWcfConfigInterface{
        
        /// <summary>
        /// Static so that every per-call instance writes to the same logger.
        /// </summary>
        private static Logger _logger = LogManager.GetLogger();
        /// <summary>
        /// Static because PerCall builds a new service instance for every call, so only static
        /// state outlives a call. It is public, so code outside this class can walk it to send
        /// callbacks; that code must take the same lock on the list.
        /// </summary>
        public static readonly List<MdmWcfConfigCallback> configSubscribers = new List<MdmWcfConfigCallback>();

        #region MdmWcfConfig Members

        /// <summary>
        /// Returns true only when the caller's channel was newly added, and false when it is
        /// already in the list or when anything throws; the exception is swallowed without logging.
        /// Example: A subscribes (true, flags set), B subscribes (true, flags untouched), A
        /// subscribes again (false).
        /// </summary>
        public bool SubscribeConfigCallback() {
            _logger.Trace("MdmWcfConfigService SubscribeConfigCallback");
            try {
                // Whether a repeat subscribe is recognised depends on how this channel compares
                // with the ones already stored in the Contains check below.
                MdmWcfConfigCallback callback = MdmWcfCallbackChannel.Get<MdmWcfConfigCallback>();
                // PerCall serves clients at the same time; the list's own lock is the one the
                // event handler takes to walk it.
                lock(configSubscribers) {
                    if(!configSubscribers.Contains(callback)) {
                        configSubscribers.Add(callback);
                        // A count of 1 right after the add means the list was empty, so the
                        // ConfigClientConnected flags are set once per config session, not once
                        // per client.
                        if(configSubscribers.Count == 1) {
                            _logger.Debug("> Config Session opened");
                            // The cast assumes each registered input derives from InputBase; a
                            // failing cast ends in the catch below.
                            foreach(IInputBase input in Database.Instance.InputList.Values) {
                                ((InputBase)input).ConfigClientConnected = true;
                            }
                            foreach(OutputBase output in Database.Instance.OutputList.Values) {
                                output.ConfigClientConnected = true;
                            }
                        }
                        return true;
                    }
                }
                return false;
            }
            catch(Exception) {
                // Every failure is reported to the client as false, without a fault or a log
                // entry.
                return false;
            }
        }

        /// <summary>
        /// Removing a channel that is not in the list does nothing, and the "Session closed" line
        /// is logged on every call either way. Flags are cleared only when the last subscriber
        /// leaves. Unlike subscribe, exceptions here reach the client.
        /// </summary>
        public void UnsubscribeConfigCallback() {
            _logger.Trace("MdmWcfConfigService UnsubscribeConfigCallback");
            MdmWcfConfigCallback callback = MdmWcfCallbackChannel.Get<MdmWcfConfigCallback>();
            lock(configSubscribers) {
                configSubscribers.Remove(callback);
                _logger.Debug("> Config Session closed");
                if(configSubscribers.Count == 0) {
                    foreach(IInputBase input in Database.Instance.InputList.Values) {
                        ((InputBase)input).ConfigClientConnected = false;
                    }
                    foreach(OutputBase output in Database.Instance.OutputList.Values) {
                        output.ConfigClientConnected = false;
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the input by id and asks it for the parameter. An unknown id becomes
        /// FaultException&lt;InvalidIdDetail&gt;, an InvalidConfigParameterException from the input
        /// becomes FaultException&lt;InvalidConfigParameterDetail&gt;, and any other exception
        /// becomes an untyped FaultException with its message. The other input, output and device
        /// accessors below follow the same pattern.
        /// </summary>
        public string[] GetInputConfigParameter(string inputId, string parameter) {
            _logger.Trace("GetInputConfigParameter(inputID:\"{0}\" Parameter:\"{1}\")", inputId, parameter);
            try {
                if(Database.Instance.InputList.ContainsKey(inputId)) {
                    return Database.Instance.InputList[inputId].GetInputConfigParameter(parameter);
                }
                else
                    throw new FaultException<InvalidIdDetail>(new InvalidIdDetail() { Id = inputId }, string.Format("Invalid id: \"{0}\"", inputId));
            }
            catch(InvalidConfigParameterException ex) {
                // Id comes from the request, while serial number and parameter come from the
                // exception, so the client sees exactly what the input rejected.
                InvalidConfigParameterDetail detail = new InvalidConfigParameterDetail();
                detail.Id = inputId;
                detail.Serialnumber = ex.Serialnumber;
                detail.Parameter = ex.Parameter;
                _logger.ErrorException(ex, "MdmWcfConfigService GetInputConfigParameter failed to load parameter of input in Database(InputID: {0}, Parameter: {1})", inputId, parameter);
                throw new System.ServiceModel.FaultException<InvalidConfigParameterDetail>(detail, ex.Message);
            }
            catch(Exception ex) when (!(ex is FaultException)) {
                // Reached only for exceptions that are not FaultException: the filter on this
                // catch lets the InvalidIdDetail fault thrown above pass through unchanged instead
                // of being flattened into an untyped fault.
                _logger.ErrorException(ex, "MdmWcfConfigService GetInputConfigParameter failed to load input in Database(InputID: {0}, Parameter: {1})", inputId, parameter);
                throw new System.ServiceModel.FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Same flow as the input getter, but against Database.Instance.OutputList and the output's
        /// own parameter lookup.
        /// </summary>
        public string[] GetOutputConfigParameter(string outputId, string parameter) {
            _logger.Trace("GetOutputConfigParameter(outputID:\"{0}\" Parameter:\"{1}\")", outputId, parameter);
            try {
                if(Database.Instance.OutputList.ContainsKey(outputId)) {
                    return Database.Instance.OutputList[outputId].GetOutputConfigParameter(parameter);
                }
                else
                    throw new FaultException<InvalidIdDetail>(new InvalidIdDetail() { Id = outputId }, string.Format("Invalid id: \"{0}\"", outputId));

            }
            catch(InvalidConfigParameterException ex) {
                InvalidConfigParameterDetail detail = new InvalidConfigParameterDetail();
                detail.Id = outputId;
                detail.Serialnumber = ex.Serialnumber;
                detail.Parameter = ex.Parameter;
                _logger.ErrorException(ex, "MdmWcfConfigService GetOutputConfigParameter failed to load of parameter in Database(OutputID: {0}, Parameter: {1})", outputId, parameter);
                throw new System.ServiceModel.FaultException<InvalidConfigParameterDetail>(detail, ex.Message);
            }
            catch(Exception ex) when (!(ex is FaultException)) {
                _logger.ErrorException(ex, "MdmWcfConfigService GetOutputConfigParameter failed to load output in Database(OutputID: {0}, Parameter: {1})", outputId, parameter);
                throw new System.ServiceModel.FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Writes one parameter of an input. Besides the faults of the getter, an
        /// InvalidValueException from the input becomes FaultException&lt;InvalidValueDetail&gt;.
        /// </summary>
        public void SetInputConfigParameter(string inputId, string parameter, string[] value) {
            if(_logger.IsTraceEnabled) {
                // The values are joined only when trace logging is on, so the string is not built
                // otherwise. Example: {"10","20"} is logged as "10;20", and null is logged as an
                // empty string.
                string valueText = string.Empty;
                if(value != null) {
                    valueText = string.Join(";", value);
                }
                _logger.Trace("SetInputConfigParameter(inputID:\"{0}\" Parameter:\"{1}\" Values:\"{2}\")", inputId, parameter, valueText);
            }
            try {
                if(Database.Instance.InputList.ContainsKey(inputId)) {
                    Database.Instance.InputList[inputId].SetInputConfigParameter(parameter, value);
                }
                else
                    throw new FaultException<InvalidIdDetail>(new InvalidIdDetail() { Id = inputId }, string.Format("Invalid id: \"{0}\"", inputId));
            }
            catch(InvalidConfigParameterException ex) {
                InvalidConfigParameterDetail detail = new InvalidConfigParameterDetail();
                detail.Id = inputId;
                detail.Serialnumber = ex.Serialnumber;
                detail.Parameter = ex.Parameter;
                _logger.ErrorException(ex, "MdmWcfConfigService SetInputConfigParameter failed to load parameter of input in Database(InputID: {0}, Parameter: {1}, Value: {2})", inputId, parameter, value);
                throw new System.ServiceModel.FaultException<InvalidConfigParameterDetail>(detail, ex.Message);
            }
            catch(InvalidValueException ex) {
                // The value in the detail is taken from the exception, so it may differ from the
                // array in the request.
                InvalidValueDetail detail = new InvalidValueDetail();
                detail.Id = inputId;
                detail.Serialnumber = ex.Serialnumber;
                detail.Parameter = ex.Parameter;
                detail.Value = ex.Value;
                _logger.ErrorException(ex, "MdmWcfConfigService SetInputConfigParameter failed to load value of input in Database(InputID: {0}, Parameter: {1}, Value: {2})", inputId, parameter, value);
                throw new System.ServiceModel.FaultException<InvalidValueDetail>(detail, ex.Message);
            }
            catch(Exception ex) when (!(ex is FaultException)) {
                _logger.ErrorException(ex, "MdmWcfConfigService GetOutputConfigParameter failed to load input in Database(InputID: {0}, Parameter: {1}, Value: {2})", inputId, parameter, value);
                throw new System.ServiceModel.FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Output counterpart of SetInputConfigParameter, with the same three fault kinds.
        /// </summary>
        public void SetOutputConfigParameter(string outputId, string parameter, string[] value) {
            if(_logger.IsTraceEnabled) {
                string valueText = string.Empty;
                if(value != null) {
                    valueText = string.Join(";", value);
                }
                _logger.Trace("SetOutputConfigParameter(outputID:\"{0}\" Parameter:\"{1}\" Value:\"{2}\")", outputId, parameter, valueText);
            }
            try { 
                if(Database.Instance.OutputList.ContainsKey(outputId)) {
                    Database.Instance.OutputList[outputId].SetOutputConfigParameter(parameter, value);
                }
                else
                    throw new FaultException<InvalidIdDetail>(new InvalidIdDetail() { Id = outputId }, string.Format("Invalid id: \"{0}\"", outputId));
            }
            catch(InvalidConfigParameterException ex) {
                InvalidConfigParameterDetail detail = new InvalidConfigParameterDetail();
                detail.Id = outputId;
                detail.Serialnumber = ex.Serialnumber;
                detail.Parameter = ex.Parameter;
                _logger.ErrorException(ex, "MdmWcfConfigService SetOutputConfigParameter failed to load parameter of output in Database(InputID: {0}, Parameter: {1}, Value: {2})", outputId, parameter, value);
                throw new FaultException<InvalidConfigParameterDetail>(detail, ex.Message);
            }
            catch(InvalidValueException ex) {
                InvalidValueDetail detail = new InvalidValueDetail();
                detail.Id = outputId;
                detail.Serialnumber = ex.Serialnumber;
                detail.Parameter = ex.Parameter;
                detail.Value = ex.Value;
                _logger.ErrorException(ex, "MdmWcfConfigService SetOutputConfigParameter failed to load value of output in Database(InputID: {0}, Parameter: {1}, Value: {2})", outputId, parameter, value);
                throw new System.ServiceModel.FaultException<InvalidValueDetail>(detail, ex.Message);
            }
            catch(Exception ex) when (!(ex is FaultException)) {
                _logger.ErrorException(ex, "MdmWcfConfigService SetOutputConfigParameter failed to load output in Database(InputID: {0}, Parameter: {1}, Value: {2})", outputId, parameter, value);
                throw new System.ServiceModel.FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Reads a parameter of one device on an input, with the device picked by serial number
        /// inside the input. An InvalidSerialNumberException adds a fourth fault kind,
        /// FaultException&lt;InvalidSerialNumberDetail&gt;, which carries only id and serial
        /// number.
        /// </summary>
        public string[] GetDeviceConfigParameter(string inputId, string serialNumber, string parameter) {
            _logger.Trace("GetDeviceConfigParameter(outputID:\"{0}\" serialnumber:\"{1}\" Parameter:\"{2}\")", inputId, serialNumber, parameter);
            try {
                if(Database.Instance.InputList.ContainsKey(inputId)) {
                    return Database.Instance.InputList[inputId].GetDeviceConfigParameter(serialNumber, parameter);
                }
                else

                    throw new FaultException<InvalidIdDetail>(new InvalidIdDetail() { Id = inputId }, string.Format("Invalid id: \"{0}\"", inputId));
            }
            catch(InvalidSerialNumberException ex) {
                InvalidSerialNumberDetail detail = new InvalidSerialNumberDetail();
                detail.Id = inputId;
                detail.Serialnumber = ex.Serialnumber;
                _logger.ErrorException(ex, "MdmWcfConfigService GetDeviceConfigParameter failed to get parameter because serialnumber problem of device in Database(InputID: {0}, SerialNumber: {1}, Parameter: {2})", inputId, serialNumber, parameter);
                throw new FaultException<InvalidSerialNumberDetail>(detail, ex.Message);
            }
            catch(InvalidConfigParameterException ex) {
                InvalidConfigParameterDetail detail = new InvalidConfigParameterDetail();
                detail.Id = inputId;
                detail.Serialnumber = ex.Serialnumber;
                detail.Parameter = ex.Parameter;
                // An unknown device parameter is logged as a warning, without the exception,
                // rather than as an error.
                _logger.Warn("MdmWcfConfigService GetDeviceConfigParameter failed to get parameter because parameter problem of device in Database(InputID: {0}, SerialNumber: {1}, Parameter: {2})", inputId, serialNumber, parameter);
                throw new FaultException<InvalidConfigParameterDetail>(detail, ex.Message);
            }
            catch(Exception ex) when (!(ex is FaultException)) {
                _logger.ErrorException(ex, "MdmWcfConfigService GetDeviceConfigParameter failed to load device in Database(InputID: {0}, SerialNumber: {1}, Parameter: {2})", inputId, serialNumber, parameter);
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Writes a parameter of one device on an input; serial number, parameter and value errors
        /// each map to their own typed fault.
        /// </summary>
        public void SetDeviceConfigParameter(string inputId, string serialNumber, string parameter, string[] value) {
            if(_logger.IsTraceEnabled) {
                string valueText = string.Empty;
                if(value != null) {
                    valueText = string.Join(";", value);
                }
                _logger.Trace("SetDeviceConfigParameter(outputID:\"{0}\" serialnumber:\"{1}\" Parameter:\"{2}\" Value:\"{3}\")", inputId, serialNumber, parameter, valueText);
            }
            try {
                if(Database.Instance.InputList.ContainsKey(inputId)) {
                    Database.Instance.InputList[inputId].SetDeviceConfigParameter(serialNumber, parameter, value);
                }
                else
                    throw new FaultException<InvalidIdDetail>(new InvalidIdDetail() { Id = inputId }, string.Format("Invalid id: \"{0}\"", inputId));
            }
            catch(InvalidSerialNumberException ex) {
                InvalidSerialNumberDetail detail = new InvalidSerialNumberDetail();
                detail.Id = inputId;
                detail.Serialnumber = ex.Serialnumber;
                _logger.ErrorException(ex, "MdmWcfConfigService SetDeviceConfigParameter failed to set parameter because serialnumber problem of device in Database(InputID: {0}, SerialNumber: {1}, Parameter: {2}, Value: {3} )", inputId, serialNumber, parameter, value);
                throw new FaultException<InvalidSerialNumberDetail>(detail, ex.Message);
            }
            catch(InvalidConfigParameterException ex) {
                InvalidConfigParameterDetail detail = new InvalidConfigParameterDetail();
                detail.Id = inputId;
                detail.Serialnumber = ex.Serialnumber;
                detail.Parameter = ex.Parameter;
                _logger.ErrorException(ex, "MdmWcfConfigService SetDeviceConfigParameter failed to set parameter because parameter problem of device in Database(InputID: {0}, SerialNumber: {1}, Parameter: {2}, Value: {3} )", inputId, serialNumber, parameter, value);
                throw new FaultException<InvalidConfigParameterDetail>(detail, ex.Message);
            }
            catch(InvalidValueException ex) {
                InvalidValueDetail detail = new InvalidValueDetail();
                detail.Id = inputId;
                detail.Serialnumber = ex.Serialnumber;
                detail.Parameter = ex.Parameter;
                detail.Value = ex.Value;
                _logger.ErrorException(ex, "MdmWcfConfigService SetDeviceConfigParameter failed to set parameter because value problem of device in Database(InputID: {0}, SerialNumber: {1}, Parameter: {2}, Value: {3} )", inputId, serialNumber, parameter, value);
                throw new FaultException<InvalidValueDetail>(detail, ex.Message);
            }
            catch(Exception ex) when (!(ex is FaultException)) {
                _logger.ErrorException(ex,"MdmWcfConfigService SetDeviceConfigParameter failed to load device in Database(InputID: {0}, SerialNumber: {1}, Parameter: {2}, Value: {3} )", inputId, serialNumber, parameter, value);
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Unlike the other accessors, an unknown input id returns null instead of a fault. This
        /// catch has no filter, so every exception, including a typed FaultException from the
        /// input, is rewrapped as an untyped FaultException and loses its detail.
        /// </summary>
        public IList<DeviceWcfBase> GetDeviceList(string inputId, string parameter) {
            try {
                if(Database.Instance.InputList.ContainsKey(inputId)) {
                    return Database.Instance.InputList[inputId].GetDeviceList(parameter);
                }
                else
                    return null;
            }
            catch(Exception ex) {
                _logger.ErrorException(ex, "MdmWcfConfigService GetDeviceList failed to get devicelist in Database(InputID: {0}, Parameter: {1})", inputId, parameter);
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Builds one list from the "stored" device list of every input, in the order the inputs
        /// are enumerated. Example: inputs with 3 and 2 stored devices give 5 entries; no inputs
        /// give an empty list. The foreach casts each input to InputBase, and any failure becomes
        /// an untyped fault.
        /// </summary>
        public IList<DeviceWcfBase> GetDevices() {
            try {
                IList<DeviceWcfBase> devices = new List<DeviceWcfBase>();
                // get all devices from all inputs
                foreach (InputBase input in Database.Instance.InputList.Values)
                {
                    // Concat plus ToList builds a new list on each pass, so devices ends up as a
                    // List holding all entries seen so far.
                    devices = devices.Concat(input.GetDeviceList("stored")).ToList();
                }

                return devices;
            }
            catch(Exception ex) {
                _logger.ErrorException(ex, "MdmWcfConfigService GetDeviceList failed to get devicelist in Database()");
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// The order of the checks decides what a name means: OnlyRequestedMeasurements first, then
        /// any name present in ParameterList, then the commands Request, ManualInput and
        /// ReloadConfigs. A ParameterList entry with one of the command names would therefore be
        /// stored instead of run. A null parameter throws NullReferenceException, which reaches the
        /// client as an untyped fault.
        /// </summary>
        public void SetMainConfigParameter(string parameter, string[] value) {
            try {
                if(parameter.Equals("OnlyRequestedMeasurements", StringComparison.OrdinalIgnoreCase)) {
                    // An empty array leaves the flag and the settings file untouched. Only
                    // value[0] is read: "true" in any case sets the flag, and any other text
                    // clears it.
                    if(value.Length > 0) {
                        Database.Instance.OnlyRequestedMeasurements = value[0].Equals("true", StringComparison.OrdinalIgnoreCase);
                        Database.Instance.SaveSettings();
                    }
                }
                else if(Database.Instance.ParameterList.ContainsKey(parameter)) {
                    // Timers are restarted only when one of the two auto-disable settings actually
                    // changes. SequenceEqual throws ArgumentNullException if either the stored or
                    // the new array is null, which aborts the call before anything is stored.
                    bool restartTimer = false;
                    if(parameter.Equals("AutoDisableDevices", StringComparison.OrdinalIgnoreCase)
                        || parameter.Equals("AutoDisableDevicesTimeout", StringComparison.OrdinalIgnoreCase)) {
                        if(!Database.Instance.ParameterList[parameter].SequenceEqual(value)) {
                            restartTimer = true;
                        }
                    }
                    // The new value is stored and saved before the timers are restarted.
                    Database.Instance.ParameterList[parameter] = value;
                    Database.Instance.SaveSettings();
                    if(restartTimer) {
                        // Walks the inputs owned by each plugin rather than
                        // Database.Instance.InputList; plugins whose Inputs is null are skipped,
                        // and only stored devices that are MeasurementDevice get their timer
                        // restarted.
                        foreach(IInputPlugin plugin in Database.Instance.InputPlugins) {
                            if(plugin.Inputs != null) {
                                foreach(IInputBase input in plugin.Inputs.Values) {
                                    foreach(DeviceBase dev in input.StoredDevices.Values) {
                                        if(dev is MeasurementDevice) {
                                            ((MeasurementDevice)dev).RestartAutoDisableTimer();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else if(parameter.Equals("Request", StringComparison.OrdinalIgnoreCase)) {
                    //Request all Measurements
                    Database.Instance.RequestAllMeasurements((EventResponseData.responseMode)Convert.ToInt32(value[0]));
                }
                else if(parameter.Equals("ManualInput", StringComparison.OrdinalIgnoreCase)) {
                }
                else if(parameter.Equals("ReloadConfigs", StringComparison.OrdinalIgnoreCase)) {
                    // ReloadConfigs rethrows its errors, and the catch below turns them into an
                    // untyped fault.
                    ReloadConfigs(value);
                }
                else {
                    // Names that match none of the cases are rejected with Id "Main" and an empty
                    // serial number.
                    throw new FaultException<InvalidConfigParameterDetail>(new InvalidConfigParameterDetail() { Id = "Main", Serialnumber = string.Empty, Parameter = parameter }, string.Format("Invalid parameter: \"{0}\" for \"{1}\"", parameter, "Main"));
                }
            }
            catch(Exception ex) when (!(ex is FaultException)) {
                // Flattens every non-fault exception, including errors rethrown by ReloadConfigs,
                // into an untyped FaultException.
                _logger.ErrorException(ex, "MdmWcfConfigService SetMainConfigParameter failed to set parameter in Database(Parameter: {0}, Value: {1} )", parameter, value);
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// value[0] is the path of a zip package; an empty array does nothing, and a missing file
        /// is only logged, so the client still sees success. Each plugin's reload is tried
        /// separately, so one failing plugin is logged and the rest still reload. The outer catch
        /// logs and rethrows with the original stack.
        /// </summary>
        private void ReloadConfigs(string[] value)
        {
            _logger.Trace("ReloadConfigs");
            try
            {
                if (value.Length > 0)
                {
                    _logger.Debug("ReloadConfigs path: {0}", value[0]);
                    if (File.Exists(value[0]))
                    {
                        // Extraction has to finish before the plugins reload, since
                        // LoadPluginSettings runs only after ExtractFiles returns.
                        ExtractFiles(value[0]);
                        foreach (IInputPlugin plugin in Database.Instance.InputPlugins)
                        {
                            try
                            {
                                plugin.LoadPluginSettings();
                            }
                            catch (Exception ex)
                            {
                                _logger.ErrorException(ex, "Cannot load input: {0}", plugin.PluginName);
                            }
                        }
                        // The clients are told to reload only after every plugin has had its
                        // settings reloaded.
                        Database.Instance.ReloadAllInClient();
                    }
                    else
                    {
                        _logger.Warn("File does not exist: {0}", value[0]);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex);
                throw;
            }
        }

        /// <summary>
        /// Files whose name starts with "MainSettings" go to the base folder, and all other entries
        /// go below its "plugins" subfolder, keeping their relative paths. Example:
        /// "MainSettings.xml" lands in base\MainSettings.xml and "Foo\config.xml" in
        /// base\plugins\Foo\config.xml. Each entry has its own try, so a failing entry is logged
        /// and the remaining entries are still extracted.
        /// </summary>
        private void ExtractFiles(string zipPath)
        {
            _logger.Trace("ExtractFiles");
            // Built by string concatenation with backslashes, so the path assumes Windows
            // separators.
            string basePath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\TELVATEC GmbH\mdm\";
            _logger.Debug("Extract files from \"{0}\" to \"{1}\"", zipPath, basePath);
            using (ZipFile zip = ZipFile.Read(zipPath))
            {
                foreach (ZipEntry entry in zip)
                {
                    try
                    {
                        _logger.Debug("Extract file \"{0}\"", entry.FileName);
                        // This first value is overwritten in both branches below.
                        string extractPath = basePath;
                        if (entry.FileName.StartsWith("MainSettings", StringComparison.OrdinalIgnoreCase))
                        {
                            extractPath = basePath;
                        }
                        else
                        {
                            extractPath = System.IO.Path.Combine(basePath, "plugins");
                        }
                        // Entry names that climb out of the target folder are skipped. Example:
                        // "..\x.dll" under base\plugins resolves to base\x.dll, which is not
                        // inside base\plugins\, so it is not written.
                        if (!IsInsideFolder(extractPath, Path.Combine(extractPath, entry.FileName)))
                        {
                            _logger.Warn("Skip file outside of target folder: \"{0}\"", entry.FileName);
                            continue;
                        }
                        // An existing file is first renamed with the ".PendingOverwrite" suffix
                        // and deleted only after the entry was extracted. If extraction throws,
                        // the catch below leaves the renamed file in place and the target name may
                        // no longer exist.
                        string oldFileName = null;
                        if (System.IO.File.Exists(Path.Combine(extractPath, entry.FileName)))
                        {
                            _logger.Debug("File already exists: \"{0}\"", Path.Combine(extractPath, entry.FileName));
                            oldFileName = Path.Combine(extractPath, entry.FileName) + ".PendingOverwrite";
                            File.Move(Path.Combine(extractPath, entry.FileName), oldFileName);
                        }
                        entry.Extract(extractPath, ExtractExistingFileAction.OverwriteSilently);
                        if (oldFileName != null && File.Exists(oldFileName))
                        {
                            _logger.Debug("Delete old file: \"{0}\"", oldFileName);
                            // File.Delete throws on read-only files, so the attribute is cleared
                            // first; setting Normal also drops any other attributes.
                            if ((File.GetAttributes(oldFileName) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                                File.SetAttributes(oldFileName, FileAttributes.Normal);
                            File.Delete(oldFileName);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorException(ex, "Cannot extract file \"{0}\"", entry.FileName);
                    }
                }
            }
        }

        /// <summary>
        /// Both paths are resolved to full paths so that ".." segments are applied before the
        /// comparison. The trailing separator keeps a sibling folder from matching: with root
        /// "C:\d\plugins\", the path "C:\d\plugins2\a" is rejected while "C:\d\plugins\a" is
        /// accepted. The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string root = Path.GetFullPath(folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The reserved names Inputs, Outputs, WcfMeasureClientConnected and RegistrationKey are
        /// answered before ParameterList is consulted, so a stored parameter with one of those
        /// names is never returned. Names found in ParameterList return the stored array itself.
        /// </summary>
        public string[] GetMainConfigParameter(string parameter) {
            _logger.Trace("MdmWcfConfigService GetMainConfigParameter (Parameter: {0})", parameter);
            try {
                string[] value = null;
                if(parameter.Equals("Inputs", StringComparison.OrdinalIgnoreCase)) {
                    // The array is sized from Count and then filled in the dictionary's
                    // enumeration order; with no inputs the result is an empty array.
                    value = new string[Database.Instance.InputList.Count];
                    int i = 0;
                    foreach(string inputId in Database.Instance.InputList.Keys) {
                        value[i] = inputId;
                        i++;
                    }
                    return value;
                }
                else if(parameter.Equals("Outputs", StringComparison.OrdinalIgnoreCase)) {
                    value = new string[Database.Instance.OutputList.Count];
                    int i = 0;
                    foreach(string outputId in Database.Instance.OutputList.Keys) {
                        value[i] = outputId;
                        i++;
                    }
                    return value;
                }
                else if(parameter.Equals("WcfMeasureClientConnected", StringComparison.OrdinalIgnoreCase)) {
                    // Returns two strings, the connection flag as bool.ToString gives it ("True"
                    // or "False") and the client name.
                    return new string[] { Database.Instance.WcfMeasurementClientConnected.ToString(), Database.Instance.WcfClientName };
                }
                else if(parameter.Equals("RegistrationKey", StringComparison.OrdinalIgnoreCase)) {
                    // The key is computed from the machine each time it is requested, passing
                    // version 1.0.
                    return new string[] { Database.Instance.LicenseChecker.GetRegistrationKeyFromMachine(new Version("1.0")) };
                }
                else if(Database.Instance.ParameterList.ContainsKey(parameter)) {
                    return Database.Instance.ParameterList[parameter];
                }
                else
                    throw new FaultException<InvalidConfigParameterDetail>(new InvalidConfigParameterDetail() { Id = "Main", Serialnumber = string.Empty, Parameter = parameter }, string.Format("Invalid parameter: \"{0}\" for \"{1}\"", parameter, "Main"));
            }
            catch(Exception ex) when (!(ex is FaultException)) {
                // As in the setter, only non-fault exceptions are logged and rewrapped, so the
                // typed fault for an unknown name reaches the client with its detail.
                _logger.ErrorException(ex, "MdmWcfConfigService GetMainConfigParameter failed to get parameter in Database(Parameter: {0})", parameter);
                throw new FaultException(ex.Message);
            }
        }
        #endregion
    
    }
}
