/*
 * Data contracts that travel as the detail of typed SOAP faults thrown by the config service, so a
 * client can catch each failure kind on its own and read which id, device serial number, parameter
 * or value was rejected. The service fills Id from the request and the other members from the
 * exception the input or output raised.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using Telvatec.Mdm.Interface;

namespace Telvatec.Mdm.Service
{
    namespace FaultDetails {
        [DataContract(Namespace = "http://Telvatec.Mdm")]
        public class InvalidIdDetail{
            [DataMember]
	        public string Id { get; set; }
        }

        [DataContract(Namespace = "http://Telvatec.Mdm")]
        public class InvalidSerialNumberDetail {
            [DataMember]
            public string Id { get; set; }
            [DataMember]
            public string Serialnumber { get; set; }
        }

        [DataContract(Namespace = "http://Telvatec.Mdm")]
        public class InvalidConfigParameterDetail {
            [DataMember]
            public string Id { get; set; }
            [DataMember]
            public string Serialnumber { get; set; }
            [DataMember]
            public string Parameter { get; set; }
        }

        [DataContract(Namespace = "http://Telvatec.Mdm")]
        public class InvalidValueDetail {
            [DataMember]
            public string Id { get; set; }
            [DataMember]
            public string Serialnumber { get; set; }
            [DataMember]
            public string Parameter { get; set; }
            /// <summary>
            /// Holds the rejected array as the exception reported it, which is not necessarily the
            /// array the caller sent.
            /// </summary>
            [DataMember]
            public string[] Value { get; set; }
        }

        /// <summary>
        /// Names the license limit that was hit, using the enum nested in InvalidLicenseException.
        /// </summary>
        [DataContract(Namespace = "http://Telvatec.Mdm")]
        public class InvalidLicenseDetail {
            [DataMember]
            public InvalidLicenseException.LimitEnum Limit { get; set; }
        }

    }
}
