using System;
using System.Collections.Generic;
using Telvatec.Common.Logging;

namespace Telvatec.Mdm.Interface
{
    /// <summary>
    /// Base of every output plug-in. Setting IsActive starts or stops the output through
    /// InitializeOutput/ShutDownOutput. Parameters set through SetOutputConfigParameter are saved
    /// through SavePluginSettings and published to the config clients.
    /// </summary>
    public abstract class OutputBase
    {
        private static Logger _logger = LogManager.GetLogger();

        private bool _isActive;

        private bool _configClientConnected;

        protected OutputBase(string id)
        {
            Id = id;
            // Names are case-insensitive, matching the lookups below.
            parameterList = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        }

        public string Id { get; protected set; }

        public string Name { get; protected set; }

        public bool HasError { get; protected set; }

        public AutoResponseMode AutoResponse { get; set; }

        protected Dictionary<string, string[]> parameterList { get; set; }

        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                // Setting the current value again starts and stops nothing.
                if (_isActive == value)
                {
                    return;
                }
                // The flag changes before the start or stop runs and stays even if that fails; the
                // failure is only logged.
                _isActive = value;
                try
                {
                    if (value)
                    {
                        InitializeOutput();
                    }
                    else
                    {
                        ShutDownOutput();
                    }
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex, "Output {0}: switching to active={1} failed", Id, value);
                }
            }
        }

        /// <summary>
        /// Tells the output whether a configuration tool is connected.
        /// </summary>
        public bool ConfigClientConnected
        {
            get { return _configClientConnected; }
            set
            {
                // Called on every set, even when the value has not changed.
                _configClientConnected = value;
                ClientConnected(value);
            }
        }

        public event EventHandler<EventResponseData> NewResponseData;

        public event EventHandler<EventUpdatedConfig> UpdatedConfig;

        public string[] GetOutputConfigParameter(string parameter)
        {
            string[] value;
            // The base's own names win over parameterList; a name found nowhere throws.
            switch (parameter.ToLowerInvariant())
            {
                case "name": return new string[] { Name };
                case "isactive": return new string[] { IsActive.ToString() };
                case "autoresponse": return new string[] { AutoResponse.ToString() };
                case "haserror": return new string[] { HasError.ToString() };
            }
            if (parameterList.TryGetValue(parameter, out value))
            {
                return value;
            }
            throw new InvalidConfigParameterException(Id, parameter);
        }

        public void SetOutputConfigParameter(string parameter, string[] value)
        {
            // From here on value is never null, so a missing value fails the Length checks.
            value = value ?? new string[0];
            if (parameter.Equals("isActive", StringComparison.OrdinalIgnoreCase))
            {
                bool active;
                if (value.Length == 0 || !bool.TryParse(value[0], out active))
                {
                    throw new InvalidValueException(Id, parameter, value);
                }
                IsActive = active;
                // The parsed value is stored, not the text: "TRUE" is kept as "True".
                parameterList["isActive"] = new string[] { active.ToString() };
            }
            else if (parameter.Equals("AutoResponse", StringComparison.OrdinalIgnoreCase))
            {
                AutoResponseMode mode;
                // The mode name is matched ignoring case, so "send" sets Send and is kept as
                // "Send".
                if (value.Length == 0 || !Enum.TryParse(value[0], true, out mode))
                {
                    throw new InvalidValueException(Id, parameter, value);
                }
                AutoResponse = mode;
                parameterList["AutoResponse"] = new string[] { mode.ToString() };
            }
            else if (!SetConfigParameter(parameter, value))
            {
                throw new InvalidConfigParameterException(Id, parameter);
            }
            // A failed save is only logged, so the change stays in memory and is still published.
            try
            {
                SavePluginSettings();
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Output {0}: saving the plug-in settings failed", Id);
            }
            // Published for every successful set, with the value as the client sent it, even if
            // unchanged.
            FireUpdatedConfigDataEvent(parameter, value);
        }

        /// <summary>
        /// Hands a value of a related device to the output while it is active; with AutoResponse
        /// Send the devices that react to this output get a green answer.
        /// </summary>
        public void ReceiveMeasureData(EventMeasureData e)
        {
            // An inactive output drops values without a trace.
            if (!IsActive)
            {
                return;
            }
            NewMeasureData(e);
            // Only devices whose ReactOutputId equals this Id, compared case-sensitively, get the
            // automatic answer.
            if (AutoResponse == AutoResponseMode.Send && e.Sender.ReactOutputId == Id)
            {
                NewResponseData?.Invoke(this, new EventResponseData(Id, e.Sender.SerialNumber, EventResponseData.responseMode.green, false));
            }
        }

        protected void FireUpdatedConfigDataEvent(string parameter, string[] value)
        {
            UpdatedConfig?.Invoke(this, new EventUpdatedConfig(Id, parameter, value));
        }

        protected abstract bool SetConfigParameter(string parameter, string[] value);

        protected abstract void NewMeasureData(EventMeasureData e);

        protected abstract void ClientConnected(bool connected);

        public abstract void ShutDownOutput();

        public abstract void InitializeOutput();

        protected abstract void SavePluginSettings();
    }
}
