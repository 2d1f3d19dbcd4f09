using System;

namespace Telvatec.Mdm.Plugins
{
    /// <summary>
    /// Dongle notification. The wrapper passes the native arg2 (the dongle's unique id) first and
    /// the native arg1 (the text) second.
    /// </summary>
    public class DeviceEventArgs : EventArgs
    {
        public DeviceEventArgs(string arg2, string arg1)
        {
            Arg2 = arg2;
            Arg1 = arg1;
        }

        public string Arg1 { get; private set; }

        public string Arg2 { get; private set; }
    }

    /// <summary>
    /// Instrument notification: the instrument's address and the accompanying text.
    /// </summary>
    public class SerialNumberEventArgs : EventArgs
    {
        public SerialNumberEventArgs(string serialNumber, string message)
        {
            SerialNumber = serialNumber;
            Message = message;
        }

        public string SerialNumber { get; private set; }

        public string Message { get; private set; }
    }

    /// <summary>
    /// Data message of an instrument: its address and the received text.
    /// </summary>
    public class MeasurementEventArgs : EventArgs
    {
        public MeasurementEventArgs(string serialNumber, string measurementData)
        {
            SerialNumber = serialNumber;
            MeasurementData = measurementData;
        }

        public string SerialNumber { get; private set; }

        public string MeasurementData { get; private set; }
    }
}
