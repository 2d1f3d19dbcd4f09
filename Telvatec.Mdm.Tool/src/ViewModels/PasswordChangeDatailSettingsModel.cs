/*
 * Backs a dialog that edits which functions are password protected. The constructor refreshes
 * visible names on the FunctionPasswordProtection singleton, then copies each ProtectionInfo field
 * by field, so edits touch only the copies. OK hands the copied list to the singleton and saves
 * it; Cancel only collapses the dialog. Set-default builds another list of copies, each with its
 * ProtectionState set to its DefaultProtectionState, and swaps it in with a change notification.
 */
using System.Collections.Generic;
using System.Windows;
using Telvatec.Mdm.Tool.DataModel;
using Telvatec.Mdm.Tool.DataModels;

namespace Telvatec.Mdm.Tool.ViewModels
{
    public class PasswordChangeDatailSettingsModel: ViewModelBase
    {
        public string VisibilityState { get; set; }

        RelayCommand _okCommand;
        RelayCommand _cancelCommand;
        RelayCommand _setDefaultCommand;
        List<ProtectionInfo> _protectionDetailList = new List<ProtectionInfo>();

        public List<ProtectionInfo> ProtectionDetailList
        {
            get { return _protectionDetailList; }
            // Assigning replaces the list without notification; callers raise it themselves, as
            // OnSetDefaultCommandClicked does.
            set { _protectionDetailList = value; ; }
        }

        public PasswordChangeDatailSettingsModel()
        {
            VisibilityState = "Visible";
            // VisibilityState is an auto-property, so every change to it is followed by an
            // explicit notification.
            OnPropertyChanged("VisibilityState");

            // Refreshed before copying, so the copies carry the current visible names.
            FunctionPasswordProtection.Instance.RefreshVisibleNames();
            foreach (ProtectionInfo info in FunctionPasswordProtection.Instance.ProtectionDetailList)
            {
                ProtectionInfo item = new ProtectionInfo();

                item.CanChanged = info.CanChanged;
                item.DefaultProtectionState = info.DefaultProtectionState;
                item.InternalName = info.InternalName;
                item.ProtectionState = info.ProtectionState;
                item.VisibleName = info.VisibleName;

                _protectionDetailList.Add(item);
            }



        }

        public System.Windows.Input.ICommand SetDefaultCommand
        {
            get
            {
                if (_setDefaultCommand == null)
                {
                    _setDefaultCommand = new RelayCommand(
                        param => OnSetDefaultCommandClicked(),
                        param => true);
                }
                return _setDefaultCommand;
            }
        }

        /// <summary>
        /// Builds new objects instead of changing the current items, so the dialog's rows are
        /// replaced as a whole. CanChanged is only copied, so the reset also applies to entries
        /// whose CanChanged is false.
        /// </summary>
        void OnSetDefaultCommandClicked()
        {
            List<ProtectionInfo> defaultList = new List<ProtectionInfo>();
            foreach (ProtectionInfo info in _protectionDetailList)
            {
                ProtectionInfo item = new ProtectionInfo();

                item.CanChanged = info.CanChanged;
                item.DefaultProtectionState = info.DefaultProtectionState;
                item.InternalName = info.InternalName;
                item.ProtectionState = info.DefaultProtectionState;
                item.VisibleName = info.VisibleName;

                defaultList.Add(item);
            }

            ProtectionDetailList = defaultList;
            OnPropertyChanged("ProtectionDetailList");
        }

        public System.Windows.Input.ICommand OkCommand
        {
            get
            {
                if (_okCommand == null)
                {
                    _okCommand = new RelayCommand(
                        param => OnOkClicked(),
                        param => true);
                }
                return _okCommand;
            }
        }

        void OnOkClicked()
        {
            // The dialog's own list object is handed to the singleton, not a copy, and then saved.
            FunctionPasswordProtection.Instance.ProtectionDetailList = ProtectionDetailList;
            FunctionPasswordProtection.Instance.SaveProtectionState();
            VisibilityState = "Collapsed";
            OnPropertyChanged("VisibilityState");
            
        }

        public System.Windows.Input.ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    _cancelCommand = new RelayCommand(
                        param => OnCancelClicked(),
                        param => true);
                }
                return _cancelCommand;
            }
        }

        void OnCancelClicked()
        {
            VisibilityState = "Collapsed";
            OnPropertyChanged("VisibilityState");
        }

    }
}
