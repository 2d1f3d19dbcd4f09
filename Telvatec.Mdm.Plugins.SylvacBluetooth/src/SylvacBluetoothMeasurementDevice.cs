using System;
using Telvatec.Common.Logging;
using Telvatec.Mdm.Interface;

namespace Telvatec.Mdm.Plugins
{
    /// <summary>
    /// Stored device for gauges that send their readings themselves; each numeric data message is
    /// a reading.
    /// </summary>
    public class SylvacBluetoothMeasurementDevice : MeasurementDevice, ISylvacBluetoothDevice
    {
        private static Logger _logger = LogManager.GetLogger();

        private SylvacBluetoothReceiver _receiver;
        private BtInstrument _instrument;

        public BtInstrument Instrument
        {
            get { return _instrument; }
            set { _instrument = value; }
        }

        public SylvacBluetoothMeasurementDevice(SylvacBluetoothReceiver receiver, BtInstrument instrument)
            : base(receiver, instrument.macAdress)
        {
            _receiver = receiver;
            Instrument = instrument;
            // The instrument name becomes both the device type and the display name.
            this.DeviceType = instrument.name;
            this.Name = this.DeviceType;
            IsActive = true;
        }

        /// <summary>
        /// Used when only the stored address and active flag are known. The instrument record keeps
        /// just the address until the dongle reports it.
        /// </summary>
        public SylvacBluetoothMeasurementDevice(SylvacBluetoothReceiver receiver, string adress, bool isActive)
            : base(receiver, adress)
        {
            _receiver = receiver;
            Instrument = new BtInstrument { macAdress = adress };
            IsActive = isActive;
        }

        /// <summary>
        /// Passes a reading on; the receiver calls it for each numeric data message.
        /// </summary>
        public new void NewData(string data)
        {
            base.NewData(data);
        }

        /// <summary>
        /// Asks the instrument for its current value ("?"); the value comes back as a data message.
        /// </summary>
        public void RequestMeasurementFromDevice()
        {
            try
            {
                _receiver._sylvacWrapper.SendCommand("?", ref _receiver._dongle, (int)Instrument.instrNumber);
            }
            catch (Exception ex)
            {
                _logger.WarningException(ex, "Cannot request a value from {0}", SerialNumber);
            }
        }

        protected override bool SetConfigParameter(ParameterValueUpdate parameterValueUpdate)
        {
            return false;
        }

        /// <summary>
        /// The instruments have no feedback display, so answers are not passed on.
        /// </summary>
        protected override void OnResponseData(EventResponseData e)
        {
        }

        protected override void RequestMeasurement()
        {
            RequestMeasurementFromDevice();
        }
    }
}
