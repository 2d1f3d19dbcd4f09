namespace Telvatec.Mdm.Tool.ConfigService {
    using System.Xml.Serialization;
    using System;
    using System.ServiceModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://Telvatec.Mdm", ConfigurationName="ConfigService.MdmWcfConfigInterface", CallbackContract=typeof(MdmWcfConfigInterfaceCallback))]
    public interface MdmWcfConfigInterface {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Telvatec.Mdm/MdmWcfConfigInterface/GetMainConfigParameter", ReplyAction="http://Telvatec.Mdm/MdmWcfConfigInterface/GetMainConfigParameterResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidConfigParameterDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/GetMainConfigParameterInvalidConfigParame" +
            "terDetailFault", Name="InvalidConfigParameterDetail")]
        string[] GetMainConfigParameter(string parameter) ;
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Telvatec.Mdm/MdmWcfConfigInterface/GetInputConfigParameter", ReplyAction="http://Telvatec.Mdm/MdmWcfConfigInterface/GetInputConfigParameterResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidIdDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/GetInputConfigParameterInvalidIdDetailFa" +
            "ult", Name="InvalidIdDetail")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidConfigParameterDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/GetInputConfigParameterInvalidConfigParam" +
            "eterDetailFault", Name="InvalidConfigParameterDetail")]
        string[] GetInputConfigParameter(string inputId, string parameter) ;
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Telvatec.Mdm/MdmWcfConfigInterface/GetOutputConfigParameter", ReplyAction="http://Telvatec.Mdm/MdmWcfConfigInterface/GetOutputConfigParameterResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidIdDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/GetOutputConfigParameterInvalidIdDetai" +
            "lFault", Name="InvalidIdDetail")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidConfigParameterDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/GetOutputConfigParameterInvalidConfigPara" +
            "meterDetailFault", Name="InvalidConfigParameterDetail")]
        string[] GetOutputConfigParameter(string outputId, string parameter) ;
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Telvatec.Mdm/MdmWcfConfigInterface/GetDeviceConfigParameter", ReplyAction="http://Telvatec.Mdm/MdmWcfConfigInterface/GetDeviceConfigParameterResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidIdDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/GetDeviceConfigParameterInvalidIdDetai" +
            "lFault", Name="InvalidIdDetail")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidSerialNumberDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/GetDeviceConfigParameterInvalidSerialNumber" +
            "DetailFault", Name="InvalidSerialNumberDetail")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidConfigParameterDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/GetDeviceConfigParameterInvalidConfi" +
            "gParameterDetailFault", Name="InvalidConfigParameterDetail")]
        string[] GetDeviceConfigParameter(string inputId, string serialNumber, string parameter) ;
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Telvatec.Mdm/MdmWcfConfigInterface/SetMainConfigParameter", ReplyAction="http://Telvatec.Mdm/MdmWcfConfigInterface/SetMainConfigParameterResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidConfigParameterDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/SetMainConfigParameterInvalidConfigPara" +
            "meterDetailFault", Name="InvalidConfigParameterDetail")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidValueDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/SetMainConfigParameterInvalidValueDetail" +
            "Fault", Name="InvalidValueDetail")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidLicenseDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/SetMainConfigParameterInvalidLicen" +
            "seDetailFault", Name="InvalidLicenseDetail")]
        void SetMainConfigParameter(string parameter, string[] value) ;
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Telvatec.Mdm/MdmWcfConfigInterface/SetInputConfigParameter", ReplyAction="http://Telvatec.Mdm/MdmWcfConfigInterface/SetInputConfigParameterResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidIdDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/SetInputConfigParameterInvalidIdDetailFaul" +
            "t", Name="InvalidIdDetail")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidConfigParameterDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/SetInputConfigParameterInvalidConfigPa" +
            "rameterDetailFault", Name="InvalidConfigParameterDetail")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidValueDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/SetInputConfigParameterInvalidValueD" +
            "etailFault", Name="InvalidValueDetail")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidLicenseDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/SetInputConfigParameterInvalidLicenseD" +
            "etailFault", Name="InvalidLicenseDetail")]
        void SetInputConfigParameter(string inputId, string parameter, string[] value) ;
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Telvatec.Mdm/MdmWcfConfigInterface/SetOutputConfigParameter", ReplyAction="http://Telvatec.Mdm/MdmWcfConfigInterface/SetOutputConfigParameterResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidIdDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/SetOutputConfigParameterInvalidIdDeta" +
            "ilFault", Name="InvalidIdDetail")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidConfigParameterDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/SetOutputConfigParameterInvalidCo" +
            "nfigParameterDetailFault", Name="InvalidConfigParameterDetail")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidValueDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/SetOutputConfigParameterInvalidVal" +
            "ueDetailFault", Name="InvalidValueDetail")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidLicenseDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/SetOutputConfigParameterInvalid" +
            "LicenseDetailFault", Name="InvalidLicenseDetail")]
        void SetOutputConfigParameter(string outputId, string parameter, string[] value) ;
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Telvatec.Mdm/MdmWcfConfigInterface/SetDeviceConfigParameter", ReplyAction="http://Telvatec.Mdm/MdmWcfConfigInterface/SetDeviceConfigParameterResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidIdDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/SetDeviceConfigParameterInvalidIdDeta" +
            "ilFault", Name="InvalidIdDetail")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidSerialNumberDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/SetDeviceConfigParameterInvalidSer" +
            "ialNumberDetailFault", Name="InvalidSerialNumberDetail")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidConfigParameterDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/SetDeviceConfigParameterInvalidC" +
            "onfigParameterDetailFault", Name="InvalidConfigParameterDetail")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidValueDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/SetDeviceConfigParameterInvalidVa" +
            "lueDetailFault", Name="InvalidValueDetail")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidLicenseDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/SetDeviceConfigParameterInvalidLice" +
            "nseDetailFault", Name="InvalidLicenseDetail")]
        void SetDeviceConfigParameter(string inputId, string serialNumber, string parameter, string[] value) ;
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Telvatec.Mdm/MdmWcfConfigInterface/GetDeviceList", ReplyAction="http://Telvatec.Mdm/MdmWcfConfigInterface/GetDeviceListResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidIdDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/GetDeviceListInvalidIdDetailFault", Name="InvalidIdDetail")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidConfigParameterDetail), Action="http://Telvatec.Mdm/MdmWcfConfigInterface/GetDeviceListInvalidConfigParam" +
            "eterDetailFault", Name="InvalidConfigParameterDetail")]
        DeviceWcfBase[] GetDeviceList(string inputId, string parameter) ;
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Telvatec.Mdm/MdmWcfConfigInterface/GetDevices", ReplyAction="http://Telvatec.Mdm/MdmWcfConfigInterface/GetDevicesResponse")]
        DeviceWcfBase[] GetDevices() ;
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Telvatec.Mdm/MdmWcfConfigInterface/SubscribeConfigCallback", ReplyAction="http://Telvatec.Mdm/MdmWcfConfigInterface/SubscribeConfigCallbackResponse")]
        bool SubscribeConfigCallback() ;
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://Telvatec.Mdm/MdmWcfConfigInterface/UnsubscribeConfigCallback")]
        void UnsubscribeConfigCallback() ;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface MdmWcfConfigInterfaceCallback {
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://Telvatec.Mdm/MdmWcfConfigInterface/OnBaseUpdate")]
        void OnBaseUpdate(string id, string parameter, string[] value) ;
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://Telvatec.Mdm/MdmWcfConfigInterface/OnDeviceUpdate")]
        void OnDeviceUpdate(string inputID, string serialNumber, string parameter, string[] value) ;
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://Telvatec.Mdm/MdmWcfConfigInterface/OnNewMeasure")]
        void OnNewMeasure(string inputID, string serialnumber, string measuredata) ;
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://Telvatec.Mdm/MdmWcfConfigInterface/KeepAlive")]
        void KeepAlive() ;
    }
}
