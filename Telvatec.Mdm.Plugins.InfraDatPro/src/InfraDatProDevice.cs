/*
 * Represents one infra-DAT sender attached to an InfraDatProReceiver and tracks whether it is
 * still heard. Each measurement the receiver matches to it calls SetConnected, and a 5 s timer
 * clears Connected when no measurement arrives in time. Measurement requests and response answers
 * go out as text through the owning receiver.
 */
using System;
using Telvatec.Mdm.Interface;
using System.Timers;

namespace Telvatec.Mdm.Plugins
{
    public class InfraDatProDevice : MeasurementDevice
    {
        static Telvatec.Common.Logging.Logger _logger = Telvatec.Common.Logging.LogManager.GetLogger();

        Timer _connectedTimer;

        public InfraDatProDevice(InfraDatProReceiver inputPlugin, string serialNumber) : base(inputPlugin, serialNumber)
        {
            _connectedTimer = new Timer(5000);
            _connectedTimer.Elapsed += new ElapsedEventHandler(ConnectedTimer_Elapsed);
        }
        private void ConnectedTimer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            _connectedTimer.Enabled = false;
            Connected = false;
        }

        protected override bool SetConfigParameter(ParameterValueUpdate parameterValueUpdate)
        {
            return false;
        }

        /// <summary>
        /// Re-setting Interval restarts the 5 s countdown, so Connected stays true while data
        /// arrives at least every 5 s.
        /// </summary>
        internal void SetConnected()
        {
            _connectedTimer.Interval = 5000;
            _connectedTimer.Enabled = true;
            Connected = true;
        }

        protected override void OnResponseData(EventResponseData e)
        {
            (InputBase as InfraDatProReceiver).SendData(((int)e.Answer).ToString() + "\r");
        }

        protected override void RequestMeasurement()
        {
            _logger.Trace("InfraDatProDevice RequestMeasurement");
            (InputBase as InfraDatProReceiver).RequestMeasurement(this);
        }
    }

}
