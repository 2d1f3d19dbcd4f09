/*
 * Declares the duplex WCF contract through which clients read and write configuration values at
 * four scopes: main, per input, per output and per device (input id plus serial number). It also
 * lists devices and lets clients subscribe to callbacks. Every value travels as a string array, so
 * a parameter with several values needs no separate operation. Each operation declares the typed
 * faults it may send back, which lets a client catch FaultException<T> for a bad id, serial
 * number, parameter name, value or license rather than a generic fault. Because the contract names
 * a callback contract, it needs a duplex-capable binding, and clients must implement
 * MdmWcfConfigCallback.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Telvatec.Mdm.Interface;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Diagnostics.Contracts;

namespace Telvatec.Mdm.Service
{
    /// <summary>
    /// WCF communication interface
    /// </summary>
    [ServiceContract(Namespace = "http://Telvatec.Mdm", CallbackContract = typeof(MdmWcfConfigCallback))]
    public interface MdmWcfConfigInterface
    {
        /////////////////////////////////////////////////////////////////
        /// 
        /// Get configuration
        /// 
        /// /////////////////////////////////////////////////////////////	

        [OperationContract]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidConfigParameterDetail))]
        string[] GetMainConfigParameter(string parameter);

        /// <summary>
        /// Also declares InvalidIdDetail, so a caller can tell an unknown input id apart from an
        /// unknown parameter name.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidIdDetail))]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidConfigParameterDetail))]
        string[] GetInputConfigParameter(string inputId, string parameter);

        /// <summary>
        /// Has the same shape and faults as the input read, but is addressed by output id.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidIdDetail))]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidConfigParameterDetail))]

        string[] GetOutputConfigParameter(string outputId, string parameter);

        /// <summary>
        /// A device is addressed by both its input id and its serial number, so each part of that
        /// address has its own fault type.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidIdDetail))]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidSerialNumberDetail))]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidConfigParameterDetail))]
        string[] GetDeviceConfigParameter(string inputId, string serialNumber, string parameter);

        /////////////////////////////////////////////////////////////////
        /// 
        /// Set configuration
        /// 
        /// /////////////////////////////////////////////////////////////	

        [OperationContract]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidConfigParameterDetail))]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidValueDetail))]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidLicenseDetail))]
        void SetMainConfigParameter(string parameter, string[] value);

        /// <summary>
        /// InvalidValueDetail and InvalidLicenseDetail are declared on every set operation and on
        /// no get, so only a rejected write can report a value or license problem.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidIdDetail))]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidConfigParameterDetail))]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidValueDetail))]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidLicenseDetail))]
        void SetInputConfigParameter(string inputId, string parameter, string[] value);

        /// <summary>
        /// Mirrors SetInputConfigParameter, addressed by output id.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidIdDetail))]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidConfigParameterDetail))]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidValueDetail))]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidLicenseDetail))]
        void SetOutputConfigParameter(string outputId, string parameter, string[] value);

        /// <summary>
        /// This is the only operation that declares all five fault types, because it combines the
        /// device address of the get with the value and license checks of the set.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidIdDetail))]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidSerialNumberDetail))]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidConfigParameterDetail))]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidValueDetail))]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidLicenseDetail))]
        void SetDeviceConfigParameter(string inputId, string serialNumber, string parameter, string[] value);

        /// <summary>
        /// Takes an input id and a parameter name, both of which can fault, whereas GetDevices
        /// takes no arguments and declares no faults.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidIdDetail))]
        [FaultContract(typeof(Telvatec.Mdm.Service.FaultDetails.InvalidConfigParameterDetail))]
        IList<DeviceWcfBase> GetDeviceList(string inputId, string parameter);

        /// <summary>
        /// With no fault contract, any service-side exception reaches the client as an untyped
        /// fault.
        /// </summary>
        [OperationContract]
        IList<DeviceWcfBase> GetDevices();


        /////////////////////////////////////////////////////////////////
        /// 
        /// Subscribe to config callback service
        /// 
        /// /////////////////////////////////////////////////////////////	
        [OperationContract]
        bool SubscribeConfigCallback();

        /// <summary>
        /// This call is one-way, so the client neither waits for a reply nor learns of a failure,
        /// unlike SubscribeConfigCallback, which returns a bool.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void UnsubscribeConfigCallback();
    }

 }
