using System;

namespace Telvatec.Mdm.Tool.DataModel
{
    /// <summary>
    /// Thrown when a value is asked of the service while the tool is not connected to it.
    /// </summary>
    public class DisconnectedMdmServiceException : Exception
    {
        public DisconnectedMdmServiceException()
            : base("Not connected to the MDM service")
        {
        }
    }
}
