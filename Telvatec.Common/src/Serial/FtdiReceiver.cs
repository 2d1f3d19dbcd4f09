using System.Linq;
using FTD2XX_NET;

namespace Telvatec.Common.Serial
{
    /// <summary>
    /// Lists the FTDI USB serial adapters plugged into the machine through the FTDI driver.
    /// </summary>
    public class FtdiReceiver
    {
        /// <summary>
        /// One adapter as the driver lists it; the serial number opens it, the description tells
        /// which device sits behind it.
        /// </summary>
        public struct FTDIDevice
        {
            // Data
            public string FTDISerialNumber;
            public string FTDIId;
            public string FTDILocId;
            public string FTDIftHandle;
            public string FTDIType;
            public string FTDIDescription;
            public string FTDIFlags;
        }

        public static int GetNumberOfFtdiDevices()
        {
            uint count = 0;
            new FTDI().GetNumberOfDevices(ref count);
            return (int)count;
        }

        public static FTDIDevice[] GetFtdiDevices()
        {
            FTDI ftdi = new FTDI();
            uint count = 0;
            ftdi.GetNumberOfDevices(ref count);
            FTDI.FT_DEVICE_INFO_NODE[] nodes = new FTDI.FT_DEVICE_INFO_NODE[count];
            if (ftdi.GetDeviceList(nodes) != FTDI.FT_STATUS.FT_OK)
            {
                return new FTDIDevice[0];
            }
            // An adapter unplugged between the two calls leaves its entry empty.
            return nodes.Where(node => node != null).Select(node => new FTDIDevice
            {
                FTDISerialNumber = node.SerialNumber,
                FTDIId = node.ID.ToString(),
                FTDILocId = node.LocId.ToString(),
                FTDIftHandle = node.ftHandle.ToString(),
                FTDIType = node.Type.ToString(),
                FTDIDescription = node.Description,
                FTDIFlags = node.Flags.ToString()
            }).ToArray();
        }
    }
}
