using Telvatec.Common.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceModel;

namespace Telvatec.Mdm.Service
{
    /// <summary>
    /// Scanner for PlugIns
    /// </summary>
    public sealed class MdmPlugInScanner : MarshalByRefObject
    {
        /// <summary>
        /// Logger
        /// </summary>
        private static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// Scansn specified Directory for Files 
        /// </summary>
        /// <param name="strPath">Directory to Scan, if not given the current directory</param>
        /// <param name="pluginType">Class Type of Plugin to scan for</param>
        /// <returns>List of Dlls that are PlugIns</returns>
        public static List<string> Scan(string strPath = null, Type pluginType = null)
        {
            _logger.Trace("MdmPlugInScanner Scan");

            // Plug-in assemblies are loaded in a separate AppDomain so they can be unloaded again
            // after the scan; assemblies cannot be unloaded from the running domain.
            var setup = new AppDomainSetup();
            setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
            setup.ApplicationName = "MDM_SEARCH";

            var appDomain = AppDomain.CreateDomain(
                "MDM_SEARCH",
                AppDomain.CurrentDomain.Evidence,
                setup);

            if (string.IsNullOrWhiteSpace(strPath))
            {
                strPath = AppDomain.CurrentDomain.BaseDirectory;
            }

            // The scanner derives from MarshalByRefObject, so this returns a proxy and
            // ScanInternal runs inside the new domain; only the list of file names crosses back.
            try
            {
                var scanner = appDomain.CreateInstanceAndUnwrap(
                    Assembly.GetExecutingAssembly().FullName,
                    "Telvatec.Mdm.Service.MdmPlugInScanner") as MdmPlugInScanner;

                return scanner.ScanInternal(strPath, pluginType);
            }
            finally
            {
                // Unloading releases every assembly loaded during the scan, also when
                // ScanInternal throws.
                AppDomain.Unload(appDomain);
            }
        }

        /// <summary>
        /// Scansn specified Directory for Files 
        /// </summary>
        /// <param name="strPath">Directory to Scan, if not given the current directory</param>
        /// <param name="pluginType">Class Type of Plugin to scan for</param>
        /// <returns>List of Dlls that are PlugIns</returns>
        internal List<string> ScanInternal(string strPath, Type pluginType)
        {
            _logger.Trace("MdmPlugInScanner ScanInternal(Path: {0}, Type: {1})", strPath, pluginType);

            var assemblies = new List<string>();

            Assembly assembly;
            // Searches subfolders too, so a DLL found twice in different folders is listed by each
            // path.
            var files = Directory.GetFiles(strPath, "*.dll", SearchOption.AllDirectories);
            // Runs in the scan domain, so the license is loaded into that domain's own Database
            // instance.
            Database.Instance.LicenseChecker.LoadLicense();
            foreach (var file in files)
            {
                try
                {
                    assembly = Assembly.LoadFile(file);

                    var types = assembly.GetTypes();

                    foreach (var type in types)
                    {
                        // A file is added once, for its first matching licensed type;
                        // pluginType must not be null.
                        if (pluginType.IsAssignableFrom(type) && Database.Instance.LicenseChecker.IsLicensed(assembly))
                        {
                            assemblies.Add(file);
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Files that are not loadable assemblies or whose types fail to load are
                    // logged and skipped, the scan continues.
                    _logger.WarningException(e, "Assembly could not be load: {0}", file);
                }
            }
            return assemblies;
        }
    }
}
