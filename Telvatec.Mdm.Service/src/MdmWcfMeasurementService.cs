using Telvatec.Common.Logging;
using Telvatec.Mdm.Interface;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Telvatec.Mdm.Service
{
    #region Service Interface WCF
    /// <summary>
    /// MDM WCF Service  
    /// </summary>
    public class MdmWcfMeasurementService : MdmWcfMeasurementInterface
    {
        /// <summary>
        /// Logger
        /// </summary>
        private static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// List of All Subscribers
        /// </summary>
        public static readonly List<MdmWcfMeasurementCallback> measurementSubscribers = new List<MdmWcfMeasurementCallback>();

        /// <summary>
        /// Eine Antwort Empfangen
        /// </summary>
        /// <param name="serialNumber">Device Serial</param>
        /// <param name="answer">Physische Größe</param>
        public void ResponseToMeasurement(string serialNumber, LedStatusEnum answer)
        {
            _logger.Trace("MdmWcfMeasurementService ResponseToMeasurement(SerialNumber: {0}, Answer: {1})", serialNumber, answer);
            // The enum is converted through its integer value, so LedStatusEnum and responseMode
            // must keep matching numeric values; false marks this as an answer, not a request.
            NewResponse(serialNumber, (EventResponseData.responseMode)Convert.ToInt32(answer), false);
        }

        /// <summary>
        /// Requests
        /// </summary>
        /// <param name="serialNumber">Device Serial</param>
        /// <param name="request">Physische Größe</param>
        public void RequestMeasurement(string serialNumber, LedStatusEnum request)
        {
            _logger.Trace("MdmWcfMeasurementService ResponseToMeasurement(SerialNumber: {0}, Request: {1})", serialNumber, request);
            // Same integer mapping as above; true marks a request. The trace text reuses the
            // ResponseToMeasurement name.
            NewResponse(serialNumber, (EventResponseData.responseMode)Convert.ToInt32(request), true);
        }

        /// <summary>
        /// Request to for a physical Cuantity
        /// </summary>
        /// <param name="inputs">Input Liste</param>
        /// <param name="request">Physische Größe</param>
        public void RequestMeasurements(string[] inputs, LedStatusEnum request)
        {
            _logger.Trace("MdmWcfMeasurementService RequestMeasurements(Inputs: {0}, Request: {1})", inputs, request);

            try
            {
                // A single entry "all", in any letter case, asks every measurement; "all" mixed
                // with other inputs is passed on as a plain input name.
                if (inputs.Length == 1 && inputs[0].Equals("all", StringComparison.OrdinalIgnoreCase))
                {
                    Database.Instance.RequestAllMeasurements((EventResponseData.responseMode)Convert.ToInt32(request));
                }
                else
                {
                    Database.Instance.RequestMeasurements(inputs, (EventResponseData.responseMode)Convert.ToInt32(request));
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "MdmWcfMeasurementService RequestMeasurements failed to RequestMeasurements in Database(Inputs: {0}, Request: {1})", inputs, request);
                // Any failure goes back to the client as a FaultException carrying only the
                // message text, so the channel stays usable.
                throw new FaultException(e.Message);
            }
        }

        /// <summary>
        /// Send Manual Input
        /// </summary>
        /// <param name="inputs"></param>
        /// <param name="parameter"></param>
        public void SendManualInput(string[] inputs, string parameter)
        {
            _logger.Trace("MdmWcfMeasurementService SendManualInput(Inputs: {0}, Parameter: {1})", inputs, parameter);

            try
            {
                foreach (string input in inputs)
                {
                    ((InputBase)Database.Instance.InputList[input]).SendManualInput(parameter);
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "MdmWcfMeasurementService SendManualInput failed to SendManualInput in Database(Inputs: {0}, Parameter: {1})", inputs, parameter);
                // An unknown input id fails as in RequestMeasurements: a FaultException with the
                // message text; the inputs named before it have had the text.
                throw new FaultException(e.Message);
            }
        }

        /// <summary>
        /// Shuts down a transmitter
        /// </summary>
        /// <param name="serialNumber">Device Serial</param>
        public void ShutDownTransmitter(string serialNumber)
        {
            _logger.Trace("MdmWcfMeasurementService ShutDownTransmitter(SerialNumber: {0})", serialNumber);
            // A shutdown is sent to every input as a status request for this serial number.
            NewResponse(serialNumber, EventResponseData.responseMode.status, true);
        }

        /// <summary>
        /// Subscribes to Data Update
        /// </summary>
        /// <param name="clientName">Current Client Name</param>
        public bool SubscribeMeasurementCallback(string clientName)
        {
            _logger.Trace("MdmWcfMeasurementService SubscribeMeasurementCallback(ClientName: {0})", clientName);
            try
            {
                // Add for Callback
                var callback = MdmWcfCallbackChannel.Get<MdmWcfMeasurementCallback>();
                // The callback channel is per client session, so a repeated subscribe from the
                // same session returns false and is not added twice. Sessions are served at the
                // same time; the list's own lock is the one the event handler takes to walk it.
                lock (measurementSubscribers)
                {
                    if (!measurementSubscribers.Contains(callback))
                    {
                        measurementSubscribers.Add(callback);
                        // Only the first subscriber sets the client name and connected flag; later
                        // subscribers do not overwrite the stored name.
                        if (measurementSubscribers.Count == 1)
                        {
                            _logger.Debug("> Measurement Session opened");
                            Database.Instance.WcfClientName = clientName;
                            Database.Instance.WcfMeasurementClientConnected = true;
                        }
                        return true;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "MdmWcfMeasurementService SubscribeMeasurementCallback failed to Callback in Database(ClientName: {0})", clientName);
                return false;
            }
        }

        /// <summary>
        /// Unsubscribe from Data Update
        /// </summary>
        public void UnsubscribeMeasurementCallback()
        {
            _logger.Trace("MdmWcfMeasurementService UnsubscribeMeasurementCallback");

            var callback = MdmWcfCallbackChannel.Get<MdmWcfMeasurementCallback>();
            // Remove on a callback that never subscribed does nothing, yet the closed message is
            // still logged.
            lock (measurementSubscribers)
            {
                measurementSubscribers.Remove(callback);
                _logger.Debug("> Measurement Session closed");
                // The connected flag and name are cleared only when the last subscriber leaves.
                if (measurementSubscribers.Count == 0)
                {
                    Database.Instance.WcfMeasurementClientConnected = false;
                    Database.Instance.WcfClientName = "";
                }
            }
        }

        /// <summary>
        /// All Inputs get new Data
        /// </summary>
        /// <param name="serialnumber">string of Serialnumber of Transmitter</param>
        private void NewResponse(string serialnumber, EventResponseData.responseMode mode, bool requestData)
        {
            _logger.Trace("MdmWcfMeasurementService NewResponse");
            // Every input receives the event with its own Id; inputs decide themselves whether the
            // serial number concerns them.
            foreach (InputBase input in Database.Instance.InputList.Values)
            {
                input.ResponseData(new EventResponseData(input.Id, serialnumber, mode, requestData));
            }
        }
    }
    #endregion
}
