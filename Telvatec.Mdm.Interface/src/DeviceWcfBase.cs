using System.Runtime.Serialization;

namespace Telvatec.Mdm.Interface
{
    /// <summary>
    /// What kind of device a DeviceWcfBase describes; the configuration tool picks its model by it.
    /// </summary>
    [DataContract(Namespace = "http://Telvatec.Mdm")]
    public enum DeviceCatagoryEnum
    {
        [EnumMember]
        MeasurementDevice,
        [EnumMember]
        ComPortDevice,
        [EnumMember]
        RequestDevice,
        [EnumMember]
        Scanner
    }

    /// <summary>
    /// The device data sent to WCF clients; the service sends plain copies of this class, never
    /// the plug-ins' device objects.
    /// </summary>
    [DataContract(Namespace = "http://Telvatec.Mdm")]
    public class DeviceWcfBase
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string DeviceType { get; set; }

        [DataMember]
        public string SerialNumber { get; protected set; }

        [DataMember]
        public bool IsActive { get; set; }

        [DataMember]
        public string InputId { get; protected set; }

        [DataMember]
        public DeviceCatagoryEnum DeviceCatagory { get; set; }

        /// <summary>
        /// A plain copy of the members above.
        /// </summary>
        internal DeviceWcfBase ToWcf()
        {
            return new DeviceWcfBase
            {
                Name = Name,
                DeviceType = DeviceType,
                SerialNumber = SerialNumber,
                IsActive = IsActive,
                InputId = InputId,
                DeviceCatagory = DeviceCatagory
            };
        }
    }
}
