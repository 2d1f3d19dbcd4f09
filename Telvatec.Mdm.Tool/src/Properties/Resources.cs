using System.Resources;

namespace Telvatec.Mdm.Tool.Properties
{
    /// <summary>
    /// Strongly typed access to Resources.resx (embedded as Telvatec.Mdm.Tool.Properties.Resources,
    /// which WPFLocalizeExtension finds as "MdmTool:Resources:Key").
    /// </summary>
    internal class Resources
    {
        /// <summary>
        /// Built on first use and kept for the process. There is no lock, so two threads reading
        /// first may each build one, and the later assignment replaces the earlier.
        /// </summary>
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    // The base name must match the embedded resource name exactly; if it does not,
                    // every GetString below throws MissingManifestResourceException.
                    resourceMan = new ResourceManager("Telvatec.Mdm.Tool.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Each property looks its key up in the current UI culture on every read, so a language
        /// switch shows on the next get. A key absent from the resx gives null.
        /// </summary>
        internal static string VisibleNameAboutCommand
        {
            get { return ResourceManager.GetString("VisibleNameAboutCommand"); }
        }

        internal static string VisibleNameChangeSettingsPasswordEnabled
        {
            get { return ResourceManager.GetString("VisibleNameChangeSettingsPasswordEnabled"); }
        }

        internal static string VisibleNameCheckForUpdate
        {
            get { return ResourceManager.GetString("VisibleNameCheckForUpdate"); }
        }

        internal static string VisibleNameConfigurateInputDevice
        {
            get { return ResourceManager.GetString("VisibleNameConfigurateInputDevice"); }
        }

        internal static string VisibleNameConnectByMouseDoubleClickEnabled
        {
            get { return ResourceManager.GetString("VisibleNameConnectByMouseDoubleClickEnabled"); }
        }

        internal static string VisibleNameConnectDeviceCommand
        {
            get { return ResourceManager.GetString("VisibleNameConnectDeviceCommand"); }
        }

        internal static string VisibleNameConnectDeviceCommandOutputEnabled
        {
            get { return ResourceManager.GetString("VisibleNameConnectDeviceCommandOutputEnabled"); }
        }

        internal static string VisibleNameExportSettingsCommand
        {
            get { return ResourceManager.GetString("VisibleNameExportSettingsCommand"); }
        }

        internal static string VisibleNameHelpCommand
        {
            get { return ResourceManager.GetString("VisibleNameHelpCommand"); }
        }

        internal static string VisibleNameImportSettingsCommand
        {
            get { return ResourceManager.GetString("VisibleNameImportSettingsCommand"); }
        }

        internal static string VisibleNameLanguageCommand
        {
            get { return ResourceManager.GetString("VisibleNameLanguageCommand"); }
        }

        internal static string VisibleNameNotifyIconCloseApplicationCommandEnabled
        {
            get { return ResourceManager.GetString("VisibleNameNotifyIconCloseApplicationCommandEnabled"); }
        }

        internal static string VisibleNameNotifyIconInputDevicesEnabled
        {
            get { return ResourceManager.GetString("VisibleNameNotifyIconInputDevicesEnabled"); }
        }

        internal static string VisibleNameNotifyIconLanguageEnabled
        {
            get { return ResourceManager.GetString("VisibleNameNotifyIconLanguageEnabled"); }
        }

        internal static string VisibleNameNotifyIconOutputDevicesEnabled
        {
            get { return ResourceManager.GetString("VisibleNameNotifyIconOutputDevicesEnabled"); }
        }

        internal static string VisibleNameNotifyIconShowConfigWindowCommandEnabled
        {
            get { return ResourceManager.GetString("VisibleNameNotifyIconShowConfigWindowCommandEnabled"); }
        }

        internal static string VisibleNameOnlyRequestedMeasurements
        {
            get { return ResourceManager.GetString("VisibleNameOnlyRequestedMeasurements"); }
        }

        internal static string VisibleNameOpenAddDeviceDialog
        {
            get { return ResourceManager.GetString("VisibleNameOpenAddDeviceDialog"); }
        }

        internal static string VisibleNameOpenInputConfigEnabled
        {
            get { return ResourceManager.GetString("VisibleNameOpenInputConfigEnabled"); }
        }

        internal static string VisibleNameOpenOutputConfigEnabled
        {
            get { return ResourceManager.GetString("VisibleNameOpenOutputConfigEnabled"); }
        }

        internal static string VisibleNamePlaySoundOnNewValue
        {
            get { return ResourceManager.GetString("VisibleNamePlaySoundOnNewValue"); }
        }

        internal static string VisibleNameRemoveDeviceCommand
        {
            get { return ResourceManager.GetString("VisibleNameRemoveDeviceCommand"); }
        }

        internal static string VisibleNameRequestCommandEnabled
        {
            get { return ResourceManager.GetString("VisibleNameRequestCommandEnabled"); }
        }

        internal static string VisibleNameSetPresetOutputCommandEnabled
        {
            get { return ResourceManager.GetString("VisibleNameSetPresetOutputCommandEnabled"); }
        }

        internal static string VisibleNameShowLicense
        {
            get { return ResourceManager.GetString("VisibleNameShowLicense"); }
        }

        /// <summary>
        /// The key is spelled with "Inpu". It must match the resx entry letter for letter, so
        /// renaming either one means renaming the other.
        /// </summary>
        internal static string VisibleNameToggleActiveCommandInpuViewEnabled
        {
            get { return ResourceManager.GetString("VisibleNameToggleActiveCommandInpuViewEnabled"); }
        }

        internal static string VisibleNameToggleActiveCommandOutputEnabled
        {
            get { return ResourceManager.GetString("VisibleNameToggleActiveCommandOutputEnabled"); }
        }
    }
}
