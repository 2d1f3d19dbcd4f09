using System;
using Telvatec.Common.Logging;
using Telvatec.Mdm.Tool.DataModel;

namespace Telvatec.Mdm.Tool.ViewModels
{
    /// <summary>
    /// The licence view's model: the registration key the service reads from this computer. It
    /// issues or accepts no key.
    /// </summary>
    public class LicenseViewModel : ViewModelBase
    {
        private static Logger _logger = LogManager.GetLogger();

        public LicenseViewModel()
        {
            DisplayName = "Licence";
            try
            {
                RegistrationKey = Database.Instance.RegistrationKey;
            }
            catch (Exception ex)
            {
                // Disconnected: the view shows no key.
                _logger.WarningException(ex, "Cannot read the registration key");
            }
        }

        public string RegistrationKey { get; private set; }
    }
}
