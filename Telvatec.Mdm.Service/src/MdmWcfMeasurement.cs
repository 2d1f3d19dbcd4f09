/*
 * Declares the duplex WCF contract for measurement traffic: clients request measurements, answer
 * them or send manual input, keyed by serial number or a list of inputs, and the service pushes
 * results and keep-alives through MdmWcfMeasurementCallback.
 */
using System.ServiceModel;
using System.Diagnostics.Contracts;
using Telvatec.Mdm.Interface;
using System.ServiceModel.Description;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Telvatec.Mdm.Service
{
    /// <summary>
    /// WCF Callback interface for the client
    /// </summary>
    public interface MdmWcfMeasurementCallback
    {
        /// <summary>
        /// Both callbacks are one-way, so the service does not wait for a client reply when it
        /// pushes.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnNewMeasure(string inputID, string serialnumber, string measuredata);

        [OperationContract(IsOneWay = true)]
        void KeepAlive();
    }

    /// <summary>
    /// WCF communication interface
    /// </summary>
    [ServiceContract(Namespace = "http://Telvatec.Mdm", CallbackContract = typeof(MdmWcfMeasurementCallback))]
    public interface MdmWcfMeasurementInterface
    {
        [OperationContract]
        void ResponseToMeasurement(string serialNumber, LedStatusEnum answer);

        [OperationContract]
        void RequestMeasurement(string serialNumber, LedStatusEnum request);

        [OperationContract]
        void RequestMeasurements(string[] inputs, LedStatusEnum request);

        [OperationContract]
        void SendManualInput(string[] inputs, string parameter);

        [OperationContract]
        void ShutDownTransmitter(string serialNumber);

        /// <summary>
        /// Unlike the config subscription, this one identifies the client by name.
        /// </summary>
        [OperationContract]
        bool SubscribeMeasurementCallback(string clientName);

        /// <summary>
        /// This call is one-way, so no failure is reported back to the caller.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void UnsubscribeMeasurementCallback();

    }

}
