/*
 * A device that raises measurement requests, keyed by the Bluetooth instrument's MAC address,
 * which keeps that instrument's data for the receiver's connect and disconnect calls.
 */
using Telvatec.Common.Logging;
using Telvatec.Mdm.Interface;

namespace Telvatec.Mdm.Plugins
{
    public class SylvacBluetoothRequestDevice : RequestDevice, ISylvacBluetoothDevice
    {
        private BtInstrument _instrument;

        public BtInstrument Instrument
        {
            get { return _instrument; }
            set { _instrument = value; }
        }

        /// <summary>
        /// Built from a scanned or retyped instrument. The instrument name becomes both DeviceType
        /// and Name, and the device starts active.
        /// </summary>
        public SylvacBluetoothRequestDevice(SylvacBluetoothReceiver inputBase, BtInstrument instrument)
            : base(inputBase, instrument.macAdress)
        {
            Instrument = instrument;
            this.DeviceType = instrument.name;
            this.Name = this.DeviceType;
            IsActive = true;
        }

        /// <summary>
        /// Built from an address alone, with an empty instrument and the given active flag.
        /// DeviceType is not set here.
        /// </summary>
        public SylvacBluetoothRequestDevice(SylvacBluetoothReceiver input, string adress, bool isActive)
            : base(input, adress)
        {
            Instrument = new BtInstrument();
            IsActive = isActive;
        }

        protected override bool SetConfigParameter(ParameterValueUpdate parameterValueUpdate)
        {
            return false;
        }
    }
}
