/*
 * Exposes a measurement device's serial-port settings as typed properties. Each one maps to a
 * single named parameter: the getter reads it with GetParameter and takes its one value, and the
 * setter writes its text form with SetOneParameter.
 */
using System.Linq;
using Telvatec.Mdm.Tool.ConfigService;
using System;

namespace Telvatec.Mdm.Tool.DataModel
{
    public class ComPortDeviceModel : MeasurementDeviceModel
    {
        public ComPortDeviceModel(DeviceWcfBase deviceBase, MdmWcfConfigInterfaceClient configClient)
            : base(deviceBase, configClient)
        {
        }

        public string Bps
        {
            // Single throws if the parameter holds no value or more than one, so every getter here
            // needs exactly one stored value.
            get { return GetParameter("BaudRate").Single(); }
            set { SetOneParameter("BaudRate", value); }
        }

        public int DataBits
        {
            // Int32.Parse throws FormatException when the stored text is not a whole number.
            get { return Int32.Parse(GetParameter("DataBits").Single()); }
            set { SetOneParameter("DataBits", value.ToString()); }
        }

        public string Parity
        {
            get { return GetParameter("Parity").Single(); }
            set { SetOneParameter("Parity", value); }
        }

        public string StopBits
        {
            get { return GetParameter("StopBits").Single(); }
            set { SetOneParameter("StopBits", value); }
        }

        public bool DtrEnabled
        {
            // Boolean.Parse accepts "True" or "False" in any letter case, which matches the text
            // that bool.ToString produces in the setter.
            get { return Boolean.Parse(GetParameter("DtrEnabled").Single()); }
            set { SetOneParameter("DtrEnabled", value.ToString()); }
        }

        public bool RtsEnabled
        {
            get { return Boolean.Parse(GetParameter("RtsEnabled").Single()); }
            set { SetOneParameter("RtsEnabled", value.ToString()); }
        }

        public string Handshake
        {
            get { return GetParameter("Handshake").Single(); }
            set { SetOneParameter("Handshake", value); }
        }
    }
}
