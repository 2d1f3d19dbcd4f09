using System.Collections.Generic;
using System.Configuration;
using Telvatec.Mdm.Tool.DataModels;

namespace Telvatec.Mdm.Tool.Properties
{
    /// <summary>
    /// The tool's settings. UserLevel is fixed per installation; the others are per user and
    /// written by Save().
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that reads and writes from different threads are
        /// serialized. Every caller shares this one instance.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// A UserLevelEnum name (User, Expert, Manufacturer).
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("User")]
        public string UserLevel
        {
            // Read-only here: application-scoped values come from the application config, and
            // Save() does not write them.
            get { return (string)this["UserLevel"]; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool PasswordProtectionOn
        {
            get { return (bool)this["PasswordProtectionOn"]; }
            set { this["PasswordProtectionOn"] = value; }
        }

        /// <summary>
        /// There is no default value, so this reads as null until a list is assigned and saved.
        /// </summary>
        [UserScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Xml)]
        public List<ProtectionInfo> PasswordProtectionDetailList
        {
            get { return (List<ProtectionInfo>)this["PasswordProtectionDetailList"]; }
            set { this["PasswordProtectionDetailList"] = value; }
        }

        /// <summary>
        /// Compared against the entry in PasswordWindowModel and overwritten by
        /// PasswordChangeSettingsModel, which saves it at once.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("00000")]
        public string PasswordSettings
        {
            get { return (string)this["PasswordSettings"]; }
            set { this["PasswordSettings"] = value; }
        }

        /// <summary>
        /// Culture name of the chosen language; empty for the system's.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Language
        {
            get { return (string)this["Language"]; }
            set { this["Language"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool PlaySoundOnNewValue
        {
            get { return (bool)this["PlaySoundOnNewValue"]; }
            set { this["PlaySoundOnNewValue"] = value; }
        }
    }
}
