using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Telvatec.Common.Logging;
using Telvatec.Mdm.Interface;

namespace Telvatec.Mdm
{
    /// <summary>
    /// The state of the service: plug-ins, inputs, outputs and the main parameters, which are kept
    /// in MainSettings.xml under CommonApplicationData\TELVATEC GmbH\mdm.
    /// </summary>
    public sealed class Database
    {
        private static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// Lazy creates the one Database on first use of Instance, and only once even when several
        /// threads ask at the same time.
        /// </summary>
        private static readonly Lazy<Database> _instance = new Lazy<Database>(() => new Database());

        private readonly string _settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TELVATEC GmbH", "mdm", "MainSettings.xml");

        private bool _wcfMeasurementClientConnected;

        private string _wcfClientName = "";

        private Database()
        {
            InputPlugins = new List<IInputPlugin>();
            InputList = new Dictionary<string, IInputBase>();
            OutputList = new Dictionary<string, OutputBase>();
            // Names are case-insensitive: "presetoutput" and "PresetOutput" are the same entry.
            ParameterList = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            LicenseChecker = new LicenseChecker();
            // Runs last, after ParameterList exists, so the defaults and the file can fill it.
            LoadSettings();
        }

        public static Database Instance
        {
            get { return _instance.Value; }
        }

        public List<IInputPlugin> InputPlugins { get; private set; }

        public Dictionary<string, IInputBase> InputList { get; private set; }

        public Dictionary<string, OutputBase> OutputList { get; private set; }

        public Dictionary<string, string[]> ParameterList { get; private set; }

        public LicenseChecker LicenseChecker { get; private set; }

        /// <summary>
        /// Changes of the main parameters, with Id "Main".
        /// </summary>
        public event EventHandler<EventUpdatedConfig> UpdatedConfig;

        public bool AutoDisableDevicesOnLock
        {
            get { return GetFlag("AutoDisableDevicesOnLock"); }
        }

        public bool AutoDisableDevicesOnLogOff
        {
            get { return GetFlag("AutoDisableDevicesOnLogOff"); }
        }

        public bool OnlyRequestedMeasurements
        {
            get { return GetFlag("OnlyRequestedMeasurements"); }
            // Changes only the value in memory; it is written to the file only by SaveSettings and
            // raises no UpdatedConfig.
            set { ParameterList["OnlyRequestedMeasurements"] = new string[] { value.ToString() }; }
        }

        public bool WcfMeasurementClientConnected
        {
            get { return _wcfMeasurementClientConnected; }
            set
            {
                _wcfMeasurementClientConnected = value;
                // Every set publishes the state, even when the value has not changed.
                PushMeasurementClient();
            }
        }

        public string WcfClientName
        {
            get { return _wcfClientName; }
            set
            {
                _wcfClientName = value;
                PushMeasurementClient();
            }
        }

        /// <summary>
        /// Writes the main parameters to the settings file.
        /// </summary>
        public void SaveSettings()
        {
            // Needed on the first save, when the mdm folder may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsFile));
            // A null value list gives a Parameter with no Value, and a null entry gives an empty
            // Value, which reads back as "".
            new XDocument(new XElement("MainSettings", ParameterList.Select(p =>
                new XElement("Parameter", new XAttribute("Name", p.Key), (p.Value ?? new string[0]).Select(v => new XElement("Value", v ?? "")))))).Save(_settingsFile);
        }

        public void RequestAllMeasurements(EventResponseData.responseMode mode)
        {
            // The copy keeps the loop valid if inputs change during a request; every entry must be
            // an InputBase or the cast throws.
            foreach (IInputBase input in InputList.Values.ToList())
            {
                ((InputBase)input).RequestMeasurements(mode);
            }
        }

        public void RequestMeasurements(string[] inputs, EventResponseData.responseMode mode)
        {
            // An unknown id throws KeyNotFoundException, and the inputs before it have already
            // been asked.
            foreach (string input in inputs)
            {
                ((InputBase)InputList[input]).RequestMeasurements(mode);
            }
        }

        /// <summary>
        /// Reads the main settings again (after new settings files came in) and tells the config
        /// clients to load everything anew.
        /// </summary>
        public void ReloadAllInClient()
        {
            // Kept before the reload, because LoadSettings resets PresetOutput to "".
            string[] preset = ParameterList["PresetOutput"];
            LoadSettings();
            // An import that names no preset output keeps the one there is.
            if (string.IsNullOrEmpty(ParameterList["PresetOutput"].FirstOrDefault()))
            {
                ParameterList["PresetOutput"] = preset;
            }
            // "all" with a single empty value tells the clients to reload everything.
            UpdatedConfig?.Invoke(this, new EventUpdatedConfig("Main", "all", new string[] { "" }));
        }

        internal bool GetFlag(string name)
        {
            string[] value;
            bool flag;
            // A missing name, an empty list or a first value that is not a bool all read as false;
            // "TRUE" reads as true, "1" as false.
            return ParameterList.TryGetValue(name, out value) && value.Length > 0 && bool.TryParse(value[0], out flag) && flag;
        }

        /// <summary>
        /// Defaults first, then the values of the settings file where it has them.
        /// </summary>
        private void LoadSettings()
        {
            // The list is not cleared: names that are neither defaults nor in the file keep their
            // current values.
            ParameterList["PresetOutput"] = new string[] { "" };
            ParameterList["AutoDisableDevices"] = new string[] { "False" };
            ParameterList["AutoDisableDevicesTimeout"] = new string[] { "30" };
            ParameterList["AutoDisableDevicesOnLogOff"] = new string[] { "False" };
            ParameterList["AutoDisableDevicesOnLock"] = new string[] { "False" };
            ParameterList["OnlyRequestedMeasurements"] = new string[] { "False" };
            if (!File.Exists(_settingsFile))
            {
                return;
            }
            try
            {
                // Any failure, such as a file without a root, is logged; the defaults and the
                // parameters read before the failure stay.
                foreach (XElement parameter in XDocument.Load(_settingsFile).Root.Elements("Parameter"))
                {
                    // A later Parameter with the same name wins; one with no Value gives an empty
                    // list, and one with no Name throws, which ends the reading.
                    ParameterList[(string)parameter.Attribute("Name")] = parameter.Elements("Value").Select(v => v.Value).ToArray();
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Cannot load {0}", _settingsFile);
            }
        }

        private void PushMeasurementClient()
        {
            // Value 0 is the connection flag as "True"/"False", value 1 the client name.
            UpdatedConfig?.Invoke(this, new EventUpdatedConfig("Main", "WcfMeasureClientConnected", new string[] { _wcfMeasurementClientConnected.ToString(), _wcfClientName }));
        }
    }
}
