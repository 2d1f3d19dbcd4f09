/*
 * Presents one measurement device and buffers edits to its react output, parser protocol and
 * active protocol values until the base class raises SaveChanges or DiscardChanges. The
 * constructor subscribes to the device's config and relation events and to ProtectedChanged on the
 * password protection singleton, then seeds the editable copies from the device. Setting
 * SelectedProtocol rebuilds ProtocolValues from the device's available values and ticks those
 * already active. UpdateRelations rebuilds Relations on the UI dispatcher by matching connected
 * output IDs against the main view model's output plugins.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Interactivity;
using System.Windows.Threading;
using Telvatec.Mdm.Tool.DataModel;
using System.Windows.Input;
using Telvatec.Mdm.Tool.DataModels;

namespace Telvatec.Mdm.Tool.ViewModels
{
    public class MeasurementDeviceViewModel:DeviceViewModel
    {
        /// <summary>
        /// Rebuilt whenever SelectedProtocol changes; IsSelected on each item records whether that
        /// value is active for the device.
        /// </summary>
        public ObservableCollection<SelectableViewModelItem<string>> ProtocolValues { get; }
        public ObservableCollection<string> Protocols { get; }
        /// <summary>
        /// Enable flags for bound controls, set by Instance_ProtectedChanged. They are plain
        /// auto-properties, so that method raises their change notifications itself.
        /// </summary>
        public bool OpenInputConfigEnabled { get; set; }
        public bool ToggleActiveCommandInpuViewEnabled { get; set; }
        public bool RequestCommandEnabled { get; set; }
        public bool ConnectDeviceCommandEnabled { get; set; }
        public bool RemoveDeviceCommandEnabled { get; set; }

        public MeasurementDeviceViewModel(MeasurementDeviceModel device, InputViewModel plugin)
            : base(device, plugin)
        {
            // Device has to be assigned first, because the ReactOutputID getter and
            // RefreshProtocols both read it.
            Device = device;
            Device.ConfigUpdated += OnConfigUpdated;
            Device.RelationsUpdated += RelationUpdated;
            // The editable copy starts equal to the stored react plugin, so a save without edits
            // writes back the same value and the setter returns early.
            ReactOutputIDEditable = ReactOutputID;
            base.SaveChanges += SaveChanges;
            base.DiscardChanges += DiscardChanges;

            // Protocols is filled, and ProtocolValues is created, before SelectedProtocol is set,
            // because that setter clears and refills ProtocolValues. If ParserProtocol is null,
            // the value equals the unset field, the setter returns early and the list stays empty.
            Protocols = new ObservableCollection<string>();
            RefreshProtocols();
            ProtocolValues = new ObservableCollection<SelectableViewModelItem<string>>();
            SelectedProtocol = Device.ParserProtocol;

            FunctionPasswordProtection.Instance.ProtectedChanged += Instance_ProtectedChanged;
            // Called once to set the initial flags. The argument is ignored, since the method
            // reads IsProtected itself.
            Instance_ProtectedChanged(true);
        }

        /// <summary>
        /// With protection on, each flag is the inverse of its function's protection state; with
        /// protection off, all five are enabled. Every flag is re-notified afterwards, because the
        /// properties don't notify on their own.
        /// </summary>
        private void Instance_ProtectedChanged(bool newStatus)
        {
            if (FunctionPasswordProtection.Instance.IsProtected)
            {
                OpenInputConfigEnabled =
                    !FunctionPasswordProtection.Instance.GetFunctionProtectionState(FunctionPasswordProtection
                        .FunctionName.OpenInputConfigEnabled);
                ToggleActiveCommandInpuViewEnabled =
                    !FunctionPasswordProtection.Instance.GetFunctionProtectionState(FunctionPasswordProtection
                        .FunctionName.ToggleActiveCommandInpuViewEnabled);
                RequestCommandEnabled =
                    !FunctionPasswordProtection.Instance.GetFunctionProtectionState(FunctionPasswordProtection
                        .FunctionName.RequestCommandEnabled);

                RemoveDeviceCommandEnabled = 
                    !FunctionPasswordProtection.Instance.GetFunctionProtectionState(FunctionPasswordProtection
                            .FunctionName.RemoveDeviceCommand);
                ConnectDeviceCommandEnabled =
                    !FunctionPasswordProtection.Instance.GetFunctionProtectionState(FunctionPasswordProtection
                            .FunctionName.ConnectDeviceCommand);
            }
            else
            {
                OpenInputConfigEnabled = true;
                ToggleActiveCommandInpuViewEnabled = true;
                RequestCommandEnabled = true;

                RemoveDeviceCommandEnabled = true;
                ConnectDeviceCommandEnabled = true;
            }
            OnPropertyChanged("OpenInputConfigEnabled");
            OnPropertyChanged("ToggleActiveCommandInpuViewEnabled");
            OnPropertyChanged("RequestCommandEnabled");

            OnPropertyChanged("RemoveDeviceCommandEnabled");
            OnPropertyChanged("ConnectDeviceCommandEnabled");
        }

        private void RefreshProtocols()
        {
            Protocols.Clear();
            // A fixed "None" entry always comes first, ahead of the device's own protocols.
            Protocols.Add("None");
            foreach (var protocol in Device.AvailableProtocols)
                Protocols.Add(protocol);
        }

        private void RefreshProtocolValues()
        {
            ProtocolValues.Clear();
            // The active set is read once before the loop. Each available value becomes an item
            // and is pre-ticked if it is in that set. Example: available {A, B, C} with active {B}
            // gives three items, with only B selected.
            var currentValues = Device.ActiveProtocolValues;

            foreach(var value in  Device.GetAvailableValues(SelectedProtocol))
            {
                var item=new SelectableViewModelItem<string>(value);
                if(currentValues.Contains(value))
                    item.IsSelected=true;

                ProtocolValues.Add(item);
            }
        }

        private void SaveActiveProtocolValues()
        {
            // Replaces the device's active values with the ticked items' data in list order; if
            // nothing is ticked, an empty array is written.
            Device.ActiveProtocolValues =
                ProtocolValues.Where(p => p.IsSelected)
                    .Select(p => p.Data)
                    .ToArray();
        }

        /// <summary>
        /// The underlying Measurement Device
        /// </summary>
        public MeasurementDeviceModel Device { get; private set; }

        /// <summary>
        /// Holds the edited react output ID apart from the device's ReactPlugin until SaveChanges
        /// commits it.
        /// </summary>
        private string _reactOutputIDEditable;

        public string ReactOutputID
        {
            get { return Device.ReactPlugin; }
            // Only SaveChanges calls this setter. An equal value returns early, with no
            // notification and no relation rebuild. Otherwise it writes the device, keeps the
            // editable copy in step and rebuilds Relations, where the flag marks the react output.
            private set
            {
                if (value == Device.ReactPlugin) return;
                Device.ReactPlugin = value;
                ReactOutputIDEditable = value;
                OnPropertyChanged("ReactOutputID");
                UpdateRelations();
            }
        }

        public string ReactOutputIDEditable
        {
            get { return _reactOutputIDEditable; }
            set
            {
                if (value == _reactOutputIDEditable) return;
                _reactOutputIDEditable = value;
                OnPropertyChanged("ReactOutputIDEditable");
            }
        }

        public bool CanRequestMeasurement
        {
            get { return Device.CanRequestMeasurement; }
        }

        private string _selectedProtocol;
        public string SelectedProtocol
        {
            get { return _selectedProtocol; }
            set
            {
                if (value == _selectedProtocol) return;
                _selectedProtocol = value;
                OnPropertyChanged("SelectedProtocol");
                RefreshProtocolValues();
            }
        }

        private void SaveChanges(object sender, System.EventArgs e)
        {
            // Order matters: the react output is committed first (which may rebuild relations),
            // then the protocol, then the ticked values of the protocol now selected.
            ReactOutputID = ReactOutputIDEditable;
            Device.ParserProtocol = SelectedProtocol;
            SaveActiveProtocolValues();
        }

        private void DiscardChanges(object sender, System.EventArgs e)
        {
            // The SelectedProtocol setter refreshes only when the protocol differs, so
            // RefreshProtocolValues is called again to reset the ticks when it is unchanged. When
            // it did change, the list is rebuilt twice.
            ReactOutputIDEditable = ReactOutputID;
            SelectedProtocol = Device.ParserProtocol;
            RefreshProtocolValues();
        }

        void OnConfigUpdated(object sender, System.EventArgs e)
        {
            // A config update from the device overwrites the editable react output, which drops
            // any pending edit to it.
            ReactOutputIDEditable = Device.ReactPlugin;
        }

        private void RelationUpdated(object sender, System.EventArgs e)
        {
            UpdateRelations();
        }

        public override void UpdateRelations()
        {
            // Queued with BeginInvoke, so the rebuild of the bound Relations collection runs on
            // the UI thread whichever thread raised the event. The call returns before the rebuild
            // happens.
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                // The lock on ConnectedOutputPlugins is held while its keys are enumerated.
                lock (Device.ConnectedOutputPlugins)
                {
                    
                    Relations.Clear();
                    // Each connected output ID is checked against every known output plugin. An ID
                    // with no match adds nothing, and a relation is flagged true only when its ID
                    // equals ReactOutputID.
                    foreach (var outputId in Device.ConnectedOutputPlugins.Keys)
                    {
                        foreach (var outputpluginViewModel in MainViewModel.Current.OutputList.AllOutputPlugins)
                        {
                            if (outputpluginViewModel.OutputModel.OutputID == outputId)
                            {
                                RelationViewModel rvm;
                                if (ReactOutputID == outputId)
                                    rvm = new RelationViewModel(this, outputpluginViewModel, true);
                                else
                                    rvm = new RelationViewModel(this, outputpluginViewModel, false);

                                Relations.Add(rvm);

                            }

                        }
                    }

                    // True when no connected ID matched a known output plugin, including when
                    // nothing is connected.
                    HasNoRelations = (Relations.Count == 0);
                }
            }));
        }

        private RelayCommand _connectCommand;

        /// <summary>
        /// The binding-compatible wrapper for the connect Method
        /// </summary>
        public System.Windows.Input.ICommand ConnectDeviceCommand
        {
            get
            {
                // The command is created lazily once and reused on later reads.
                if (_connectCommand == null)
                {
                    _connectCommand = new RelayCommand(
                        param => ConnectDevice(),
                        param => this.CanConnect);
                }
                return _connectCommand;
            }
        }

        private void ConnectDevice()
        {
            // Connecting is blocked only when protection is on and the double-click connect
            // function is protected. A null SelectedOutput also makes the call do nothing.
            bool connectAllowed = true;
            if (FunctionPasswordProtection.Instance.IsProtected)
            {
                connectAllowed =
                    !FunctionPasswordProtection.Instance.GetFunctionProtectionState(FunctionPasswordProtection
                        .FunctionName.ConnectByMouseDoubleClickEnabled);
            }
            if (connectAllowed)
            {
                if (MainViewModel.Current.OutputList.SelectedOutput != null)
                    Device.Connect(MainViewModel.Current.OutputList.SelectedOutput.OutputModel.OutputID);
            }
        }

        private bool CanConnect
        {
            get { return true; }
        }

        private RelayCommand _requestCommand;

        /// <summary>
        /// The binding-compatible wrapper for the Request Method
        /// </summary>
        public System.Windows.Input.ICommand RequestCommand
        {
            get
            {
                if (_requestCommand == null)
                {
                    // Can-execute is always true, so the command runs regardless of
                    // CanRequestMeasurement or RequestCommandEnabled.
                    _requestCommand = new RelayCommand(
                        param => Request(),
                        param => true);
                }
                return _requestCommand;
            }
        }

        private void Request()
        {
            Device.RequestMeasurement(1);
        }


    }
}
