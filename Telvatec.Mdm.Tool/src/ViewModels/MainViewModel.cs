/*
 * Acts as the main window's view model: it builds the nested input, output, measurement and
 * settings view models and exposes lazily created relay commands for connecting a device, showing
 * the config window, closing, requesting measurements and sending manual input. It listens to the
 * localization engine, so a culture change refreshes the display name and stores the culture in
 * settings. It also listens to the password protection engine and recomputes six enable flags
 * whenever protection changes. The constructor publishes the instance through the static Current
 * property once the nested input, output and measurement view models exist.
 */
using Telvatec.Mdm.Tool.DataModel;
using Telvatec.Mdm.Tool.DataModels;
using Telvatec.Mdm.Tool.Properties;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using WPFLocalizeExtension.Engine;
using WPFLocalizeExtension.Extensions;

namespace Telvatec.Mdm.Tool.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// With PreserveSig set to false, a failing HRESULT from the native call surfaces as an
        /// exception instead of being returned.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = false)]
        public static extern bool DwmIsCompositionEnabled();

        private readonly Database _database;
        private bool? _isOldStyle;
        /// <summary>
        /// The configuration window starts out visible.
        /// </summary>
        private bool _configWindowVisible = true;
        private bool _topMost;
        private string _textManualInput = "";
        /// <summary>
        /// Each command field is created on the first read of its matching property and reused
        /// after that.
        /// </summary>
        private RelayCommand _connectCommand;
        private RelayCommand _showConfigWindow;
        private RelayCommand _closeApplication;
        private RelayCommand _requestCommand;
        private RelayCommand _returnPressed;

        /// <summary>
        /// Assigned after InputTree, OutputList and MeasureData are built but before SettingsVM, so
        /// code inside those first three constructors cannot yet find this instance here.
        /// </summary>
        public static MainViewModel Current { get; private set; }
        public InputTreeViewModel InputTree { get; private set; }
        public OutputListViewModel OutputList { get; private set; }
        public MeasureViewModel MeasureData { get; private set; }
        /// <summary>
        /// These six flags are plain auto-properties, so Instance_ProtectedChanged assigns them and
        /// raises their change notifications itself.
        /// </summary>
        public bool ConfigurateInputDeviceEnable { get; set; }
        public bool NotifyIconShowConfigWindowCommandEnabled { get; set; }
        public bool NotifyIconInputDevicesEnabled { get; set; }
        public bool NotifyIconOutputDevicesEnabled { get; set; }
        public bool NotifyIconLanguageEnabled { get; set; }
        public bool NotifyIconCloseApplicationCommandEnabled { get; set; }
        public SettingsViewModel SettingsVM { get; private set; }

        /// <summary>
        /// The setter raises no change notification, so code that changes the value must notify on
        /// its own, as ManualInputChanged does after clearing it.
        /// </summary>
        public string TextManualInput
        {
            get { return _textManualInput; }
            set { _textManualInput = value; }
        }

        public bool ConfigWindowVisible
        {
            get
            {
                return _configWindowVisible;
            }

            set
            {
                // Returning on an unchanged value avoids a redundant notification; TopMost uses
                // the same check.
                if (value == _configWindowVisible)
                    return;

                _configWindowVisible = value;
                OnPropertyChanged("ConfigWindowVisible");
            }
        }

        /// <summary>
        /// Returns true only when the platform is Win32NT, the major version is at least 6, the
        /// minor version is at least 2 and DWM reports composition on. For example, 6.2 with
        /// composition on gives true, while 6.1 fails the minor check, so the native call is never
        /// made.
        /// </summary>
        private bool IsAeroEnabled()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6 && Environment.OSVersion.Version.Minor >= 2 && DwmIsCompositionEnabled())
            {
                return true;
            }

            return false;
        }

        public bool TopMost
        {
            get
            {
                return _topMost;
            }

            set
            {
                if (value == _topMost)
                    return;

                _topMost = value;
                OnPropertyChanged("TopMost");
            }
        }

        public MainViewModel()
        {
            // Store localize engine information
            LocalizeDictionary.Instance.PropertyChanged += Instance_PropertyChanged;

            // Store function password protection engine information
            FunctionPasswordProtection.Instance.ProtectedChanged += Instance_ProtectedChanged;

            // Set the display name of the application
            base.DisplayName = LocExtension.GetLocalizedValue<string>("MdmTool:Resources:ApplicationName");

            // Load nested view models
            this.InputTree = new InputTreeViewModel(this);
            this.OutputList = new OutputListViewModel();
            this.MeasureData = new MeasureViewModel();

            // Get dabase instance
            this._database = Database.Instance;

            // Store view model as current view model
            Current = this;

            // Load Settings view model
            this.SettingsVM = new SettingsViewModel();

            // Runs the handler once so the six flags have values before the first ProtectedChanged
            // event; the handler does not read the argument.
            Instance_ProtectedChanged(Settings.Default.PasswordProtectionOn);
        }

        /// <summary>
        /// When protection is on, each flag is the inverse of that function's protection state, so
        /// a protected function becomes disabled. When protection is off, every flag is true. The
        /// result comes from FunctionPasswordProtection.Instance.IsProtected, not from newStatus.
        /// </summary>
        private void Instance_ProtectedChanged(bool newStatus)
        {
            if (FunctionPasswordProtection.Instance.IsProtected)
            {
                this.ConfigurateInputDeviceEnable = !FunctionPasswordProtection.Instance.GetFunctionProtectionState(FunctionPasswordProtection.FunctionName.ConfigurateInputDevice);  // Configurate Input Device
                this.NotifyIconShowConfigWindowCommandEnabled = !FunctionPasswordProtection.Instance.GetFunctionProtectionState(FunctionPasswordProtection.FunctionName.NotifyIconShowConfigWindowCommandEnabled);  // NotifyIcon ShowConfigWindow
                this.NotifyIconInputDevicesEnabled = !FunctionPasswordProtection.Instance.GetFunctionProtectionState(FunctionPasswordProtection.FunctionName.NotifyIconInputDevicesEnabled);  // NotifyIcon Input Device
                this.NotifyIconOutputDevicesEnabled = !FunctionPasswordProtection.Instance.GetFunctionProtectionState(FunctionPasswordProtection.FunctionName.NotifyIconOutputDevicesEnabled);  // NotifyIcon Output Device
                this.NotifyIconLanguageEnabled = !FunctionPasswordProtection.Instance.GetFunctionProtectionState(FunctionPasswordProtection.FunctionName.NotifyIconLanguageEnabled);  // NotifyIcon Language
                this.NotifyIconCloseApplicationCommandEnabled = !FunctionPasswordProtection.Instance.GetFunctionProtectionState(FunctionPasswordProtection.FunctionName.NotifyIconCloseApplicationCommandEnabled);  // NotifyIcon Close Application
            }
            else
            {
                this.ConfigurateInputDeviceEnable = true;  // Configurate Input Device
                this.NotifyIconShowConfigWindowCommandEnabled = true;  // NotifyIcon ShowConfigWindow
                this.NotifyIconInputDevicesEnabled = true;  // NotifyIcon Input Device
                this.NotifyIconOutputDevicesEnabled = true;  // NotifyIcon Output Device
                this.NotifyIconLanguageEnabled = true;  // NotifyIcon Language
                this.NotifyIconCloseApplicationCommandEnabled = true;  // NotifyIcon Close Application
            }

            // All six notifications are raised unconditionally because assigning the
            // auto-properties raises none.
            OnPropertyChanged("ConfigurateInputDeviceEnable");  // Configurate Input Device
            OnPropertyChanged("NotifyIconShowConfigWindowCommandEnabled");  // NotifyIcon ShowConfigWindow
            OnPropertyChanged("NotifyIconInputDevicesEnabled");  // NotifyIcon Input Device
            OnPropertyChanged("NotifyIconOutputDevicesEnabled");  // NotifyIcon Output Device
            OnPropertyChanged("NotifyIconLanguageEnabled");  // NotifyIcon Language
            OnPropertyChanged("NotifyIconCloseApplicationCommandEnabled");  // NotifyIcon Close Application
        }

        private void Instance_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a culture change is handled, and the name comparison ignores case.
            if (e.PropertyName.Equals("Culture", StringComparison.OrdinalIgnoreCase))
            {
                // Set the display name of the application
                base.DisplayName = LocExtension.GetLocalizedValue<string>("MdmTool:Resources:ApplicationName");
                // Raised here so that bindings pick up the newly localized name.
                OnPropertyChanged("DisplayName");

                // Store new selected language to the application settings
                Settings.Default.Language = LocalizeDictionary.Instance.Culture.Name;
                // The settings are saved immediately on every culture change.
                Settings.Default.Save();
            }
        }

        public ICommand ReturnPressed
        {
            get
            {
                if (_returnPressed == null)
                {
                    // The command can always execute; pressing Return forwards whatever
                    // TextManualInput holds.
                    _returnPressed = new RelayCommand(
                        param => this.KeyReturnPressed(),
                        param => true
                    );
                }

                return _returnPressed;
            }
        }

        private void KeyReturnPressed()
        {
            ManualInputChanged();
        }

        /// <summary>
        /// Sends the current text to every input plugin whose InputName is exactly "ManualInput".
        /// The text is read once before the loop, so if two plugins match, both receive the same
        /// text even though the field is cleared after the first match.
        /// </summary>
        private void ManualInputChanged()
        {
            System.Collections.ObjectModel.ObservableCollection<InputViewModel> Inputs = this.InputTree.AllInputPlugins;
            string text = TextManualInput;
            for (int i = 0; i < Inputs.Count; i++)
            {
                if (Inputs[i].InputName == "ManualInput")
                {
                    Inputs[i].Model.SendParameter("ManualInput", text);

                    // Clearing happens only on a match; if no plugin matches, the typed text stays
                    // in place.
                    TextManualInput = "";
                    OnPropertyChanged("TextManualInput");
                }
            }
        }

        public ICommand ConnectDeviceCommand
        {
            get
            {
                if (_connectCommand == null)
                {
                    // Whether the command can execute is delegated to CanConnect, so it follows
                    // the selected device's own connect command.
                    _connectCommand = new RelayCommand(
                        param => this.ConnectDevice(),
                        param => this.CanConnect
                    );
                }

                return _connectCommand;
            }
        }

        private void ConnectDevice()
        {
            // Only measurement devices are connected; any other selection, or no selection, does
            // nothing.
            if (InputTree.SelectedInput is MeasurementDeviceViewModel)
            {
                ((MeasurementDeviceViewModel)InputTree.SelectedInput).ConnectDeviceCommand.Execute(null);
            }
        }

        private bool CanConnect
        {
            get
            {
                // The type test runs first, so the cast and CanExecute are reached only for a
                // MeasurementDeviceViewModel; a null selection yields false.
                return InputTree.SelectedInput is MeasurementDeviceViewModel && ((MeasurementDeviceViewModel)InputTree.SelectedInput).ConnectDeviceCommand.CanExecute(null);
            }
        }

        public ICommand ShowConfigWindowCommand
        {
            get
            {
                if (_showConfigWindow == null)
                {
                    _showConfigWindow = new RelayCommand(
                        param => this.ShowConfigWindow(),
                        param => true
                    );
                }

                return _showConfigWindow;
            }
        }

        private void ShowConfigWindow()
        {
            // Setting TopMost to true and then straight back to false raises two notifications, so
            // a window bound to it is brought above others once instead of being kept on top.
            ConfigWindowVisible = true;
            TopMost = true;
            TopMost = false;
        }

        public ICommand CloseApplicationCommand
        {
            get
            {
                if (_closeApplication == null)
                {
                    _closeApplication = new RelayCommand(
                        param => this.CloseApplication(),
                        param => true
                    );
                }

                return _closeApplication;
            }
        }

        private void CloseApplication()
        {
            Application.Current.Shutdown();
        }

        public ICommand RequestCommand
        {
            get
            {
                if (_requestCommand == null)
                {
                    _requestCommand = new RelayCommand(
                        param => this.Request(),
                        param => true
                    );
                }

                return _requestCommand;
            }
        }

        private void Request()
        {
            // Delegates to the shared Database instance with an argument of 1; the command can
            // always execute.
            Database.Instance.RequestAllMeasurements(1);
        }
    }
}
