/*
 * Keeps the UI list of output view models in step with the database's output models, rebuilding it
 * on the UI thread whenever the database reports an output list update. For each output model it
 * picks an OutputViewModel subclass by reflection, choosing the one whose name matches the model
 * type. After each rebuild it derives ReceiveResponseList: one leading entry with an empty Id,
 * then one entry per output. It also tracks the selected output and lets the user mark it as the
 * preset output stored in the database. Whether the output config may be expanded is worked out
 * from the function password protection state, and culture changes rename the receive entries in
 * place.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Input;
using Telvatec.Common.Logging;
using Telvatec.Mdm.Tool.DataModel;
using Telvatec.Mdm.Tool.DataModels;
using Telvatec.Mdm.Tool.EventArguments;
using Telvatec.Mdm.Tool.View;
using WPFLocalizeExtension.Engine;
using WPFLocalizeExtension.Extensions;
using Settings = Telvatec.Mdm.Tool.Properties.Settings;

namespace Telvatec.Mdm.Tool.ViewModels
{
    public class OutputListViewModel : ViewModelBase
    {
        private OutputViewModel _selectedOutput;

        private int _selectedIndex;
        private RelayCommand _openOutputKonfig;
        private RelayCommand _setPresetOutput;

        private bool _outputConfigOpen;

        private bool _canConfigExpand;
        private bool _newStatusReceived;

        public ObservableCollection<OutputViewModel> AllOutputPlugins { get; private set; }
        public ObservableCollection<ReceiveOutput> ReceiveResponseList{ get; private set; }

        /// <summary>
        /// The protection handler is called once directly, so CanConfigExpand is valid before the
        /// first ProtectedChanged event. The handler ignores the argument passed to it.
        /// </summary>
        public OutputListViewModel()
        {
            LocalizeDictionary.Instance.PropertyChanged += Instance_PropertyChanged;
            AllOutputPlugins = new ObservableCollection<OutputViewModel>();
            ReceiveResponseList = new ObservableCollection<ReceiveOutput>();
            Database.Instance.OutputListUpdated += OutputListUpdated;
            Database.Instance.MeasurementClientUpdate += Instance_MeasurementClientUpdate;
            FunctionPasswordProtection.Instance.ProtectedChanged += Instance_ProtectedChanged;
            Instance_ProtectedChanged(Settings.Default.PasswordProtectionOn);
        }

        private void Instance_ProtectedChanged(bool newStatus)
        {
            // Reads the current IsProtected state, not newStatus. Expanding is allowed when
            // protection is off, or when it is on and the OpenOutputConfigEnabled function state
            // reads false; a true state blocks it.
            if (FunctionPasswordProtection.Instance.IsProtected)
            {
                _canConfigExpand = FunctionPasswordProtection.Instance.GetFunctionProtectionState(FunctionPasswordProtection.FunctionName.OpenOutputConfigEnabled)? false : true;
            }
            else
            {
                _canConfigExpand = true;
            }

            OnPropertyChanged("CanConfigExpand");

        }

        private void Instance_MeasurementClientUpdate(object sender, EventArgs e)
        {
            // Both properties read straight from the database, so raising the notifications is all
            // that is needed.
            OnPropertyChanged("WcfMeasureClientConnected");
            OnPropertyChanged("WcfMeasureClientName");
        }

        void Instance_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only culture changes matter here; other localization property changes are ignored.
            if (e.PropertyName.Equals("Culture", StringComparison.OrdinalIgnoreCase))
            {
                // The entry with an empty Id is the fixed leading entry added by
                // LoadReceiveResponseList. Its name comes from a resource key, so it has to be
                // read again for each culture.
                var receiveActive = ReceiveResponseList.FirstOrDefault(receiveOutput => receiveOutput.Id == "");
                if (receiveActive != null)
                {
                    receiveActive.Name = "MdmTool:Resources:GREEN".GetLocalizedValue<String>();
                    receiveActive.SetPropertyChange("Name");
                }

                // Relies on every output in AllOutputPlugins having an entry with the same
                // OutputID, which LoadReceiveResponseList creates on each rebuild.
                foreach (var output in AllOutputPlugins)
                {
                    receiveActive = ReceiveResponseList.FirstOrDefault(receiveOutput => receiveOutput.Id == output.OutputModel.OutputID);
                    receiveActive.Name = output.OutputName;
                    receiveActive.SetPropertyChange("Name");
                }
            }
        }

        public bool WcfMeasureClientConnected
        {
            get { return Database.Instance.WcfMeasurementClientConnected; }
        }

        public string WcfMeasureClientName
        {
            get { return Database.Instance.WcfClientName; }
        }

        public OutputViewModel SelectedOutput
        {
            get { return _selectedOutput; }
            // Every assignment, even of the same value, raises a notification and recomputes
            // CanConfigExpand with the same rule as the protection handler.
            set 
            { 
                _selectedOutput = value;
                OnPropertyChanged("SelectedOutput");
                _newStatusReceived = false;
                if (FunctionPasswordProtection.Instance.IsProtected)
                {
                    _canConfigExpand = FunctionPasswordProtection.Instance.GetFunctionProtectionState(FunctionPasswordProtection.FunctionName.OpenOutputConfigEnabled)? false : true;
                }
                else
                {
                    _canConfigExpand = true;
                }
                OnPropertyChanged("CanConfigExpand");
            }
        }

        public bool CanConfigExpand
        {
            get { return _canConfigExpand; }
        }

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set 
            { 
                _selectedIndex = value;
                OnPropertyChanged("SelectedIndex");
            }
        }

        /// <summary>
        /// Falls back to the base OutputViewModel in three cases: the model is exactly OutputModel,
        /// no single subclass matches, or the lookup throws. Whatever type is chosen needs a public
        /// constructor taking an OutputModel and an int, because Activator passes the model and its
        /// index.
        /// </summary>
        private OutputViewModel CreateViewModel(OutputModel plugin, int index)
        {
            Type viewModelType = typeof (OutputViewModel);

            if (plugin.GetType() != typeof (OutputModel))
            {
                try
                {
                    string typeName = plugin.GetType().Name;
                    // The match prefix is the model type name minus its last six characters,
                    // compared case-insensitively against the start of each subclass name. For
                    // example, a model type named SerialOutput gives the prefix Serial, which
                    // matches a subclass named SerialViewModel. A type name shorter than six
                    // characters makes Substring throw; the catch logs this and the base type is
                    // used.
                    var matches = Assembly.GetExecutingAssembly().GetTypes().Where(types => 
                        types.IsClass && 
                        types.IsSubclassOf(typeof(OutputViewModel)) && 
                        types.Name.StartsWith(typeName.Substring(0, typeName.Length - 6), StringComparison.OrdinalIgnoreCase)
                    ).ToArray();

                    // A unique match is used. With zero or several matches the base type is kept
                    // and the warning is logged.
                    if (matches.Length == 1)
                        viewModelType = matches[0];
                    else
                        _logger.Warn("more than one OutputViewModel found!");
                }
                catch (Exception exc)
                {
                    _logger.InfoException("No specific OutputViewModel found!", exc);
                }
            }

            return (OutputViewModel)Activator.CreateInstance(viewModelType, new object[] { plugin, index });
        }

        private void LoadOutputPlugins()
        {
            // Invoke runs the rebuild synchronously on the UI thread, whichever thread raised the
            // update, because these collections are bound to WPF. The rebuild is complete: old
            // view models are dropped, and preset flags are recreated from the database.
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                AllOutputPlugins.Clear();
                var i = 0;
                foreach (var outputModel in Database.Instance.OutputModelList.Values)
                {
                    // The index is the model's position in the dictionary's value enumeration;
                    // RelationViewModel uses it to place relation lines vertically.
                    OutputViewModel vm = CreateViewModel(outputModel, i);

                    AllOutputPlugins.Add(vm);
                    
                    // The preset is matched with Equals against the database's PresetOutput, so
                    // only that model's view model starts flagged.
                    if (outputModel.Equals(Database.Instance.PresetOutput))
                    {
                        vm.IsPreset = true;
                    }
                    i++;
                }

                // Called inside the dispatcher action, so the receive list is built from the
                // freshly filled AllOutputPlugins on the UI thread.
                LoadReceiveResponseList();
            }));
        }

        private void LoadReceiveResponseList()
        {
            // The empty-Id entry always comes first, followed by the outputs in AllOutputPlugins
            // order. The culture handler finds entries by Id, not by position.
            ReceiveResponseList.Clear();
            var recOutput = new ReceiveOutput();
            recOutput.Name = "MdmTool:Resources:GREEN".GetLocalizedValue<String>();
            recOutput.Id = "";
            ReceiveResponseList.Add(recOutput);
            foreach (var output in AllOutputPlugins)
            {
                recOutput = new ReceiveOutput();
                recOutput.Name = output.OutputName;
                recOutput.Id = output.OutputModel.OutputID;
                ReceiveResponseList.Add(recOutput);
            }
            OnPropertyChanged("ReceiveResponseList");
        }

        private void OutputListUpdated(object sender, EventArgs e)
        {
            LoadOutputPlugins();
        }
        public bool OutputConfigOpen
        {
            get{return _outputConfigOpen;}
            set
            {
                if (value == _outputConfigOpen) return;
                _outputConfigOpen = value;
                OnPropertyChanged("OutputConfigOpen");
            }
        }

        public ICommand OpenOutputConfigCommand
        {
            get
            {
                if (_openOutputKonfig == null)
                {
                    _openOutputKonfig = new RelayCommand(param => OpenOutputKonfig(), param => true);
                }
                return _openOutputKonfig;
            }
        }

        private void OpenOutputKonfig()
        {
            OutputConfigOpen = true;
        }

        public ICommand SetPresetOutputCommand
        {
            get
            {
                if (_setPresetOutput == null)
                {
                    // The command is disabled while nothing is selected, so SetPresetOutput can
                    // dereference SelectedOutput.
                    _setPresetOutput = new RelayCommand(param => SetPresetOutput(), param => SelectedOutput != null);
                }
                return _setPresetOutput;
            }
        }

        /// <summary>
        /// Stores the preset in the database, then resets every view model's flag so that a flag is
        /// true exactly when its model equals the selected one. This clears the previous preset.
        /// </summary>
        private void SetPresetOutput()
        {
            Database.Instance.PresetOutput = SelectedOutput.OutputModel;
            foreach (var o in AllOutputPlugins)
            {
                o.IsPreset = SelectedOutput.OutputModel.Equals(o.OutputModel);
            }
        }
       
        /// <summary>
        /// Display entry pairing a name with an output Id. Setting Name or Id raises no
        /// notification, so callers raise it through SetPropertyChange after editing Name.
        /// </summary>
        public class ReceiveOutput : ViewModelBase
        {
            public string Name { get; set; }
            public string Id { get; set; }
            public void SetPropertyChange(string property)
            {
                OnPropertyChanged(property);
            }
        }
        private static readonly Logger _logger = LogManager.GetLogger();
    }
}
