/*
 * Caches the port name and serial number of one input. Both are read from the configuration
 * service when the object is built, and they are replaced when the service reports a change to
 * either parameter.
 */
using System;
using Telvatec.Mdm.Tool.ConfigService;

namespace Telvatec.Mdm.Tool.DataModel {
    public class BlueDatModel : InputModel {
       
        public event EventHandler<EventArgs> ConfigUpdated;

        private string _portName;
        private string _serialnumber;
        /// <summary>
        /// The base constructor's reads run before these two. Only the first array element is kept.
        /// </summary>
        public BlueDatModel(string id, MdmWcfConfigInterfaceClient configClient)
            : base(id, configClient) {
            _portName = GetParameter("portName")[0];
            _serialnumber = GetParameter("id")[0];
        }

        public string Serialnumber {
            get { return _serialnumber; }
        }

        public string PortName {
            get { return _portName; }
        }

        public override void UpdatedEventEX(string parameter, string[] value) {
            if (parameter.Equals("portName", StringComparison.OrdinalIgnoreCase)) {
                _portName = value[0];
            } else if (parameter.Equals("id", StringComparison.OrdinalIgnoreCase)) {
                _serialnumber = value[0];
            }
            // Raised for every parameter the service reports, not only for portName and id.
            if (ConfigUpdated != null) {
                ConfigUpdated(this, new EventArgs());
            }
        }
    }
}
