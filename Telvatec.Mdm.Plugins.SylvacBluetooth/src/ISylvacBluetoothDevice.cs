/*
 * Requires implementers to expose a readable and writable BtInstrument value.
 */
namespace Telvatec.Mdm.Plugins
{
    public interface ISylvacBluetoothDevice
    {
        /// <summary>
        /// BtInstrument is a struct, so changing a field needs a set.
        /// </summary>
        BtInstrument Instrument { get; set; }
    }
}
