/*
 * Edits the settings of a virtual COM port output. The constructor copies the plugin's format
 * strings, port name, decimal mode, plus-sign and trim flags into local fields, and the view edits
 * those copies. The base class's SaveChanges event writes the copies back to the plugin, while
 * DiscardChanges reloads them; a ConfigUpdated event from the plugin also reloads them, dropping
 * unsaved edits. FormatOptions is derived from FormatString by SetFormatOption, and
 * SetFormatString rebuilds the string from the chosen option before saving.
 */
using Telvatec.Mdm.Tool.ConfigService;
using Telvatec.Mdm.Tool.DataModel;
using Telvatec.Mdm.Tool.EventArguments;
using System;
using System.ComponentModel;
using WPFLocalizeExtension.Engine;
using WPFLocalizeExtension.Extensions;

namespace Telvatec.Mdm.Tool.ViewModels
{
    public class VirtualComPortViewModel : OutputViewModel
    {
        /// <summary>
        /// Value and SerialNumberValue stand for fixed FormatString layouts; Extended covers any
        /// other string, which is kept as entered.
        /// </summary>
        public enum FormatOptionsEnum
        {
            Value,
            SerialNumberValue,
            Extended,
        }

        /// <summary>
        /// Raised only when writing the port name fails with an InvalidValueDetail fault and a
        /// handler is attached.
        /// </summary>
        public event EventHandler<ShowNotificationEventArgs> ErrorDialog;

        private VirtualComPortModel _plugin;
        private string _FormatString;
        private string _ValueFormat;
        private string _SerialFormat;
        private string _NameFormat;
        private string _PortName;
        private FormatOptionsEnum _formatOption;
        private bool _hidePlus;
        private bool _trimValue;
        private VirtualComPortModel.DecimalMarkMode _decimalOption;

        public VirtualComPortViewModel(VirtualComPortModel plugin, int index)
            : base(plugin, index)
        {
            LocalizeDictionary.Instance.PropertyChanged += Instance_PropertyChanged;

            // The fields are set directly, so no notifications are raised here except by
            // SetFormatOption, which assigns through the FormatOptions property.
            _plugin = plugin;
            _ValueFormat = _plugin.ValueFormat;
            _SerialFormat = _plugin.SerialFormat;
            _NameFormat = _plugin.NameFormat;
            _PortName = _plugin.PortName;
            _FormatString = _plugin.FormatString;
            _decimalOption = _plugin.DecimalOption;
            // HidePlus is stored as the inverse of the plugin's ShowPlus, and SaveChanges inverts
            // it back.
            _hidePlus = !_plugin.ShowPlus;
            _trimValue = _plugin.TrimValue;
            // This call must follow the field assignments, because it compares _FormatString with
            // ValueFormat and SerialFormat.
            SetFormatOption();
            plugin.ConfigUpdated += PluginConfigUpdated;
            base.SaveChanges += this.SaveChanges;
            base.DiscardChanges += this.DiscardChanges;
        }

        private void Instance_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Culture", StringComparison.OrdinalIgnoreCase))
            {
                OnPropertyChanged("OutputName");
            }
        }

        /// <summary>
        /// A configuration update from the plugin replaces any unsaved edits here with the plugin's
        /// current values.
        /// </summary>
        private void PluginConfigUpdated(object sender, EventArgs e)
        {
            this.DiscardChanges(sender, e);
        }

        /// <summary>
        /// The name is looked up on every read, which is why a culture change only needs to raise
        /// OutputName's notification.
        /// </summary>
        public override string OutputName
        {
            get
            {
                return LocExtension.GetLocalizedValue<string>("MdmTool:Resources:VirtualComPort");
            }
        }

        public string FormatString
        {
            get
            {
                return _FormatString;
            }

            set
            {
                if (value == _FormatString)
                    return;

                _FormatString = value;
                OnPropertyChanged("FormatString");
            }
        }

        public string ValueFormat
        {
            get
            {
                return _ValueFormat;
            }

            set
            {
                if (value == _ValueFormat)
                    return;

                _ValueFormat = value;
                OnPropertyChanged("ValueFormat");
            }
        }

        public string SerialFormat
        {
            get
            {
                return _SerialFormat;
            }

            set
            {
                if (value == _SerialFormat)
                    return;

                _SerialFormat = value;
                OnPropertyChanged("SerialFormat");
            }
        }

        public string NameFormat
        {
            get
            {
                return _NameFormat;
            }

            set
            {
                if (value == _NameFormat)
                    return;

                _NameFormat = value;
                OnPropertyChanged("NameFormat");
            }
        }

        public string PortName
        {
            get
            {
                return _PortName;
            }

            set
            {
                if (value == _PortName)
                    return;

                _PortName = value;
                OnPropertyChanged("PortName");
            }
        }

        /// <summary>
        /// This value is read straight from the plugin rather than copied, so Save and Discard do
        /// not affect it.
        /// </summary>
        public bool NativePortClass
        {
            get
            {
                return _plugin.NativePortClass;
            }
        }

        public FormatOptionsEnum FormatOptions
        {
            get
            {
                return _formatOption;
            }

            set
            {
                if (value == _formatOption)
                    return;

                _formatOption = value;
                OnPropertyChanged("FormatOptions");
            }
        }

        public VirtualComPortModel.DecimalMarkMode DecimalOption
        {
            get
            {
                return _decimalOption;
            }

            set
            {
                if (value == _decimalOption)
                    return;

                _decimalOption = value;
                OnPropertyChanged("DecimalOption");
            }
        }

        public bool HidePlus
        {
            get
            {
                return _hidePlus;
            }

            set
            {
                if (value == _hidePlus)
                    return;

                _hidePlus = value;
                OnPropertyChanged("HidePlus");
            }
        }

        public bool TrimValue
        {
            get
            {
                return _trimValue;
            }

            set
            {
                if (value == _trimValue)
                    return;

                _trimValue = value;
                OnPropertyChanged("TrimValue");
            }
        }

        private void DiscardChanges(object sender, EventArgs e)
        {
            // Assigning through the properties raises notifications only for values that differ
            // from the current edits.
            FormatString = _plugin.FormatString;
            ValueFormat = _plugin.ValueFormat;
            SerialFormat = _plugin.SerialFormat;
            NameFormat = _plugin.NameFormat;
            PortName = _plugin.PortName;
            // AutoResponse belongs to the base class and is reloaded here along with the local
            // fields.
            AutoResponse = _plugin.AutoResponse;
            DecimalOption = _plugin.DecimalOption;
            HidePlus = !_plugin.ShowPlus;
            TrimValue = _plugin.TrimValue;
            SetFormatOption();
        }

        private void SaveChanges(object sender, EventArgs e)
        {
            // This runs first so that _FormatString matches the chosen option before it is written
            // to the plugin.
            this.SetFormatString();
            _plugin.FormatString = _FormatString;
            _plugin.ValueFormat = _ValueFormat;
            _plugin.SerialFormat = _SerialFormat;
            _plugin.NameFormat = _NameFormat;
            try
            {
                // When the plugin uses the native port class, the edited port name stays local and
                // is not written.
                if (!this.NativePortClass)
                {
                    _plugin.PortName = _PortName;
                }
            }
            catch (System.ServiceModel.FaultException<InvalidValueDetail> ex)
            {             
                // Invoke the event-handler, if it's attached and show the reason.
                if (this.ErrorDialog != null)
                {
                    // The second entry of the fault's detail values becomes the message; without a
                    // handler the fault is dropped and saving continues.
                    ShowNotificationEventArgs args = new ShowNotificationEventArgs();
                    args.Data = new NotificationBoxViewModel(LocExtension.GetLocalizedValue<string>("Telvatec.Common.Language:Language:Error"), ex.Detail.Value[1]);
                    this.ErrorDialog(this, args);
                }
            }
            // These assignments run whether or not the port name was accepted.
            _plugin.AutoResponse = AutoResponse;
            _plugin.DecimalOption = _decimalOption;
            _plugin.ShowPlus = !_hidePlus;
            _plugin.TrimValue = _trimValue;
            // The option is re-derived after saving; for example, an Extended string equal to
            // ValueFormat + "<x0D>" now shows as Value.
            SetFormatOption();
        }

        private void SetFormatOption()
        {
            // Example: with ValueFormat "V" and SerialFormat "S", a FormatString of "V<x0D>" gives
            // Value, "S V<x0D>" gives SerialNumberValue, and any other string gives Extended.
            if (_FormatString.Equals(ValueFormat + "<x0D>"))
            {
                FormatOptions = FormatOptionsEnum.Value;
            }
            else if (_FormatString.Equals(SerialFormat + " " + ValueFormat + "<x0D>"))
            {
                FormatOptions = FormatOptionsEnum.SerialNumberValue;
            }
            else
            {
                FormatOptions = FormatOptionsEnum.Extended;
            }
        }

        private void SetFormatString()
        {
            // Extended has no case here, so FormatString stays exactly as the user edited it.
            switch (_formatOption)
            {
                case FormatOptionsEnum.Value:
                    {
                        FormatString = ValueFormat + "<x0D>";
                        break;
                    }
                case FormatOptionsEnum.SerialNumberValue:
                    {
                        FormatString = SerialFormat + " " + ValueFormat + "<x0D>";
                        break;
                    }
            }
        }
    }
}
