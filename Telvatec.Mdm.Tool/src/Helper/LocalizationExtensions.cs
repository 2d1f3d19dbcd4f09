using WPFLocalizeExtension.Extensions;

namespace Telvatec.Mdm.Tool
{
    public static class LocalizationExtensions
    {
        /// <summary>
        /// "MdmTool:Resources:Type".GetLocalizedValue&lt;string&gt;() is
        /// LocExtension.GetLocalizedValue&lt;string&gt;("MdmTool:Resources:Type").
        /// </summary>
        public static T GetLocalizedValue<T>(this string key)
        {
            // No fallback is added here; a key missing from the dictionaries gives whatever
            // LocExtension returns for it.
            return LocExtension.GetLocalizedValue<T>(key);
        }
    }
}
