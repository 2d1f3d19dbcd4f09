/*
 * Model of a virtual COM port output. On top of the base output fields, it caches the port name,
 * four format strings, a decimal-mark mode and three boolean options, all read from the
 * configuration service after the base constructor. Each setter compares with the cached value and
 * writes only real changes back through SetOneParameter. PortName additionally rolls back to the
 * service's value when the service rejects the new one.
 */
using System;
using System.ServiceModel;
using Telvatec.Mdm.Tool.ConfigService;

using WPFLocalizeExtension.Extensions;


namespace Telvatec.Mdm.Tool.DataModel  {
    public class VirtualComPortModel : OutputModel {

        private string _portName;
        
        private string _formatString;
        private string _valueFormat;
        private string _serialFormat;
        private string _nameFormat;

        private DecimalMarkMode _decimalOption;
        /// <summary>
        /// Values read from the service are parsed into this enum ignoring case. Setters send the
        /// member name.
        /// </summary>
        public enum DecimalMarkMode {LanguageSettings, Comma, Dot, Disabled};
        private bool _showPlus;
        private bool _trimValue;

        private bool _usingNativePortClass;

        public VirtualComPortModel(string id, MdmWcfConfigInterfaceClient configClient)
            : base(id, configClient) {

            string[] parameterValue;

            parameterValue = GetParameter("valueFormat");
            _valueFormat = parameterValue[0];

            parameterValue = GetParameter("formatString");
            _formatString = parameterValue[0];

            parameterValue = GetParameter("serialFormat");
            _serialFormat = parameterValue[0];

            parameterValue = GetParameter("nameFormat");
            _nameFormat = parameterValue[0];

            parameterValue = GetParameter("portName");
            _portName = parameterValue[0];

            parameterValue = GetParameter("decimalOption");
            // The third argument makes the parse case-insensitive. A name outside the enum still
            // throws.
            _decimalOption = (DecimalMarkMode)Enum.Parse(typeof(DecimalMarkMode), parameterValue[0], true);

            parameterValue = GetParameter("showPlus");
            // This comparison is case-sensitive, so only the exact string "True" yields true,
            // unlike the case-insensitive checks in the base classes.
            _showPlus = parameterValue[0].Equals("True");
  
            parameterValue = GetParameter("trimValue");
            _trimValue = parameterValue[0].Equals("True");

            parameterValue = GetParameter("nativePortClass");
            _usingNativePortClass = parameterValue[0].Equals("True");

            // Replaces the name read by the base constructor with a localized resource string.
            OutputName = LocExtension.GetLocalizedValue<string>("MdmTool:Resources:VirtualComPort");
        }

        /// <summary>
        /// Left empty, so service notifications do not refresh any of this class's cached fields.
        /// </summary>
        public override void UpdatedEventEX(string parameter, string[] value) {
        }

        public string FormatString {
            get { return _formatString; }
            set {
                // Equal strings, including two nulls, skip the service call.
                if (_formatString == value)
                    return;

                _formatString = value;
                SetOneParameter("FormatString", _formatString);
            }
        }

        public string ValueFormat {
            get { return _valueFormat; }
            set {
                if (_valueFormat == value)
                    return;

                _valueFormat = value;
                SetOneParameter("ValueString", _valueFormat);
            }
        }

        public string SerialFormat {
            get { return _serialFormat; }
            set {
                if (_serialFormat == value)
                    return;

                _serialFormat = value;
                SetOneParameter("SerialString", _serialFormat);
            }
        }

        public string NameFormat {
            get { return _nameFormat; }
            set {
                if (_nameFormat == value)
                    return;

                _nameFormat = value;
                SetOneParameter("NameString", _nameFormat);
            }
        }

        public string PortName {
            get { return _portName; }
            set {
                if (_portName == value)
                    return;
                _portName = value;
                // The new name is cached before sending. If the service rejects it with
                // InvalidValueDetail, the cached name is re-read from the service, listeners are
                // told through ConfigUpdated, and the fault is rethrown. Any other fault
                // propagates with the new name still cached.
                try {
                    SetOneParameter("portName", _portName);
                }catch(FaultException<InvalidValueDetail> e){
                    _portName = GetParameter("portName")[0];
                    FireConfigUpdatedEvent();
                    throw e;
                }
            }
        }

        public DecimalMarkMode DecimalOption {
            get { return _decimalOption; }
            set {
                // The enum name is written only when the mode actually changes.
                if (value == _decimalOption)
                    return;
                _decimalOption = value;
                SetOneParameter("decimalOption", _decimalOption.ToString());
            }
        }

        public bool ShowPlus {
            get { return _showPlus; }
            set {
                if (value == _showPlus)
                    return;
                _showPlus = value;
                // bool.ToString sends "True" or "False", which matches the case-sensitive check
                // the constructor uses when reading.
                SetOneParameter("showPlus", value.ToString());
            }
        }

        public bool TrimValue {
            get { return _trimValue; }
            set {
                if (value == _trimValue)
                    return;
                _trimValue = value;
                SetOneParameter("trimValue", value.ToString());
            }
        }

        public bool NativePortClass {
            // Read-only: set only from the nativePortClass parameter in the constructor.
            get { return _usingNativePortClass; }
        }
    }
}
