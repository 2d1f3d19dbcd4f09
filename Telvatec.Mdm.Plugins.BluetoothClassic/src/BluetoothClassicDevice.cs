/*
 * Represents one Bluetooth serial-port measurement device owned by the receiver. Its fields are
 * copied from the discovery record when it is built and again on each refresh. It also holds the
 * client, stream and buffers that the receiver's connect and read callbacks set and fill. The
 * receiver opens the link and sets BTClient, NetStream and State, while this class only writes to
 * the stream, sending requests and responses as ASCII text ended by a carriage return. Changes to
 * State keep the inherited Connected flag in step.
 */
using System;
using System.Text;
using System.Net.Sockets;
using Telvatec.Mdm.Interface;
using InTheHand.Net.Sockets;
using Telvatec.Common.Logging;
using InTheHand.Net;

namespace Telvatec.Mdm.Plugins
{
    public class BluetoothClassicDevice : MeasurementDevice
    {
        private BTDeviceState _state;
        private BluetoothDeviceInfo _deviceInfo;

        public bool Authenticated { get; set; }

        public ushort Nap { get; set; }

        public uint Sap { get; set; }

        public DateTime LastSeen { get; set; }

        public DateTime LastUsed { get; set; }

        public bool Remembered { get; set; }

        public BluetoothAddress DeviceAdress { get; set; }

        public BluetoothClient BTClient { get; set; }

        public byte[] InputByteBuffer { get; set; }

        public string InputStringBuffer { get; set; }

        public System.Net.Sockets.NetworkStream NetStream { get; set; }

        private static Logger _logger = LogManager.GetLogger();

        private object _lockGetService = new object();
        private Guid fakeUuid = new Guid("{F13F471D-47CB-41d6-9609-BAD0690BF891}");

        public enum BTDeviceState
        {
            IsConnecting,
            Connected,
            Disconnected
        }

        public BluetoothClassicDevice(BluetoothClassicReceiver receiver, string serialNumber, BluetoothDeviceInfo deviceInfo)
            : base(receiver, serialNumber)
        {
            // The read callbacks ask for at most 20 bytes per read into this buffer, so 1024 bytes
            // leaves ample room.
            InputByteBuffer = new byte[1024];
            _state = BTDeviceState.Disconnected;
            _deviceInfo = deviceInfo;

            Name = _deviceInfo.DeviceName;
            DeviceAdress = _deviceInfo.DeviceAddress;
            Authenticated = _deviceInfo.Authenticated;
            // Connected is taken from the discovery record here. The State assignment below does
            // not change it, because _state is already Disconnected and the setter returns early
            // on an equal value.
            Connected = _deviceInfo.Connected;
            LastSeen = _deviceInfo.LastSeen;
            LastUsed = _deviceInfo.LastUsed;
            Nap = _deviceInfo.DeviceAddress.Nap;
            Sap = _deviceInfo.DeviceAddress.Sap;
            Remembered = _deviceInfo.Remembered;
            DeviceType = "infra-DAT BTS";
            State = BTDeviceState.Disconnected;
        }

        public BTDeviceState State
        {
            get { return _state; }
            set
            {
                // Repeated assignments of the same state are ignored, so Connected is touched only
                // on a real transition.
                if (value == _state)
                    return;
                else
                {
                    // Connected is cleared only when leaving Connected for Disconnected. A failed
                    // attempt going from IsConnecting to Disconnected leaves Connected as it was.
                    if (_state == BTDeviceState.Connected && value == BTDeviceState.Disconnected)
                        Connected = false;

                    if (value == BTDeviceState.Connected)
                        Connected = true;

                    _state = value;
                }
            }
        }

        /// <summary>
        /// Refresh all informations aus reread the least seen and used time since last discover.
        /// </summary>
        public void RefreshDeviceInfo()
        {
            _deviceInfo.Refresh();
            // Fields are copied only when the refreshed name still carries the expected prefix.
            // Otherwise the earlier values stay, including Connected, which the read callback
            // checks to decide whether the link is still up. The device type set here differs from
            // the constructor's.
            if (_deviceInfo.DeviceName.StartsWith("TELVATEC", StringComparison.OrdinalIgnoreCase))
            {
                Name = _deviceInfo.DeviceName;
                DeviceAdress = _deviceInfo.DeviceAddress;
                Authenticated = _deviceInfo.Authenticated;
                Connected = _deviceInfo.Connected;
                LastSeen = _deviceInfo.LastSeen;
                LastUsed = _deviceInfo.LastUsed;
                Nap = _deviceInfo.DeviceAddress.Nap;
                Sap = _deviceInfo.DeviceAddress.Sap;
                Remembered = _deviceInfo.Remembered;
                DeviceType = "infra-DAT BTS-2,4";
            }
        }

        public void WriteData(string writeString)
        {
            // The text is silently dropped before a stream exists or while it can't be written.
            // ASCII gives one byte per character (unsupported characters become '?'), so the
            // string length is also the byte count. For example, "00\r" is 3 bytes.
            if (NetStream != null && NetStream.CanWrite)
                NetStream.BeginWrite(StringToByteArray(writeString), 0, writeString.Length, CallbackDataWritten, this);
        }

        private void CallbackDataWritten(IAsyncResult ar)
        {
            try
            {
                if (ar.IsCompleted)
                {
                    NetStream.EndWrite(ar);
                }
            }
            catch (Exception x)
            {
                Console.WriteLine("Exception Device Data Written: " + x.Message);
            }
        }

        private byte[] StringToByteArray(string str)
        {
            return new ASCIIEncoding().GetBytes(str);
        }

        protected override bool SetConfigParameter(ParameterValueUpdate parameterValueUpdate)
        {
            return false;
        }

        protected override void OnResponseData(EventResponseData e)
        {
            // The numeric answer code is sent as decimal text plus a carriage return. For example,
            // an answer whose value is 2 is sent as "2\r".
            WriteData(((int)e.Answer).ToString() + "\r");
        }

        protected override void RequestMeasurement()
        {
            _logger.Trace("BluetoothClassicDevice RequestMeasurement");
            WriteData("00\r");

        }
    }
}
