/*
 * Client-side model of one output on the configuration service. It caches name, active and error
 * flags, and the auto-response mode, read through GetParameter. Assignments are written back
 * through SetOneParameter. Service notifications enter through UpdatedEvent, which updates cached
 * values, calls the subclass hook UpdatedEventEX, then raises ConfigUpdated. Subclasses read their
 * own parameters after this constructor and can raise ConfigUpdated through
 * FireConfigUpdatedEvent.
 */
using System;
using Telvatec.Mdm.Tool.ConfigService;
using System.ServiceModel;
using Telvatec.Common.Logging;

namespace Telvatec.Mdm.Tool.DataModel {
    public class OutputModel {
        private static Logger _logger = LogManager.GetLogger();

        public event EventHandler<EventArgs> ConfigUpdated;

        private string _name;

        private string _id;
        private bool _active;
        private bool _hasError;
        protected MdmWcfConfigInterfaceClient _configClient;
        private AutoResponseMode _autoResponse;

        public OutputModel(string id, MdmWcfConfigInterfaceClient configClient) {
            // The client must be set before any GetParameter call, because that method uses it.
            _configClient = configClient;

            _id = id;
            _name = GetParameter("Name")[0];
            _active = GetParameter("isActive")[0].Equals("True", StringComparison.OrdinalIgnoreCase);
            string autoResponse = GetParameter("AutoResponse")[0];
            // Enum.Parse here is case-sensitive and throws if the service returns a name that
            // AutoResponseMode does not define.
            _autoResponse = (AutoResponseMode)Enum.Parse(typeof(AutoResponseMode), autoResponse);
            // An empty parameter matches no branch of UpdatedEvent, so this only calls the
            // UpdatedEventEX override and raises ConfigUpdated. The override runs before the
            // subclass constructor body has executed.
            UpdatedEvent("", new string[0]);
            
            _hasError = GetParameter("hasError")[0].Equals("True", StringComparison.OrdinalIgnoreCase);
            // isActive is read a second time here, after the UpdatedEvent call.
            _active = GetParameter("isActive")[0].Equals("True", StringComparison.OrdinalIgnoreCase);
        }

        public AutoResponseMode AutoResponse {
            get { return _autoResponse; }
            set {
                if (value == _autoResponse)
                    return;
                _autoResponse = value;
                // The service receives the enum member's name.
                SetOneParameter("AutoResponse", _autoResponse.ToString());
            }
        }

        public string OutputName {
            get { return _name; }
            // Lets subclasses replace the name read from the service, as VirtualComPortModel does.
            protected set {
                _name = value;
            }
        }

        public string OutputID {
            get { return _id; }
        }

        public bool IsActive {
            get { return _active; }
            set {
                if (value == _active)
                    return;
                _active = value;
                SetOneParameter("isActive", value.ToString());
            }
        }

        public bool HasError {
            get { return _hasError; }
            private set {
                if (value == _hasError)
                    return;
                _hasError = value;
            }
        }

        /// <summary>
        /// Handles only AutoResponse, isActive and hasError itself. Every call, including for other
        /// parameters, reaches UpdatedEventEX and then ConfigUpdated.
        /// </summary>
        public void UpdatedEvent(string parameter, string[] value) {
            if (parameter.Equals("AutoResponse", StringComparison.OrdinalIgnoreCase)) {
                _autoResponse = (AutoResponseMode)Enum.Parse(typeof(AutoResponseMode), value[0]);
            } else if (parameter.Equals("isActive", StringComparison.OrdinalIgnoreCase)) {
                // The comparison is case-sensitive, unlike InputModel. The new value is then
                // fetched from the service again rather than taken from value[0]. For example,
                // with _active true, a value of "True" returns early, while "true" triggers a
                // fresh read.
                if (_active.ToString() == value[0])
                    return;
                if (GetParameter(parameter)[0] == "True") {
                    _active = true;
                } else {
                    _active = false;
                }
              
            } else if (parameter.Equals("hasError", StringComparison.OrdinalIgnoreCase)) {
                // Same case-sensitive check and service re-read as for isActive. An early return
                // skips UpdatedEventEX and ConfigUpdated.
                if (_hasError.ToString() == value[0])
                    return;
                if (GetParameter(parameter)[0] == "True") {
                    _hasError = true;
                } else {
                    _hasError = false;
                }
            }
            UpdatedEventEX(parameter, value);
            if (ConfigUpdated != null) {
                ConfigUpdated(this, new EventArgs());
            }
        }

        /// <summary>
        /// An event can only be invoked inside its declaring class, so subclasses raise
        /// ConfigUpdated through this method.
        /// </summary>
        protected void FireConfigUpdatedEvent() {
            if (ConfigUpdated != null) {
                ConfigUpdated(this, new EventArgs());
            }
        }

        public virtual void UpdatedEventEX(string parameter, string[] value) {

        }

        /// <summary>
        /// Silently skipped when disconnected. The two validation faults are rethrown to the
        /// caller. Any other error is logged, triggers a reconnect and is swallowed.
        /// </summary>
        protected void SetOneParameter(string parameter, string value) {
            if (Database.Instance.ServiceConnected) {
                string[] values = new string[] { value };
                try {
                    _configClient.SetOutputConfigParameter(OutputID, parameter, values);
                } catch (FaultException<InvalidValueDetail> e) {
                    throw e;
                } catch (FaultException<InvalidConfigParameterDetail> e) {
                    throw e;
                } catch (Exception e) {
                    _logger.ErrorException(e, "Error while setting parameter \"{0}\" to value \"{1}\" on output \"{2}\"", parameter, value, OutputID);
                    Database.Instance.ReconnectService();
                }
            }
        }

        /// <summary>
        /// Never returns silently. A disconnect or an unexpected error becomes
        /// DisconnectedMdmServiceException, while an InvalidConfigParameterDetail fault passes
        /// through.
        /// </summary>
        protected string[] GetParameter(string parameter) {
            if (Database.Instance.ServiceConnected) {
                try {
                    return _configClient.GetOutputConfigParameter(OutputID, parameter);
                } catch (FaultException<InvalidConfigParameterDetail> e) {
                    throw e;
                } catch (Exception e) {
                    _logger.ErrorException(e, "Error while getting paramter \"{0}\" from output \"{1}\"", parameter, OutputID);
                    Database.Instance.ReconnectService();
                    throw new DisconnectedMdmServiceException();
                }
            } else {
                throw new DisconnectedMdmServiceException();
            }
        }
    }
}
