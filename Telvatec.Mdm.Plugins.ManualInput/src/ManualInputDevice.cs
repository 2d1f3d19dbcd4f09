using Telvatec.Common.Logging;
using Telvatec.Mdm.Interface;

namespace Telvatec.Mdm.Plugins
{
    /// <summary>
    /// Device für die Eingabe über manuelle Device-Eingabe.
    /// </summary>
    public class ManualInputDevice : MeasurementDevice
    {
        private static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="inputPlugin">Input-Eingang</param>
        /// <param name="serialNumber">Seriennummer des Devices</param>
        public ManualInputDevice(ManualInputReceiver inputPlugin, string serialNumber)
            : base(inputPlugin, serialNumber)
        {
            _logger.Trace("ManualInputDevice Konstruktor. Receiver = {0}", inputPlugin);
            // Both values are written to the settings file by SaveReceivers; ParseDevice then
            // overwrites DeviceType with the stored attribute, so this value only survives for
            // devices created at runtime.
            base.DeviceType = "ManualInput";
            // Manual devices only report values that arrive; they never poll, so
            // RequestMeasurement is not expected to be reached.
            base.CanRequestMeasurement = false;
        }

        /// <summary>
        /// Setzt keinen Configparameter und gibt immer false zurück.
        /// </summary>
        protected override bool SetConfigParameter(ParameterValueUpdate parameterValueUpdate)
        {
            _logger.Trace("ManualInputDevice SetConfigParameter. ({0})", parameterValueUpdate);

            // Returning false means no per-device config parameter is ever accepted, whatever the
            // update holds.
            return false;
        }

        /// <summary>
        /// Fordert eine Messung an.
        /// </summary>
        protected override void RequestMeasurement()
        {
            _logger.Warn("ManualInputDevice RequestMeasurement nicht implementiert");
        }

        protected override void OnResponseData(EventResponseData e)
        {
            _logger.Trace("ManualInputDevice OnResponseData nicht implementiert.");
        }
    }
}
