/*
 * Keeps the tool's local copy of a configuration service's inputs and outputs, reached over a WCF
 * duplex client whose callbacks arrive on this shared instance. Init runs ConnectToService on a
 * worker task. Once the callback subscription succeeds, it rebuilds the output list and then the
 * input list, refreshes device relations, reads the measurement-client state and raises
 * ConnectedToService. Service callbacks route changes by id to the matching model or to a list
 * rebuild, and re-raise measurements as events. A failed service call, a "Main"/"all" notification
 * or a suspend clears both lists; a one-shot one-second timer then retries the connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Timers;
using Telvatec.Common;
using Telvatec.Common.Logging;
using Telvatec.Mdm.Tool.ConfigService;
using Telvatec.Mdm.Tool.Helper;
using Microsoft.Win32;

namespace Telvatec.Mdm.Tool.DataModel
{
    /// <summary>
    /// Multiple concurrency without the synchronization context lets callbacks run on several WCF
    /// threads at once, so events raised from them fire on those threads, not the UI thread.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public sealed class Database : MdmWcfConfigInterfaceCallback
    {
        private static Logger _logger = LogManager.GetLogger();
        /// <summary>
        /// One-shot timer: each elapse makes a single connect attempt, and a throwing attempt
        /// starts it again, so retries repeat every second until one succeeds.
        /// </summary>
        private Timer _reconnectWCFServiceTimer      = null;

        /// <summary>
        /// Becomes true only after SubscribeConfigCallback returns true; while it is false,
        /// GetParameter throws and SetOneParameter does nothing.
        /// </summary>
        public bool ServiceConnected { get; private set; }

        /// <summary>
        /// Replaced by a new client, with this object as callback target, on every connect attempt.
        /// </summary>
        MdmWcfConfigInterfaceClient _configClient;

        static Database _instance = null;

        private OutputModel _presetOutput;

        #region Singleton
        /// <summary>
        /// Guards only the lazy creation in Instance.
        /// </summary>
        private static readonly Object _padlock = new Object();
        /// <summary>
        /// Held while the input or output list is rebuilt or cleared; UpdateAllRelations does not
        /// take it.
        /// </summary>
        private static readonly Object _modelListLock = new Object();
        /// <summary>
        /// Serializes connect and disconnect, so the connected check and the client swap happen as
        /// one step.
        /// </summary>
        private static readonly Object _lockServiceConnected = new Object();
        /// <summary>
        /// Used only by OnPowerChange, so suspend and resume handling never overlap.
        /// </summary>
        private static readonly Object _lockPowerState = new Object();
        #endregion Singleton

        #region Model list
        /// <summary>
        /// The constructor gives both dictionaries a case-insensitive comparer, so ids from
        /// callbacks match keys regardless of case.
        /// </summary>
        public Dictionary<string, InputModel> InputModelList { get; set; }
        public Dictionary<string, OutputModel> OutputModelList { get; set; }
        #endregion Model list

        public event EventHandler<EventMeasureData> NewMeasureData;
        public event EventHandler<EventArgs> MeasurementClientUpdate;
        public event EventHandler<EventArgs> InputListUpdated;
        public event EventHandler<EventArgs> OutputListUpdated;
        public event EventHandler<EventArgs> ConnectedToService;

        /// <summary>
        /// Loads the user level, prepares the reconnect timer stopped with a 1000 ms interval, and
        /// subscribes to system power-mode changes; no connection is made until Init.
        /// </summary>
        public Database()
        {
            UserLevelEnum userLevel;
            // The settings value is parsed case-insensitively; any text that does not parse leaves
            // the level at User.
            if (Enum.TryParse<UserLevelEnum>(Properties.Settings.Default.UserLevel, true, out userLevel))
            {
                UserLevel = userLevel;
            }
            else
            {
                UserLevel = UserLevelEnum.User;
            }

            InputModelList = new Dictionary<string, InputModel>(StringComparer.OrdinalIgnoreCase);
            OutputModelList = new Dictionary<string, OutputModel>(StringComparer.OrdinalIgnoreCase);

            _reconnectWCFServiceTimer = new Timer();
            _reconnectWCFServiceTimer.Enabled = false;
            _reconnectWCFServiceTimer.Interval = 1000;
            _reconnectWCFServiceTimer.AutoReset = false;
            _reconnectWCFServiceTimer.Elapsed += ReconnectTimerElapsed;

            // SystemEvents raises this event on its own thread, not on the thread that created the
            // object.
            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerChange;
        }

        /// <summary>
        /// Suspend tears the connection down and empties the model; Resume only starts the timer,
        /// so reconnection begins a second later. Other power modes are ignored.
        /// </summary>
        void OnPowerChange(object sender, PowerModeChangedEventArgs e)
        {
            
            _logger.Info("OnPowerChange: {0}", e.Mode);
            lock(_lockPowerState) // because ClearDatabase invokes eventhandlers that uses the ServiceConnectedFlag
            {
                switch (e.Mode)
                {
                    case PowerModes.Suspend:
                        CloseConnection();
                        ServiceConnected = false;
                        ClearDatabase();
                        break;
                    case PowerModes.Resume:
                        _reconnectWCFServiceTimer.Start();
                        break;
                }
            }
            
        }

        /// <summary>
        /// Clears outputs first and announces them, then empties each input's device collections
        /// before dropping the inputs. Because the events fire inside the lock, handlers see the
        /// emptied lists.
        /// </summary>
        private void ClearDatabase()
        {
            lock(_modelListLock)
            {
                OutputModelList.Clear();
                if(OutputListUpdated != null) OutputListUpdated(this, new EventArgs());
                // Devices are emptied so that code still holding an InputModel reference sees no
                // stale devices.
                foreach (var input in InputModelList.Values)
                {
                        input.NewDevices.Clear();
                        input.Devices.Clear();
                }
                InputModelList.Clear();
                if (InputListUpdated != null) InputListUpdated(this, new EventArgs());
            }
        }

        /// <summary>
        /// For the "Main" id, the parameter selects a whole-model action and unknown parameters are
        /// ignored. For any other id, inputs are checked before outputs, and an id found in neither
        /// list is dropped.
        /// </summary>
        public void OnBaseUpdate(string id, string parameter, string[] value)
        {
            _logger.Trace("OnBaseUpdate({0},{1}, value[])", id, parameter);

            if(id.Equals("Main", StringComparison.OrdinalIgnoreCase))
            {
                if(parameter.Equals("all", StringComparison.OrdinalIgnoreCase))
                {
                    // A full refresh is done by disconnecting: ReconnectService clears everything,
                    // and the timer's reconnect reloads both lists.
                    UpdateAll();
                }
                else if(parameter.Equals("inputPlugins", StringComparison.OrdinalIgnoreCase))
                {
                    UpdateInputList();
                }
                else if(parameter.Equals("outputPlugins", StringComparison.OrdinalIgnoreCase))
                {
                    UpdateOutputList();
                }
                else if(parameter.Equals("PresetOutput", StringComparison.OrdinalIgnoreCase))
                {
                    UpdatePreset();
                }
                else if (parameter.Equals("WcfMeasureClientConnected", StringComparison.OrdinalIgnoreCase))
                {
                    MeasurementClientUpdated(value);
                }
            }
            else
            {
                if (InputModelList.ContainsKey(id))
                {
                    InputModelList[id].UpdatedEvent(parameter, value);
                }
                else if(OutputModelList.ContainsKey(id))
                {
                    OutputModelList[id].UpdatedEvent(parameter, value);
                }
            }
        }

        /// <summary>
        /// value[0] is the connected flag, parsed by bool.Parse, and value[1] is the client name.
        /// For example, {"True", "X"} stores name "X" and true. Null, or fewer than two entries,
        /// throws before anything is stored.
        /// </summary>
        private void MeasurementClientUpdated(string[] value)
        {
            if (value == null) throw new ArgumentNullException("value");
            if (value.Length < 2) throw new ArgumentOutOfRangeException("value");
            WcfClientName = value[1];
            WcfMeasurementClientConnected = bool.Parse(value[0]);
            if(MeasurementClientUpdate != null)
            {
                MeasurementClientUpdate(this, new EventArgs());
            }
        }

        /// <summary>
        /// Assigning the same reference does nothing. A different instance is stored and its
        /// OutputID is written to the service, which does nothing while disconnected.
        /// </summary>
        public OutputModel PresetOutput
        {
            get
            {
                return _presetOutput;
            }
            set
            {
                if (value == _presetOutput) return;
                _presetOutput = value;
                SetOneParameter("PresetOutput", _presetOutput.OutputID);
            }
        }

        public bool WcfMeasurementClientConnected { get; set; }
        public string WcfClientName { get; set; }
        /// <summary>
        /// Input plugins receive the update per device serial number. An output plugin gets it as a
        /// plugin-level update and the serial number is dropped.
        /// </summary>
        public void OnDeviceUpdate(string plugin, string serialNumber, string parameter, string[] value)
        {
            _logger.Trace("OnDeviceUpdate({0}, {1}, {2})", plugin, serialNumber, parameter);
            if (InputModelList.ContainsKey(plugin))
            {
                InputModelList[plugin].UpdatedDeviceEvent(serialNumber, parameter, value);
            }
            else if(OutputModelList.ContainsKey(plugin))
            {
                OutputModelList[plugin].UpdatedEvent(parameter, value);
            }
        }

        /// <summary>
        /// No lookup is made here: the plugin id goes straight into the event's InputId.
        /// </summary>
        public void OnNewMeasure(string plugin, string serialnumber, string measuredata)
        {
            _logger.Trace("OnNewMeasure({0}, {1}, {2})", plugin, serialnumber, measuredata);
            EventMeasureData eventMeasureData = new EventMeasureData(measuredata, serialnumber, plugin);
            if(NewMeasureData != null)NewMeasureData(this, eventMeasureData);
        }

        /// <summary>
        /// Returns at once; the connect attempt, and any retry scheduling on failure, happen on a
        /// thread-pool task.
        /// </summary>
        public void Init()
        {
            Task.Factory.StartNew(() =>
            {
                ConnectToService();
            });
        }

        /// <summary>
        /// Only opening and subscribing run under _lockServiceConnected. The list loads run after
        /// the lock is released, and only if the connection is up at that point.
        /// </summary>
        private void ConnectToService()
        {
            _logger.Trace("ConnectToService()");
            lock(_lockServiceConnected)
            {
                if (!ServiceConnected)
                {
                    try
                    {
                        // Configure server
                        InstanceContext instanceContext = new InstanceContext(this);
                        // "configBinding" names the endpoint configuration the client reads from
                        // the application's configuration file.
                        _configClient = new MdmWcfConfigInterfaceClient(instanceContext,"configBinding");
                        _configClient.Open();
                        bool result = _configClient.SubscribeConfigCallback();
                        // A false result leaves ServiceConnected false and, unlike an exception,
                        // does not start the reconnect timer.
                        if(result)
                        {
                            ServiceConnected = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        ServiceConnected = false;
                        _logger.ErrorException(ex, "Cannot open connection to service");
                        // Schedules the next attempt one second from now.
                        _reconnectWCFServiceTimer.Start();
                    }
                }
                else
                {
                    _logger.Trace("Already connected to service.");
                }                
            }

            if (ServiceConnected)
            {
                // Outputs load first, and their rebuild also reads the preset. UpdateAllRelations
                // runs last because it walks the devices the input rebuild has just loaded.
                UpdateOutputList();
                UpdateInputList();
                UpdateAllRelations();
                // GetParameter throws DisconnectedMdmServiceException if the connection dropped
                // after the loads.
                string[] clientValues = GetParameter("WcfMeasureClientConnected");
                MeasurementClientUpdated(clientValues);
                if (ConnectedToService != null) ConnectedToService(this, new EventArgs());
            }
        }        

        public void Exit()
        {
            _logger.Trace("Exit()");
            CloseConnection();
        }

        /// <summary>
        /// Tries a graceful unsubscribe and Close. If either throws, the channel is aborted
        /// instead, since Close cannot complete on a faulted channel.
        /// </summary>
        private void CloseConnection()
        {
            _logger.Trace("CloseConnection");
            try
            {
                _configClient.UnsubscribeConfigCallback();
                _configClient.Close();
            }
            catch (Exception ex)
            {
                _configClient.Abort();
                _logger.ErrorException(ex, "Error while exiting mdm TOOL");
            }
        }

        void ReconnectTimerElapsed(object sender, ElapsedEventArgs e)
        {
            _logger.Trace("ReconnectTimerElapsed()");
            // Only this object's own timer triggers a connect attempt.
            if(sender == _reconnectWCFServiceTimer)
            {
                ConnectToService();
            }
        }

        /// <summary>
        /// Acts only while connected: it closes the client, clears the model and starts the timer,
        /// so ConnectToService reloads everything a second later. When already disconnected it does
        /// nothing, so several failures during one rebuild schedule a single reconnect.
        /// </summary>
        public void ReconnectService()
        {
            // _modelListLock first, as a failing list rebuild holds it when it gets here and
            // ClearDatabase takes it.
            lock(_modelListLock)
            lock(_lockServiceConnected)
            {
                if(ServiceConnected)
                {
                    _logger.Trace("DisconnectedFromService()");
                    CloseConnection();
                    ServiceConnected        = false;
                    ClearDatabase();
                    _reconnectWCFServiceTimer.Start();
                }
                else
                {
                    _logger.Trace("Already disconnected to service.");
                }
            }
        }

        #region Singleton
        public static Database Instance
        {
            get
            {
                // The lock is taken on every access, not only on first creation.
                lock (_padlock)
                {
                    if (_instance == null)
                    {
                        _instance = new Database();
                    }
                    return _instance;
                }
            }
        }
        #endregion Singleton

        #region Preset
        private void UpdatePreset()
        {
        }
        #endregion Preset

        /// <summary>
        /// The text before the first '_' selects a subclass of InputModel in this assembly whose
        /// name starts with it, ignoring case. For example, "Abc_1" picks the single class whose
        /// name starts with "Abc". No '_', no match or several matches fall back to the base
        /// InputModel.
        /// </summary>
        private InputModel CreateInputModel(string inputId)
        {
            _logger.Trace("CreateInputModel({0})", inputId);
            Type inputModelType = typeof(InputModel);
            try
            {
                int index = inputId.IndexOf('_');
                if (index < 0)
                {
                    // Caught just below, so a malformed id is only logged and falls back to the
                    // base type.
                    throw new Exception("inputID is not in right nameconvention, ID=" + inputId);
                }
                string inputName = inputId.Substring(0, index);
                Type[] inputTypes = (from types in Assembly.GetExecutingAssembly().GetTypes() where types.IsClass && types.IsSubclassOf(typeof(InputModel)) && types.Name.StartsWith(inputName, StringComparison.OrdinalIgnoreCase) select types).ToArray();
                
                if (inputTypes.Length == 1)
                {
                    inputModelType = inputTypes[0];
                }
                else
                {
                    _logger.Warn("more than one InputModel found");
                }
            }
            catch (Exception ex)
            {
                _logger.InfoException("No specific InputModel found!", ex);
            }
            // The chosen type needs a constructor taking the id and the client; if it has none,
            // the failure is thrown from here rather than caught.
            return (InputModel)Activator.CreateInstance(inputModelType, new object[] { inputId, _configClient });
        }
        

        #region Update
        void UpdateAll()
        {
            ReconnectService();
        }

        /// <summary>
        /// Synchronizes inputs with the service's "Inputs" list. Models already present are kept;
        /// new ids get a model and its device list; ids no longer reported are removed; and one
        /// event is raised at the end.
        /// </summary>
        void UpdateInputList()
        {
            _logger.Trace("UpdateInputList()");
            string[] inputIds = new string[]{};
            
            try
            {            
                inputIds = _configClient.GetMainConfigParameter("Inputs");
            }
            catch 
            {
                // After a failed fetch the connection is torn down and the list is processed as
                // empty, so no inputs are created or removed.
                ReconnectService();
            }

            lock(_modelListLock)
            {
                var foundInputIds = new List<string>();
                foreach (var inputId in inputIds)
                {
                    //Add missing inputs
                    foundInputIds.Add(inputId);
                    // A duplicate id in the service list is added once; the second occurrence
                    // finds the key already present.
                    if (!InputModelList.ContainsKey(inputId))
                    {
                        InputModel inputModel = CreateInputModel(inputId);
                        // The key comes from the model's own InputId, which the check above
                        // assumes equals inputId; Add throws if that key already exists.
                        InputModelList.Add(inputModel.InputId, inputModel);
                        inputModel.UpdateDeviceList();
                    }

                }
                //Remove inputs not found
                var notFound = (from pair in InputModelList where !foundInputIds.Contains(pair.Key) select pair.Key).ToList();

                foreach (var key in notFound)
                {
                    //Remove inputs not found
                    InputModelList.Remove(key);
                }
                //Just invoke update event once
                if(InputListUpdated!=null) InputListUpdated(this, new EventArgs());
            }
        }


        /// <summary>
        /// Same selection rule as CreateInputModel, applied to OutputModel subclasses.
        /// </summary>
        private OutputModel CreateOutputModel(string outputId)
        {
            _logger.Trace("CreateOutputModel({0})", outputId);
            Type outputModelType = typeof(OutputModel);
            try
            {
                int index = outputId.IndexOf('_');
                if (index < 0)
                {
                    throw new Exception("outputId is not in right nameconvention, ID=" + outputId);
                }
                string outputName = outputId.Substring(0, index);
                Type[] outputTypes = (from types in Assembly.GetExecutingAssembly().GetTypes() where types.IsClass && types.IsSubclassOf(typeof(OutputModel)) && types.Name.StartsWith(outputName, StringComparison.OrdinalIgnoreCase) select types).ToArray();

                if (outputTypes.Length == 1)
                {
                    outputModelType = outputTypes[0];
                }
                else
                {
                    _logger.Warn("more than one or no OutputModel found: {0}", outputTypes.Length);
                }
            }
            catch (Exception ex)
            {
                _logger.InfoException("No specific outputId found!", ex);
            }
            return (OutputModel)Activator.CreateInstance(outputModelType, new object[] { outputId, _configClient });
        }

        /// <summary>
        /// Synchronizes outputs with the service's "Outputs" list the same way as inputs, then
        /// reapplies the preset before announcing the change.
        /// </summary>
        void UpdateOutputList()
        {
            _logger.Trace("UpdateOutputList()");
            string[] outputIds = new string[] {};
            
            try
            {            
                outputIds = _configClient.GetMainConfigParameter("Outputs");
            }
            catch 
            {
                ReconnectService();
            }

            lock(_modelListLock)
            {
                var foundOutputIds = new List<string>();
                foreach (var outputId in outputIds)
                {
                    foundOutputIds.Add(outputId);
                    if(!OutputModelList.ContainsKey(outputId))
                    {
                        OutputModel outputModel = CreateOutputModel(outputId);
                        OutputModelList.Add(outputModel.OutputID, outputModel);
                    }
                }
                //Remove outputModels not found
                var notFound = (from pair in OutputModelList where !foundOutputIds.Contains(pair.Key) select (pair.Key)).ToList();
                foreach (var key in notFound)
                {
                    OutputModelList.Remove(key);
                }

                //Update preset
                string presetOutputID = GetParameter("PresetOutput")[0];
                // An id not in the list leaves the current preset untouched. Reading it throws
                // DisconnectedMdmServiceException while disconnected, and the event below is then
                // skipped.
                if (OutputModelList.ContainsKey(presetOutputID))
                {
                    PresetOutput = OutputModelList[presetOutputID];
                }

                if(OutputListUpdated!=null) OutputListUpdated(this, new EventArgs());
            }
        }

        /// <summary>
        /// Calls UpdateRelation on each device that is a MeasurementDeviceModel, across every
        /// input; other device types are skipped.
        /// </summary>
        void UpdateAllRelations()
        {
            foreach(var input in InputModelList.Values)
            {
                foreach(var device in input.Devices.Values)
                {
                    if (device is MeasurementDeviceModel)
                    {
                        ((MeasurementDeviceModel)device).UpdateRelation();
                    }
                }
            }
        }        
        
        #endregion Update


        #region Service
        /// <summary>
        /// Sends the status as decimal text under "request", for example 2 as "2".
        /// </summary>
        public void RequestAllMeasurements(int ledStatus)
        {
            SetOneParameter("request", ledStatus.ToString());
        }

        /// <summary>
        /// Writes a one-element value. Invalid-parameter and invalid-value faults reach the caller;
        /// any other error is logged, swallowed and triggers a reconnect.
        /// </summary>
        private void SetOneParameter(string parameter, string value)
        {
            if(ServiceConnected)
            {
                var parameters = new string[] { value };
                try
                {
                    _configClient.SetMainConfigParameter(parameter, parameters);
                }
                catch (FaultException<InvalidConfigParameterDetail> e)
                {
                    throw e;
                }
                catch (FaultException<InvalidValueDetail> e)
                {
                    throw e;
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex, "Error while setting parameter \"{0}\" to value \"{1}\"", parameter, value);
                    Instance.ReconnectService();
                }
            }
        }


        /// <summary>
        /// Either returns the service's array or throws. DisconnectedMdmServiceException is thrown
        /// when not connected, and also after any error other than an invalid-parameter fault, once
        /// a reconnect has been started.
        /// </summary>
        private string[] GetParameter(string parameter)
        {
            string[] returnValue;
            if(ServiceConnected)
            {
                try
                {
                    returnValue = _configClient.GetMainConfigParameter(parameter);
                }
                catch (FaultException<InvalidConfigParameterDetail> e)
                {
                    throw e;
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex, "Error while getting parameter: {0}", parameter);
                    Instance.ReconnectService();
                    throw new DisconnectedMdmServiceException();
                }
                
            }
            else
            {
                throw new DisconnectedMdmServiceException();
            }
            return returnValue;
        }

        public UserLevelEnum UserLevel { get; set; }

        public void KeepAlive()
        {
        }

        public void ReloadConfigs(string filePath)
        {
            SetOneParameter("ReloadConfigs", filePath);
        }
        #endregion Service


        /// <summary>
        /// Queried on every read, returning the first element; throws while disconnected.
        /// </summary>
        public string RegistrationKey
        {
            get { return GetParameter("RegistrationKey")[0]; }
        }

        private bool _onlyRequestedMeasurements = false;
        /// <summary>
        /// The getter queries the service on each read, treats only "true" (any case) as true, and
        /// returns false on any error, including disconnection. The setter compares against the
        /// last value read, not the last value set: after reading true, setting true sends nothing.
        /// </summary>
        public bool OnlyRequestedMeasurements
        {
            get
            {
                try
                {
                    _onlyRequestedMeasurements = GetParameter("OnlyRequestedMeasurements")[0].Equals("true", StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception ex)
                {
                    _logger.ErrorException("Error reading OnlyRequestedMeasurements", ex);
                    _onlyRequestedMeasurements = false;
                }
                return _onlyRequestedMeasurements;
            }
            set
            {
                if (value != _onlyRequestedMeasurements)
                {
                    SetOneParameter("OnlyRequestedMeasurements", value.ToString());
                }
            }
        }


        private bool _autoDisableDevices = false;
        private int  _autoDisableDevicesTimeout;
        /// <summary>
        /// Getter reads the service, keeps the value and throws unless exactly one value comes back;
        /// the setter skips a write only when the value equals the last one read or set here.
        /// </summary>
        public bool AutoDisableDevices
        {
            get
            {
                _autoDisableDevices = bool.Parse(GetParameter("AutoDisableDevices").Single());
                return _autoDisableDevices;
            }
            set
            {
                if (value == _autoDisableDevices) return;
                _autoDisableDevices = value;
                SetOneParameter("AutoDisableDevices", _autoDisableDevices.ToString());
            }
        }
        /// <summary>
        /// Same pattern as AutoDisableDevices with an integer. For example, if 30 was last read,
        /// setting 30 sends nothing. The cache is updated even when the write is skipped for being
        /// disconnected.
        /// </summary>
        public int AutoDisableDevicesTimeout
        {
            get
            {
                _autoDisableDevicesTimeout = int.Parse(GetParameter("AutoDisableDevicesTimeout").Single());
                return _autoDisableDevicesTimeout;
            }
            set 
            {
                if (value == _autoDisableDevicesTimeout) return;
                _autoDisableDevicesTimeout = value;
                SetOneParameter("AutoDisableDevicesTimeout",_autoDisableDevicesTimeout.ToString());
            }
        }
        /// <summary>
        /// Same read-and-cache pattern as AutoDisableDevices.
        /// </summary>
        private bool _autoDisableDevicesOnLogOff = false;
        public bool AutoDisableDevicesOnLogOff
        {
            get
            {
                _autoDisableDevicesOnLogOff = bool.Parse(GetParameter("AutoDisableDevicesOnLogOff").Single());
                return _autoDisableDevicesOnLogOff;
            }
            set
            {
                if (value == _autoDisableDevicesOnLogOff) return;
                _autoDisableDevicesOnLogOff = value;
                SetOneParameter("AutoDisableDevicesOnLogOff", _autoDisableDevicesOnLogOff.ToString());
            }
        }
        /// <summary>
        /// Same read-and-cache pattern as AutoDisableDevices.
        /// </summary>
        private bool _autoDisableDevicesOnLock = false;
        public bool AutoDisableDevicesOnLock
        {
            get
            {
                _autoDisableDevicesOnLock = bool.Parse(GetParameter("AutoDisableDevicesOnLock").Single());
                return _autoDisableDevicesOnLock;
            }
            set
            {
                if (value == _autoDisableDevicesOnLock) return;
                _autoDisableDevicesOnLock = value;
                SetOneParameter("AutoDisableDevicesOnLock",_autoDisableDevicesOnLock.ToString());
            }
        }
    }
}
