using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Telvatec.Common.Logging;

namespace Telvatec.Mdm
{
    /// <summary>
    /// The licence check of the plug-ins. No licence can be issued or verified here, so every
    /// plug-in is refused. The registration key identifies this machine.
    /// </summary>
    public class LicenseChecker
    {
        private static Logger _logger = LogManager.GetLogger();

        public void LoadLicense()
        {
            _logger.Info("No licence can be loaded or verified here: plug-ins are refused.");
        }

        public bool IsLicensed(Assembly assembly)
        {
            _logger.Warn("Plug-in {0} refused: no valid licence.", assembly.GetName().Name);
            return false;
        }

        /// <summary>
        /// A key computed from the machine name, processor count, the MAC addresses of the network
        /// cards and the version: 5 groups of 5 hex digits, the same on every call.
        /// </summary>
        public string GetRegistrationKeyFromMachine(Version version)
        {
            string macs = string.Join(",", NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(m => m.Length > 0 && m.Trim('0').Length > 0)
                .OrderBy(m => m, StringComparer.Ordinal));
            string machine = Environment.MachineName + "|" + Environment.ProcessorCount + "|" + macs + "|" + version;
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(machine));
            }
            string hex = BitConverter.ToString(hash).Replace("-", "").Substring(0, 25);
            return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 5, 5)));
        }
    }
}
