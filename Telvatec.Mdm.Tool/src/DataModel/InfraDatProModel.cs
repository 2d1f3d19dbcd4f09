/*
 * Tracks an input's serial number and channel, read from the configuration service when the object
 * is built and refreshed from service notifications. Each change raises its own event. It also
 * starts and cancels device search on the service by writing command parameters that carry empty
 * values.
 */
using System;
using Telvatec.Mdm.Tool.ConfigService;

namespace Telvatec.Mdm.Tool.DataModel {
    public class InfraDatProModel : InputModel {

        public event EventHandler<EventArgs> SNUpdated;
        public event EventHandler<EventArgs> ChannelUpdated;

      private string _serialnumber;

        private string _channel;

        public InfraDatProModel(string id, MdmWcfConfigInterfaceClient configClient)
            : base(id, configClient) {
            _serialnumber = GetParameter("id")[0];
            _channel = GetParameter("channel")[0];
        }

        public string Serialnumber {
            get { return _serialnumber; }
        }

        public override void UpdatedEventEX(string parameter, string[] value) {
            // Keys are compared case-insensitively. Parameters other than id and channel are
            // ignored.
            if (parameter.Equals("id", StringComparison.OrdinalIgnoreCase)) {
                _serialnumber = value[0];
                if (SNUpdated != null) {
                    SNUpdated(this, new EventArgs());
                    return;
                }
            } else if (parameter.Equals("channel", StringComparison.OrdinalIgnoreCase)) {
                _channel = value[0];
                if (ChannelUpdated != null) {
                    ChannelUpdated(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Writing the searchAndConfigure key with an empty string works as a command. Nothing is
        /// stored locally.
        /// </summary>
        public void SearchAndConfigureNewDevice() {
            SetOneParameter("searchAndConfigure", "");
        }

        public void CancelSearchAndConfigure() {
            SetOneParameter("cancelSearchAndConfigure", "");
        }

        public string Channel {
            get { return _channel; }
            // There is no equality guard, so every assignment is sent to the service, including
            // one that repeats the current value.
            set {
                _channel = value;
                SetOneParameter("Channel", _channel);
            }
        }
    }
}
