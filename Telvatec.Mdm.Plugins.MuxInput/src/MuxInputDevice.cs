using Telvatec.Mdm.Interface;
using Telvatec.Common.Logging;

namespace Telvatec.Mdm.Plugins
{
    /// <summary>
    /// Channel device of a MuxInputReceiver. It never asks for data; the receiver's telegram parser
    /// pushes readings to it.
    /// </summary>
    public class MuxInputDevice : MeasurementDevice
    {
        private static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="receiver">In diesem Input befindet sich der Receiver</param>
        /// <param name="serialNumber">Eindeutige seriennummer des Eingabegerätes</param>
        public MuxInputDevice(MuxInputReceiver receiver, string serialNumber)
            : base(receiver, serialNumber)
        {
            _logger.Trace("MuxInputDevice Konstruktor. Receiver = {0}", receiver);

            DeviceType = "MUX";
            // The multiplexer sends readings on its own, so no measurement can be requested.
            CanRequestMeasurement = false;
        }


        #region requesting


        
        /// <summary>
        /// Setzt die Konfigurationsparameter
        /// </summary>
        /// <param name="parameterValueUpdate">Der ParameterName und der Value des Parameters</param>
        /// <returns>Wenn true wurden die Parameter erfolgreich gesetzt</returns>
        protected override bool SetConfigParameter(ParameterValueUpdate parameterValueUpdate)
        {
            _logger.Trace("MuxInputDevice SetConfigParameter. ({0})", parameterValueUpdate);
            // No device parameter is handled here, so this always returns false.
            return false;
        }

        
        /// <summary>
        /// Fordert eine Messung. Methode wird aber nicht implementiert, weil die Messwerte selbstständig empfangen werden.
        /// </summary>
        protected override void RequestMeasurement()
        {
            _logger.Warn("MuxInputDevice RequestMeasurement nicht implementiert");
        }

        #endregion

        #region evaluating

        /// <summary>
        /// wird aufgerufen wenn die Ergebnisdaten ankommen
        /// </summary>
        /// <param name="e">ResponseData</param>
        protected override void OnResponseData(EventResponseData e)
        {
            // Nothing to evaluate here. Values reach the system through the receiver's
            // FireNewMeasureDataEvent.
            _logger.Trace("MuxInputDevice OnResponseData nicht implementiert.");

        }

        #endregion






    }
}
