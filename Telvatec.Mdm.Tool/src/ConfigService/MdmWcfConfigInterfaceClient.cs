namespace Telvatec.Mdm.Tool.ConfigService {
    using System.Runtime.Serialization;
    using System.ServiceModel;
    
    
    /// <summary>
    /// Proxy of the service's Telvatec.Mdm.Interface.DeviceWcfBase: same contract name, namespace
    /// and members.
    /// </summary>
    [DataContract(Name="DeviceWcfBase", Namespace="http://Telvatec.Mdm")]
    public class DeviceWcfBase {
        
        /// <summary>
        /// The property names are the names on the wire; renaming one breaks the match with the
        /// service, and a member the service does not send stays at its default.
        /// </summary>
        [DataMember]
        public string Name { get; set; }
        
        [DataMember]
        public string DeviceType { get; set; }
        
        [DataMember]
        public string SerialNumber { get; set; }
        
        [DataMember]
        public bool IsActive { get; set; }
        
        [DataMember]
        public string InputId { get; set; }
        
        /// <summary>
        /// The spelling "Catagory" is part of the contract and must match the service.
        /// </summary>
        [DataMember]
        public DeviceCatagoryEnum DeviceCatagory { get; set; }
    }
    
    /// <summary>
    /// Enum members are matched by name; a member the service sends that is missing here makes the
    /// whole message fail to deserialize.
    /// </summary>
    [DataContract(Name="DeviceCatagoryEnum", Namespace="http://Telvatec.Mdm")]
    public enum DeviceCatagoryEnum {
        
        [EnumMember]
        MeasurementDevice,
        
        [EnumMember]
        ComPortDevice,
        
        [EnumMember]
        RequestDevice,
        
        [EnumMember]
        Scanner,
    }
    
    /// <summary>
    /// Name and namespace must match the service's fault detail, or the detail cannot be read.
    /// </summary>
    [DataContract(Name="InvalidIdDetail", Namespace="http://Telvatec.Mdm")]
    public class InvalidIdDetail {
        
        [DataMember]
        public string Id { get; set; }
    }
    
    [DataContract(Name="InvalidSerialNumberDetail", Namespace="http://Telvatec.Mdm")]
    public class InvalidSerialNumberDetail {
        
        [DataMember]
        public string Id { get; set; }
        
        /// <summary>
        /// "Serialnumber" with a small n is the wire name and must stay as it is.
        /// </summary>
        [DataMember]
        public string Serialnumber { get; set; }
    }
    
    [DataContract(Name="InvalidConfigParameterDetail", Namespace="http://Telvatec.Mdm")]
    public class InvalidConfigParameterDetail {
        
        [DataMember]
        public string Id { get; set; }
        
        [DataMember]
        public string Serialnumber { get; set; }
        
        [DataMember]
        public string Parameter { get; set; }
    }
    
    [DataContract(Name="InvalidValueDetail", Namespace="http://Telvatec.Mdm")]
    public class InvalidValueDetail {
        
        [DataMember]
        public string Id { get; set; }
        
        [DataMember]
        public string Serialnumber { get; set; }
        
        [DataMember]
        public string Parameter { get; set; }
        
        [DataMember]
        public string[] Value { get; set; }
    }
    
    [DataContract(Name="InvalidLicenseDetail", Namespace="http://Telvatec.Mdm")]
    public class InvalidLicenseDetail {
        
        [DataMember]
        public InvalidLicenseExceptionLimitEnum Limit { get; set; }
    }
    
    /// <summary>
    /// The service's nested enum Telvatec.Mdm.Interface.InvalidLicenseException.LimitEnum, which
    /// carries no contract attribute of its own, so its name and namespace are the defaults.
    /// </summary>
    [DataContract(Name="InvalidLicenseException.LimitEnum", Namespace="http://schemas.datacontract.org/2004/07/Telvatec.Mdm.Interface")]
    public enum InvalidLicenseExceptionLimitEnum {
        
        /// <summary>
        /// Matched by member name with the service's enum, so new service members must be added
        /// here as well.
        /// </summary>
        [EnumMember]
        None,
        
        [EnumMember]
        Inputs,
        
        [EnumMember]
        Devices,
        
        [EnumMember]
        Outputs,
    }
    
    /// <summary>
    /// Duplex client of the config service; the endpoint comes from the App.config by name.
    /// </summary>
    public partial class MdmWcfConfigInterfaceClient : DuplexClientBase<MdmWcfConfigInterface>, MdmWcfConfigInterface {
        
        /// <summary>
        /// The service's callbacks are delivered to callbackInstance; endpointConfigurationName
        /// must name a client endpoint in the configuration.
        /// </summary>
        public MdmWcfConfigInterfaceClient(InstanceContext callbackInstance, string endpointConfigurationName) : 
                base(callbackInstance, endpointConfigurationName) {
        }
        
        public string[] GetMainConfigParameter(string parameter) {
            // Each call blocks until the service answers; after a fault the channel can no longer
            // be used, and a new client is needed.
            return base.Channel.GetMainConfigParameter(parameter);
        }
        
        public string[] GetInputConfigParameter(string inputId, string parameter) {
            return base.Channel.GetInputConfigParameter(inputId, parameter);
        }
        
        public string[] GetOutputConfigParameter(string outputId, string parameter) {
            return base.Channel.GetOutputConfigParameter(outputId, parameter);
        }
        
        public string[] GetDeviceConfigParameter(string inputId, string serialNumber, string parameter) {
            return base.Channel.GetDeviceConfigParameter(inputId, serialNumber, parameter);
        }
        
        public void SetMainConfigParameter(string parameter, string[] value) {
            base.Channel.SetMainConfigParameter(parameter, value);
        }
        
        public void SetInputConfigParameter(string inputId, string parameter, string[] value) {
            base.Channel.SetInputConfigParameter(inputId, parameter, value);
        }
        
        public void SetOutputConfigParameter(string outputId, string parameter, string[] value) {
            base.Channel.SetOutputConfigParameter(outputId, parameter, value);
        }
        
        public void SetDeviceConfigParameter(string inputId, string serialNumber, string parameter, string[] value) {
            base.Channel.SetDeviceConfigParameter(inputId, serialNumber, parameter, value);
        }
        
        public DeviceWcfBase[] GetDeviceList(string inputId, string parameter) {
            return base.Channel.GetDeviceList(inputId, parameter);
        }
        
        public DeviceWcfBase[] GetDevices() {
            return base.Channel.GetDevices();
        }
        
        public bool SubscribeConfigCallback() {
            return base.Channel.SubscribeConfigCallback();
        }
        
        public void UnsubscribeConfigCallback() {
            base.Channel.UnsubscribeConfigCallback();
        }
    }
}
