/*
 * Keeps one shared record of which application functions need the settings password and whether
 * that password lock is on. On construction it reads the lock flag and a saved list of
 * per-function entries from the application settings. It rebuilds that list from a built-in
 * default table when the saved one is missing, unreadable or too short, then fills in localized
 * display names. Callers ask GetFunctionProtectionState whether a function is protected and read
 * IsProtected for the lock. ShowPasswordDialog unlocks or locks from the dialog's result, and
 * every lock change is raised through ProtectedChanged, whose own handler writes it back to the
 * settings.
 */
using System;
using System.Collections.Generic;
using Telvatec.Mdm.Tool.ViewModels;
using Telvatec.Mdm.Tool.Views;

namespace Telvatec.Mdm.Tool.DataModels
{
    /// <summary>
    /// Each function is identified by a FunctionName value, which indexes the default table, and by
    /// that value's name as a string, which list entries store and lookups compare.
    /// </summary>
    class FunctionPasswordProtection
    {
        /// <summary>
        /// Handlers receive the new lock state, where true means locked and false unlocked, the
        /// same meaning IsProtected has.
        /// </summary>
        public delegate void FireIsProtectedChanged(bool newStatus);
        public event FireIsProtectedChanged ProtectedChanged;
        /// <summary>
        /// Created on the first read of Instance and reused after that.
        /// </summary>
        private static FunctionPasswordProtection _instance = null;
        private static readonly object _padlock = new object();
        public static FunctionPasswordProtection Instance
        {
            get
            {
                // The lock makes the null check and the creation one step, so two threads reading
                // Instance at once get the same object.
                lock (_padlock)
                {
                    if (_instance == null)
                    {
                        _instance = new FunctionPasswordProtection();
                    }
                    return _instance;
                }
            }
        }
        /// <summary>
        /// Field initializers have already run here, so _protectionDetailList starts as an empty
        /// list and _protectionIsActive as true before the saved values replace them.
        /// </summary>
        public FunctionPasswordProtection()
        {
            // Once subscribed, every raise of ProtectedChanged, including the one just below,
            // writes the state into the settings and saves them.
            ProtectedChanged += this.OnProtectedChanged;
            // Reads the persisted lock flag; no outside code can have subscribed yet, so the raise
            // below reaches only this class's own handler, which saves the same value back.
            _protectionIsActive = Tool.Properties.Settings.Default.PasswordProtectionOn;
            ProtectedChanged(_protectionIsActive);
            try
            {
                // Wraps the saved entries in a new list object; if the setting is null, the empty
                // initial list is kept and the count check below rebuilds it.
                if (Tool.Properties.Settings.Default.PasswordProtectionDetailList != null)
                {
                    _protectionDetailList = new List<ProtectionInfo>(Tool.Properties.Settings.Default.PasswordProtectionDetailList);
                }
            }
            catch
            {
                // Any failure while reading or copying the saved setting falls back to an empty
                // list, which the count check then replaces with defaults.
                _protectionDetailList = new List<ProtectionInfo>();
            }            
            // BuildDetailList makes exactly 27 entries, one per FunctionName member, so a shorter
            // list is replaced as a whole and its saved states are dropped. Example: a saved list
            // of 26 entries is rebuilt with all defaults, while one of 27 or more is kept as
            // stored.
            if(_protectionDetailList.Count < 27)
            {
                BuildDetailList();
            }
            // Runs on both paths, so entries loaded from settings also get display names from the
            // resources for the current UI culture.
            RefreshVisibleNames();
        }

        /// <summary>
        /// Gives the live list; the setter swaps it without refreshing display names or saving, so
        /// RefreshVisibleNames and SaveProtectionState must be called afterwards where needed.
        /// </summary>
        public List<ProtectionInfo> ProtectionDetailList
        {
            get { return _protectionDetailList; }
            set { _protectionDetailList = value; }
        }
#region attributes
        /// <summary>
        /// The per-function entries that GetFunctionProtectionState reads and SaveProtectionState
        /// persists.
        /// </summary>
        private List<ProtectionInfo> _protectionDetailList = new List<ProtectionInfo>();
        /// <summary>
        /// True means locked; only the constructor, IsProtected and ShowPasswordDialog change it.
        /// </summary>
        private bool _protectionIsActive = true;
        /// <summary>
        /// Default protection per function, indexed by (int)FunctionName, so its order and its
        /// length of 27 must match the enum. BuildDetailList copies these values into new entries,
        /// and SetFunctionProtectionState writes into this array rather than into the list.
        /// </summary>
        private bool[] _functionProtectionState = { 
                                                    //0 = PlaySoundOnNewValue
                                                    true,
                                                    //1 = OnlyRequestedMeasurements
                                                    true,
                                                    //2 = CheckForUpdate
                                                    true,
                                                    //3 = ShowLicense
                                                    true,
                                                    //4 = ExportSettingsCommand
                                                    true,
                                                    //5 = ImportSettingsCommand
                                                    true,
                                                    //6 = LanguageCommand
                                                    true,
                                                    //7 = AboutCommand
                                                    false,
                                                    //8 = HelpCommand
                                                    false,
                                                    //9 = ConfigurateInputDevice
                                                    true,
                                                    //10 = ChangeSettingsPasswordEnabled
                                                    true,
                                                    //11 = OpenInputConfigEnabled
                                                    true,
                                                    //12 = ToggleActiveCommandInpuViewEnabled
                                                    true,
                                                    //13 = RequestCommandEnabled
                                                    false,
                                                    //14 = RemoveDeviceCommand
                                                    true,
                                                    //15 = ConnectDeviceCommand
                                                    true,
                                                    //16 = OpenAddDeviceDialog
                                                    true,
                                                    //17 = OpenOutputConfigEnabled
                                                    true,
                                                    //18 = ToggleActiveCommandOutputEnabled
                                                    true,
                                                    //19 = ConnectDeviceCommandOutputEnabled
                                                    true,
                                                    //20 = SetPresetOutputCommandEnabled
                                                    true,
                                                    //21 = ConnectByMouseDoubleClickEnabled
                                                    true,
                                                    //22 = NotifyIconShowConfigWindowCommandEnabled
                                                    false,
                                                    //23 = NotifyIconInputDevicesEnabled
                                                    true,
                                                    //24 = NotifyIconOutputDevicesEnabled
                                                    true,
                                                    //25 = NotifyIconLanguageEnabled
                                                    true,
                                                    //26 = NotifyIconCloseApplicationCommandEnabled
                                                    false
                                                    };
#endregion
        /// <summary>
        /// Looks up each entry's display name under "VisibleName" plus its InternalName; for
        /// example "AboutCommand" uses the key "VisibleNameAboutCommand", the same resource
        /// BuildDetailList reads by property.
        /// </summary>
        public void RefreshVisibleNames()
        {
            foreach( ProtectionInfo pi in _protectionDetailList )
            {
                try
                {
                    // ResourceManager.GetString returns null for an unknown key, and that null
                    // becomes the VisibleName; a lookup that throws leaves the entry's old name
                    // and the loop goes on.
                    pi.VisibleName = Tool.Properties.Resources.ResourceManager.GetString(String.Format("VisibleName{0}", pi.InternalName));
                }
                catch
                {
                    //nothing to do
                }
            }
        }
        /// <summary>
        /// Replaces the list with one fresh entry per FunctionName member, 27 in all, added in
        /// alphabetical order of the names rather than enum order. Each entry takes both its
        /// current and its default state from _functionProtectionState, so they start equal, and
        /// every entry is marked CanChanged.
        /// </summary>
        private void BuildDetailList()
        {
            _protectionDetailList = new List<ProtectionInfo>();
            // A new object is made for each function before the variable is reused, so no two
            // entries share one ProtectionInfo.
            ProtectionInfo pi = new ProtectionInfo();
            // InternalName is the enum member's name, the string GetFunctionProtectionState later
            // matches.
            pi.InternalName = FunctionName.AboutCommand.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameAboutCommand;
            // Example: AboutCommand is 7 in the enum and index 7 of the table is false, so this
            // entry starts unprotected.
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.AboutCommand];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.AboutCommand];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.ChangeSettingsPasswordEnabled.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameChangeSettingsPasswordEnabled;
            // ChangeSettingsPasswordEnabled is 10, whose table value is true, so it starts
            // protected.
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.ChangeSettingsPasswordEnabled];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.ChangeSettingsPasswordEnabled];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.CheckForUpdate.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameCheckForUpdate;
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.CheckForUpdate];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.CheckForUpdate];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.ConfigurateInputDevice.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameConfigurateInputDevice;
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.ConfigurateInputDevice];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.ConfigurateInputDevice];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.ConnectByMouseDoubleClickEnabled.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameConnectByMouseDoubleClickEnabled;
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.ConnectByMouseDoubleClickEnabled];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.ConnectByMouseDoubleClickEnabled];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.ConnectDeviceCommand.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameConnectDeviceCommand;
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.ConnectDeviceCommand];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.ConnectDeviceCommand];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.ConnectDeviceCommandOutputEnabled.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameConnectDeviceCommandOutputEnabled;
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.ConnectDeviceCommandOutputEnabled];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.ConnectDeviceCommandOutputEnabled];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.ExportSettingsCommand.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameExportSettingsCommand;
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.ExportSettingsCommand];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.ExportSettingsCommand];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.HelpCommand.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameHelpCommand;
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.HelpCommand];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.HelpCommand];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.ImportSettingsCommand.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameImportSettingsCommand;
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.ImportSettingsCommand];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.ImportSettingsCommand];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.LanguageCommand.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameLanguageCommand;
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.LanguageCommand];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.LanguageCommand];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.NotifyIconCloseApplicationCommandEnabled.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameNotifyIconCloseApplicationCommandEnabled;
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.NotifyIconCloseApplicationCommandEnabled];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.NotifyIconCloseApplicationCommandEnabled];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.NotifyIconInputDevicesEnabled.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameNotifyIconInputDevicesEnabled;
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.NotifyIconInputDevicesEnabled];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.NotifyIconInputDevicesEnabled];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.NotifyIconLanguageEnabled.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameNotifyIconLanguageEnabled;
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.NotifyIconLanguageEnabled];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.NotifyIconLanguageEnabled];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.NotifyIconOutputDevicesEnabled.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameNotifyIconOutputDevicesEnabled;
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.NotifyIconOutputDevicesEnabled];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.NotifyIconOutputDevicesEnabled];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.NotifyIconShowConfigWindowCommandEnabled.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameNotifyIconShowConfigWindowCommandEnabled;
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.NotifyIconShowConfigWindowCommandEnabled];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.NotifyIconShowConfigWindowCommandEnabled];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.OnlyRequestedMeasurements.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameOnlyRequestedMeasurements;
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.OnlyRequestedMeasurements];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.OnlyRequestedMeasurements];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.OpenAddDeviceDialog.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameOpenAddDeviceDialog;
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.OpenAddDeviceDialog];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.OpenAddDeviceDialog];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.OpenInputConfigEnabled.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameOpenInputConfigEnabled;
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.OpenInputConfigEnabled];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.OpenInputConfigEnabled];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.OpenOutputConfigEnabled.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameOpenOutputConfigEnabled;
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.OpenOutputConfigEnabled];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.OpenOutputConfigEnabled];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.PlaySoundOnNewValue.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNamePlaySoundOnNewValue;
            // PlaySoundOnNewValue is 0, the first table value, true.
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.PlaySoundOnNewValue];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.PlaySoundOnNewValue];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.RemoveDeviceCommand.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameRemoveDeviceCommand;
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.RemoveDeviceCommand];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.RemoveDeviceCommand];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.RequestCommandEnabled.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameRequestCommandEnabled;
            // RequestCommandEnabled is 13, one of the few table values that is false, so it starts
            // unprotected.
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.RequestCommandEnabled];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.RequestCommandEnabled];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.SetPresetOutputCommandEnabled.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameSetPresetOutputCommandEnabled;
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.SetPresetOutputCommandEnabled];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.SetPresetOutputCommandEnabled];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.ShowLicense.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameShowLicense;
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.ShowLicense];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.ShowLicense];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            pi.InternalName = FunctionName.ToggleActiveCommandInpuViewEnabled.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameToggleActiveCommandInpuViewEnabled;
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.ToggleActiveCommandInpuViewEnabled];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.ToggleActiveCommandInpuViewEnabled];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
            pi = new ProtectionInfo();
            // Last of the 27 entries; a new FunctionName member needs a block here, a table value
            // at the same index and a new count in the constructor's check.
            pi.InternalName = FunctionName.ToggleActiveCommandOutputEnabled.ToString();
            pi.VisibleName = Tool.Properties.Resources.VisibleNameToggleActiveCommandOutputEnabled;
            pi.ProtectionState = _functionProtectionState[(int)FunctionName.ToggleActiveCommandOutputEnabled];
            pi.DefaultProtectionState = _functionProtectionState[(int)FunctionName.ToggleActiveCommandOutputEnabled];
            pi.CanChanged = true;
            _protectionDetailList.Add(pi);
        }

        /// <summary>
        /// Writes the protection list to the settings and persists it at once.
        /// </summary>
        public void SaveProtectionState()
        {
            // Stores the list object itself in the settings, so once this has run, any later
            // settings save, including the one after each lock change, also writes the list as it
            // is then.
            Tool.Properties.Settings.Default.PasswordProtectionDetailList = _protectionDetailList;
            Tool.Properties.Settings.Default.Save();
        }
        /// <summary>
        /// Stores every new state, so the tool starts as locked or unlocked as it was left. It also
        /// keeps ProtectedChanged non-null: removing it makes the raise in the constructor throw.
        /// </summary>
        private void OnProtectedChanged(bool newStatus)
        {
            Tool.Properties.Settings.Default.PasswordProtectionOn = newStatus;
            Tool.Properties.Settings.Default.Save();
        }
        /// <summary>
        /// Changes a function's value in the default table only while unlocked, returning true then
        /// and false when locked. The list that GetFunctionProtectionState reads is not touched;
        /// the new value is used only when BuildDetailList next runs.
        /// </summary>
        public bool SetFunctionProtectionState(FunctionName functionName, bool state)
        {
            bool stateChanged = false;
            if (!_protectionIsActive)
            {
                _functionProtectionState[(int)functionName] = state;
                stateChanged = true;
            }
            return stateChanged;
        }

        /// <summary>
        /// Finds the entry whose InternalName equals the member's name, for example "HelpCommand",
        /// and returns its ProtectionState.
        /// </summary>
        public bool GetFunctionProtectionState(FunctionName functionName)
        {
            // With no matching entry this stays true, so an unknown function counts as protected.
            bool state = true;
            ProtectionInfo pi = _protectionDetailList.Find(x => x.InternalName.Equals(functionName.ToString()));
            if(pi != null)
            {
                state = pi.ProtectionState;
            }
            return state;
        }

        /// <summary>
        /// The getter reports the lock. Setting it, to true or to false alike, locks when unlocked
        /// and raises ProtectedChanged, and does nothing when already locked; within this class
        /// only ShowPasswordDialog can unlock.
        /// </summary>
        public bool IsProtected
        {
            get { return _protectionIsActive; }
            set
            {
                if (!_protectionIsActive)
                {
                    _protectionIsActive = true;
                    ProtectedChanged(_protectionIsActive);
                }
            }
        }

        /// <summary>
        /// Shows the password dialog modally over the main window. A DialogResult of 1 unlocks; any
        /// other value locks, even if the tool was unlocked before. The raw result is returned to
        /// the caller.
        /// </summary>
        public int ShowPasswordDialog()
        {
            PasswordWindowModel pwm = new PasswordWindowModel();
            PasswordWindow pw = new PasswordWindow{DataContext = pwm, Owner = System.Windows.Application.Current.MainWindow};
            // ShowDialog returns only after the window closes, so the model's DialogResult is
            // final when read below.
            pw.ShowDialog();
            if (pwm.DialogResult == 1)
            {
                _protectionIsActive = false;
            }
            else
            {
                _protectionIsActive = true;
            }
            // Raised even when the state did not change, so every use of the dialog saves the
            // setting and notifies handlers.
            ProtectedChanged(_protectionIsActive); 
            return pwm.DialogResult;
        }
        
        
        //All Functions which have to be protected
        public enum FunctionName
        {
            /// <summary>
            /// The numeric values index _functionProtectionState and the names are stored as
            /// InternalName in saved settings, so reordering members shifts the defaults, and
            /// renaming one leaves its saved entry unmatched, which then reads as protected.
            /// </summary>
            PlaySoundOnNewValue,            //0
            OnlyRequestedMeasurements,      //1
            CheckForUpdate,                 //2
            ShowLicense,                    //3
            ExportSettingsCommand,          //4
            ImportSettingsCommand,          //5
            LanguageCommand,                //6
            AboutCommand,                   //7
            HelpCommand,                    //8
            ConfigurateInputDevice,         //9
            ChangeSettingsPasswordEnabled,  //10
            OpenInputConfigEnabled,         //11
            ToggleActiveCommandInpuViewEnabled,//12
            RequestCommandEnabled,          //13
            RemoveDeviceCommand,            //14
            ConnectDeviceCommand,           //15
            OpenAddDeviceDialog,            //16
            OpenOutputConfigEnabled,        //17
            ToggleActiveCommandOutputEnabled,//18
            ConnectDeviceCommandOutputEnabled,//19
            SetPresetOutputCommandEnabled,  //20
            ConnectByMouseDoubleClickEnabled,//21
            NotifyIconShowConfigWindowCommandEnabled, //22
            NotifyIconInputDevicesEnabled,      //23
            NotifyIconOutputDevicesEnabled,     //24
            NotifyIconLanguageEnabled,          //25
            /// <summary>
            /// The member count, 27, is the number the constructor compares the list length
            /// against.
            /// </summary>
            NotifyIconCloseApplicationCommandEnabled,     //26
        }
    }
}
