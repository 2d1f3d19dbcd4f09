/*
 * Keeps local copies of a virtual keyboard output's format string, decimal mode, plus-sign and
 * trim flags, and writes them to the plugin only when the base view model raises SaveChanges. The
 * constructor loads these copies from the plugin and then derives the preset option from them. On
 * save, a chosen preset first rewrites the format string and settings, the copies go to the
 * plugin, and the option is derived again. DiscardChanges reloads the copies from the plugin the
 * same way, and a culture change re-raises the localized output name.
 */
using Telvatec.Mdm.Tool.DataModel;
using System;
using WPFLocalizeExtension.Engine;
using WPFLocalizeExtension.Extensions;

namespace Telvatec.Mdm.Tool.ViewModels
{
    /// <summary>
    /// Edits a virtual keyboard output; the value, serial, time, name and pause tokens are read
    /// straight from the plugin.
    /// </summary>
    public class VirtualKeyboardPluginViewModel : OutputViewModel
    {
        /// <summary>
        /// Option1 stands for the value token followed by the Enter token, Option2 for the value
        /// token followed by the Tab token, and Extended for any other format string.
        /// </summary>
        public enum FormatOptionsEnum
        {
            Option1,
            Option2,
            Extended,
        }

        private VirtualKeyboardPluginModel _plugin;
        private string _FormatString;
        private VirtualKeyboardPluginModel.DecimalMarkMode _decimalOption;
        private FormatOptionsEnum _formatOption;
        /// <summary>
        /// Holds the inverse of the plugin's ShowPlus, so true here means ShowPlus is false on the
        /// plugin.
        /// </summary>
        private bool _hidePlus;
        private bool _trimValue;

        public VirtualKeyboardPluginViewModel(VirtualKeyboardPluginModel plugin, int index)
            : base(plugin, index)
        {
            // The output name is looked up in localized resources, so bindings must reread it
            // after the culture changes.
            LocalizeDictionary.Instance.PropertyChanged += Instance_PropertyChanged;

            _plugin = plugin;
            // These go through the setters before SetFormatOption, which reads the properties.
            DecimalOption = _plugin.DecimalOption;
            FormatString = _plugin.FormatString;
            HidePlus = !_plugin.ShowPlus;
            TrimValue = _plugin.TrimValue;
            SetFormatOption();
            base.SaveChanges += this.SaveChanges;
            base.DiscardChanges += this.DiscardChanges;
        }

        private void Instance_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change to Culture, matched case-insensitively, triggers the notification;
            // other changes to the localization engine are ignored.
            if (e.PropertyName.Equals("Culture", StringComparison.OrdinalIgnoreCase))
            {
                OnPropertyChanged("OutputName");
            }
        }

        public override string OutputName
        {
            get
            {
                return LocExtension.GetLocalizedValue<string>("MdmTool:Resources:VirtualKeyboard");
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
                // Assigning an equal value returns early and raises no notification.
                if (value == _FormatString)
                {
                    return;
                }

                _FormatString = value;
                OnPropertyChanged("FormatString");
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
                {
                    return;
                }

                _formatOption = value;
                OnPropertyChanged("FormatOptions");
            }
        }

        /// <summary>
        /// This property and the other token properties below have no setter, and this class raises
        /// no change notification for them.
        /// </summary>
        public string ValueFormat
        {
            get
            {
                return _plugin.ValueFormat;
            }
        }

        public string SerialFormat
        {
            get
            {
                return _plugin.SerialFormat;
            }
        }

        public string TimeFormat
        {
            get
            {
                return _plugin.TimeFormat;
            }
        }

        public string NameFormat
        {
            get
            {
                return _plugin.NameFormat;
            }
        }

        public string PauseFormat
        {
            get
            {
                return _plugin.PauseFormat;
            }
        }

        public VirtualKeyboardPluginModel.DecimalMarkMode DecimalOption
        {
            get
            {
                return _decimalOption;
            }

            set
            {
                if (value == _decimalOption)
                {
                    return;
                }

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
                {
                    return;
                }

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
                {
                    return;
                }

                _trimValue = value;
                OnPropertyChanged("TrimValue");
            }
        }

        /// <summary>
        /// Tokens offered in the view for building the format string.
        /// </summary>
        public string KeyUp
        {
            get
            {
                return "<UP>";
            }
        }

        public string KeyDown
        {
            get
            {
                return "<DOWN>";
            }
        }

        public string KeyLeft
        {
            get
            {
                return "<LEFT>";
            }
        }

        public string KeyRight
        {
            get
            {
                return "<RIGHT>";
            }
        }

        public string KeyEnter
        {
            get
            {
                return "<ENTER>";
            }
        }

        public string KeyTab
        {
            get
            {
                return "<TAB>";
            }
        }

        /// <summary>
        /// Unlike the constructor, this also reloads AutoResponse from the plugin. Each setter
        /// notifies only if its value actually changed, and SetFormatOption runs last because it
        /// reads the reloaded properties.
        /// </summary>
        private void DiscardChanges(object sender, EventArgs e)
        {
            FormatString = _plugin.FormatString;
            DecimalOption = _plugin.DecimalOption;
            HidePlus = !_plugin.ShowPlus;
            TrimValue = _plugin.TrimValue;
            AutoResponse = _plugin.AutoResponse;
            SetFormatOption();
        }

        private void SaveChanges(object sender, EventArgs e)
        {
            SetFormatString();
            // The copies are written only after SetFormatString has applied any preset. For
            // example, with ValueFormat "X" and Option2 chosen, the plugin receives "X<TAB>",
            // language decimal mode, trim on and ShowPlus false.
            _plugin.FormatString = _FormatString;
            _plugin.DecimalOption = _decimalOption;
            _plugin.ShowPlus = !_hidePlus;
            _plugin.TrimValue = _trimValue;
            _plugin.AutoResponse = AutoResponse;
            // Deriving the option again means an Extended string that happens to match a preset is
            // shown as that preset. For example, "X<ENTER>" with language decimals, trim and hide
            // plus is shown as Option1.
            SetFormatOption();
        }

        /// <summary>
        /// A preset can only be recognized when decimal mode follows language settings and trim and
        /// hide plus are both on; any other setting is Extended.
        /// </summary>
        private void SetFormatOption()
        {
            // For example, with ValueFormat "X", the string "X<ENTER>" still counts as Extended
            // when TrimValue is false, because the outer check fails before the string is
            // compared.
            if (DecimalOption == VirtualKeyboardPluginModel.DecimalMarkMode.LanguageSettings && TrimValue && HidePlus)
            {
                if (_FormatString.Equals(ValueFormat + KeyEnter))
                {
                    FormatOptions = FormatOptionsEnum.Option1;
                }
                else if (_FormatString.Equals(ValueFormat + KeyTab))
                {
                    FormatOptions = FormatOptionsEnum.Option2;
                }
                else
                {
                    FormatOptions = FormatOptionsEnum.Extended;
                }
            }
            else
            {
                FormatOptions = FormatOptionsEnum.Extended;
            }
        }

        /// <summary>
        /// Both presets also force language decimal mode, trim and hide plus, so SetFormatOption
        /// recognizes them again after save.
        /// </summary>
        private void SetFormatString()
        {
            // Extended has no case here, so the format string, decimal mode, trim and hide plus
            // all stay as edited.
            switch (_formatOption)
            {
                case FormatOptionsEnum.Option1:
                    {
                        FormatString = ValueFormat + KeyEnter;
                        DecimalOption = VirtualKeyboardPluginModel.DecimalMarkMode.LanguageSettings;
                        TrimValue = true;
                        HidePlus = true;
                        break;
                    }
                case FormatOptionsEnum.Option2:
                    {
                        FormatString = ValueFormat + KeyTab;
                        DecimalOption = VirtualKeyboardPluginModel.DecimalMarkMode.LanguageSettings;
                        TrimValue = true;
                        HidePlus = true;
                        break;
                    }
            }
        }
    }
}
