/*
 * Keeps an input's inActiveTime parameter in step with the configuration service in both
 * directions. Service notifications update the cached value and raise DeactivateTimeUpdated, and
 * assignments to DeactivateTime are written back to the service.
 */
using System;
using Telvatec.Mdm.Tool.ConfigService;

namespace Telvatec.Mdm.Tool.DataModel {
    public class BluetoothClassicModel : InputModel {

        public event EventHandler<EventArgs> SNUpdated;
        public event EventHandler<EventArgs> DeactivateTimeUpdated;

        private string _deactivateTime;

        public BluetoothClassicModel(string id, MdmWcfConfigInterfaceClient configClient)
            : base(id, configClient) {
            _deactivateTime = GetParameter("inActiveTime")[0];
        }

        public override void UpdatedEventEX(string parameter, string[] value) {
            if (parameter != null) {
                // Matched case-sensitively, so only the exact key "inActiveTime" is handled. Other
                // parameters are ignored here.
                switch (parameter) {
                    case "inActiveTime":
                        // Assigning through the property also sends the value back to the service
                        // whenever it differs from the cached one.
                        DeactivateTime = value[0];
                        if (DeactivateTimeUpdated != null) {
                            DeactivateTimeUpdated(this, new EventArgs());
                        }
                        break;
                }
            }
        }

        public string DeactivateTime {
            get { return _deactivateTime; }
            set {
                if (_deactivateTime.Equals(value))
                    return;
                _deactivateTime = value;
                SetOneParameter("inActiveTime", _deactivateTime);
            }
        }
    }
}
