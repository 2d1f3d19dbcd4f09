using System.Runtime.Serialization;
using System.ServiceModel;


namespace Telvatec.Mdm.Service
{
    /// <summary>
    /// The name on the wire is "LedStatus", so renaming the enum does not change the contract. The
    /// numeric values must stay fixed.
    /// </summary>
    [DataContract(Name = "LedStatus")]
    public enum LedStatusEnum
    {
        [EnumMember]
        NONE = 0,
        [EnumMember]
        GREEN = 1,
        [EnumMember]
        RED = 2,
        [EnumMember]
        REDGREEN = 3
    }

    // NOTE: If you change the interface name "MdmWcfConfigCallback" here, you must also update the reference to "MdmWcfConfigCallback" in App.config.
    public interface MdmWcfConfigCallback {
        /// <summary>
        /// These operations are one-way, so the service does not wait for a reply from a client.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnBaseUpdate(string id, string parameter, string[] value);
        
        [OperationContract(IsOneWay = true)]
        void OnDeviceUpdate(string inputID, string serialNumber, string parameter, string[] value);

        [OperationContract(IsOneWay = true)]
        void OnNewMeasure( string inputID, string serialnumber, string measuredata);

        /// <summary>
        /// Lets the service send traffic to a client so that its session stays open between
        /// updates.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void KeepAlive();

    }
}
