// Stand-in for WPFLocalizeExtension's LocExtension (the library is served by no registry): only the
// static lookup the configuration tool calls, written from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;
using WPFLocalizeExtension.Engine;

namespace WPFLocalizeExtension.Extensions
{
    public class LocExtension
    {
        private static readonly Dictionary<string, ResourceManager> _managers = new Dictionary<string, ResourceManager>();

        /// <summary>
        /// Looks up a key of the form "Assembly:Dictionary:Key" in the resources named Dictionary of
        /// that assembly, in LocalizeDictionary's culture. For example
        /// "Telvatec.Common.Language:Language:Error" reads "Error" from the embedded
        /// "Telvatec.Common.Language.Language.resources". Gives default(T) when the key is missing.
        /// </summary>
        public static T GetLocalizedValue<T>(string key)
        {
            string[] parts = key.Split(':');
            if (parts.Length != 3)
            {
                throw new ArgumentException("Key is not of the form Assembly:Dictionary:Key: " + key, "key");
            }
            object value = GetManager(parts[0], parts[1]).GetObject(parts[2], LocalizeDictionary.Instance.Culture);
            return value is T ? (T)value : default(T);
        }

        private static ResourceManager GetManager(string assemblyName, string dictionary)
        {
            lock (_managers)
            {
                string cacheKey = assemblyName + ":" + dictionary;
                ResourceManager manager;
                if (!_managers.TryGetValue(cacheKey, out manager))
                {
                    Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName) ?? Assembly.Load(assemblyName);
                    string resourceName = assembly.GetManifestResourceNames().First(n => n == dictionary + ".resources" || n.EndsWith("." + dictionary + ".resources"));
                    manager = new ResourceManager(resourceName.Substring(0, resourceName.Length - ".resources".Length), assembly);
                    _managers.Add(cacheKey, manager);
                }
                return manager;
            }
        }
    }
}
