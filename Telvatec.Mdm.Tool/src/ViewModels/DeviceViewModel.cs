/*
 * Wraps one DeviceModel as a node in the input tree, passing model fields through to bindings and
 * re-raising change notifications when the model's config, its connection or the database's
 * measurement client state changes. Name edits go through a separate buffer. The view edits
 * DeviceNameEditable; Apply copies it into the model through DeviceName and raises SaveChanges,
 * and Cancel copies the model name back and raises DiscardChanges. Removal takes two steps: the
 * command raises RemoveDialog with a callback, and the device is removed only if a listener calls
 * that callback.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Telvatec.Mdm.Tool.DataModel;
using Telvatec.Mdm.Tool.EventArguments;
using WPFLocalizeExtension.Extensions;
namespace Telvatec.Mdm.Tool.ViewModels
{
    public abstract class DeviceViewModel : TreeViewModelItem
    {
        /// <summary>
        /// Edit buffer for the name. It differs from Device.Name only between a user edit and the
        /// next Apply, Cancel or config update.
        /// </summary>
        private string _DeviceNameEditable;
        /// <summary>
        /// Backing flag for HasNoRelations; on its own it does not decide what the getter returns.
        /// </summary>
        private bool _noRelations;
        private RelayCommand _removeCommand;
        private RelayCommand _applyCommand;
        private RelayCommand _cancelCommand;
        private RelayCommandAsync _toggleActiveCommand;
        private bool _canRequestMeasurement;
        private static object _lockUpdateRealtion = new object();
        

        public DeviceModel Device { get; private set; }
        public event EventHandler<EventArgs> SaveChanges;
        public event EventHandler<EventArgs> DiscardChanges;
        public event EventHandler<DeviceObjectEventArgs> RemoveDialog;
        public InputViewModel ParentPlugin { get; private set; }

        /// <summary>
        /// The plugin goes to the base as the tree parent that SetSelectedItem and the
        /// IsExpanded/IsVisible setters inspect. The edit buffer starts equal to the model name, so
        /// an Apply without edits leaves the model unchanged.
        /// </summary>
        public DeviceViewModel(DeviceModel device, InputViewModel plugin)
            : base(plugin)
        {
            Relations = new ObservableCollection<RelationViewModel>();
            Device = device;
            ParentPlugin = plugin;
            Name = "MdmTool:Resources:Sender".GetLocalizedValue<string>();
            Device.ConfigUpdated += OnConfigUpdated;
            Device.DeviceConnectionChanged += Device_DeviceConnectionChanged;
            DeviceNameEditable = DeviceName;
            Database.Instance.MeasurementClientUpdate += Instance_MeasurementClientUpdate;
        }



        /// <summary>
        /// HasNoRelations depends on the measurement client connection, so its binding must be read
        /// again whenever the database reports a client change.
        /// </summary>
        private void Instance_MeasurementClientUpdate(object sender, EventArgs e)
        {
            OnPropertyChanged("HasNoRelations");
        }
        private void Device_DeviceConnectionChanged(object sender, EventArgs e)
        {
            OnPropertyChanged("Connected");
        }
        public string ToolTip
        {
            get
            {
                // Produces two lines, the localized serial number label with the serial number,
                // then the localized type label with the device type.
                return
                    string.Format("{0} {1}\n{2} {3}",
                        "MdmTool:Resources:Serialnumber".GetLocalizedValue<string>(), Device.SerialNumber,
                        "MdmTool:Resources:Type".GetLocalizedValue<string>(), Device.DeviceType);
            }
        }

        public string MenuItemToolTip
        {
            get { return "MdmTool:Resources:ActivateDeactivate".GetLocalizedValue<string>(); }
        }

        public string DeviceName
        {
            get { return Device.Name; }
            // Writing here also resets the edit buffer, so both stay in step after Apply. An equal
            // value returns early without touching the model or raising a notification.
            private set
            {
                if (value == Device.Name) return;
                Device.Name = value;
                DeviceNameEditable = value;
                OnPropertyChanged("DeviceName");
            }
        }

        public string DeviceNameEditable
        {
            get { return _DeviceNameEditable; }
            set
            {
                if (value == _DeviceNameEditable) return;
                _DeviceNameEditable = value;
                OnPropertyChanged("DeviceNameEditable");
            }
        }

        public bool IsActive
        {
            get { return Device.IsActive; }
            set
            {
                if (value == Device.IsActive) return;
                Device.IsActive = value;
                OnPropertyChanged("IsActive");
            }
        }

        public bool HasNoRelations
        {
            get
            {
                // True only when the flag is set and no WCF measurement client is connected. With
                // the flag true and a client connected it reads false, and it turns true when the
                // client disconnects even though the flag never changed.
                return _noRelations && !Database.Instance.WcfMeasurementClientConnected;
            }

            set
            {
                if (value == _noRelations) return;
                _noRelations = value;
                OnPropertyChanged("HasNoRelations");
            }
        }

        public string DeviceType
        {
            get { return Device.DeviceType; }
        }

        public string Seriennummer
        {
            get { return Device.SerialNumber; }
        }

        public bool HasBatteryLevel
        {
            get { return Device.HasBatteryLevel; }
        }

        public int BatteryLevel
        {
            get { return Device.BatteryLevel; }
        }

        public bool Connected
        {
            get { return Device.Connected; }
        }

        public bool CanRequestMeasurement
        {
            get { return Device.CanRequestMeasurement; }
        }

        public ICommand RemoveDeviceCommand
        {
            get
            {
                if (_removeCommand == null)
                {
                    // The command can execute only while the parent plugin reports an editable
                    // device list.
                    _removeCommand = new RelayCommand(param => TryRemoveDevice(), param => CanRemove);
                }
                return _removeCommand;
            }
        }

        /// <summary>
        /// Nothing is removed here. With no RemoveDialog subscriber the call does nothing; with
        /// one, the subscriber receives this view model and RemoveDevice as the callback to invoke
        /// if removal is confirmed.
        /// </summary>
        private void TryRemoveDevice()
        {
            DeviceObjectEventArgs args = new DeviceObjectEventArgs();
            if (RemoveDialog != null)
            {
                args.DeviceVM = this;
                args.Callback = RemoveDevice;
                RemoveDialog(this, args);
            }
        }

        private bool CanRemove
        {
            get { return ParentPlugin.DeviceListEditable; }
        }

        /// <summary>
        /// Stores the parent plugin's Index as the static selection index that later IsExpanded and
        /// IsVisible changes pass to UpdateIndex, so the plugin's row can be reselected once the
        /// device row is gone. The data argument is not used.
        /// </summary>
        public void RemoveDevice(object data)
        {
            Device.Remove();
            InputTreeViewModel._selectedIndex = ParentPlugin.Index;
        }

        public ICommand ApplyCommand
        {
            get
            {
                if (_applyCommand == null)
                {
                    _applyCommand = new RelayCommand(param => Apply(), param => true);
                }
                return _applyCommand;
            }
        }

        /// <summary>
        /// The buffer is committed before SaveChanges is raised, so handlers already see the new
        /// name on Device; overrides should keep that order. SaveChanges is raised with null event
        /// args.
        /// </summary>
        protected virtual void Apply()
        {
            DeviceName = DeviceNameEditable;
            if (SaveChanges != null)
            {
                SaveChanges(this, null);
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    _cancelCommand = new RelayCommand(param => Cancel(), param => true);
                }
                return _cancelCommand;
            }
        }

        protected virtual void Cancel()
        {
            // Puts the stored name back into the buffer, discarding the edit; DiscardChanges is
            // also raised with null args.
            DeviceNameEditable = DeviceName;
            if (DiscardChanges != null)
            {
                DiscardChanges(this, null);
            }
        }

        public ICommand ToggleActiveCommand
        {
            get
            {
                if (_toggleActiveCommand == null)
                {
                    // The toggle goes through IsActive, which writes to the model and notifies
                    // only when the value actually flips.
                    _toggleActiveCommand = new RelayCommandAsync(param => IsActive = !IsActive, param => true);
                }
                return _toggleActiveCommand;
            }
        }

        /// <summary>
        /// Any unsaved name edit is overwritten with the model's name here. HasBatteryLevel and
        /// Connected are not raised again; Connected has its own event.
        /// </summary>
        private void OnConfigUpdated(object sender, EventArgs e)
        {
            DeviceNameEditable = Device.Name;
            OnPropertyChanged("DeviceName");
            OnPropertyChanged("IsActive");
            OnPropertyChanged("CanRequestMeasurement");
            OnPropertyChanged("BatteryLevel");
        }
    }
}
