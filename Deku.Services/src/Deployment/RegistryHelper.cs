/*
 * Reads single values from a registry hive and view and casts them to the caller's type. Each
 * overload without a view forwards with RegistryView.Default. All public methods share the same
 * open-key-then-read path and differ only in how a null result is handled.
 */
using Microsoft.Win32;

namespace Deku.Services.Deployment
{
    public static class RegistryHelper
    {
        public static T GetValue<T>(RegistryHive registryHive, string subKeyName, string valueName)
        {
            return GetValue<T>(registryHive, RegistryView.Default, subKeyName, valueName);
        }

        /// <summary>
        /// A missing subkey or value yields null. The cast then gives null for a reference-type T
        /// but throws NullReferenceException for a value-type T. A stored value of another type
        /// throws InvalidCastException.
        /// </summary>
        public static T GetValue<T>(RegistryHive registryHive, RegistryView registryView, string subKeyName, string valueName)
        {
            var value = GetRegistryValue(registryHive, registryView, subKeyName, valueName);
            return (T)value;
        }

        public static T GetValueOrDefault<T>(RegistryHive registryHive, string subKeyName, string valueName)
        {
            return GetValueOrDefault<T>(registryHive, RegistryView.Default, subKeyName, valueName);
        }
        
        public static T GetValueOrDefault<T>(RegistryHive registryHive, RegistryView registryView, string subKeyName, string valueName)
        {
            var value = GetRegistryValueOrDefault(registryHive, registryView, subKeyName, valueName);
            // Null becomes default(T), so for int a missing value reads as 0, the same as a stored
            // 0. A type mismatch still throws.
            return value != null ? (T)value : default;
        }

        public static bool TryGetValue<T>(RegistryHive registryHive, string subKeyName, string valueName, out T value)
        {
            return TryGetValue<T>(registryHive, RegistryView.Default, subKeyName, valueName, out value);
        }

        /// <summary>
        /// Use this where absence must be told apart from a default value; only the found case
        /// performs the cast.
        /// </summary>
        public static bool TryGetValue<T>(RegistryHive registryHive, RegistryView registryView, string subKeyName, string valueName, out T value)
        {
            var returnValue = GetRegistryValueOrDefault(registryHive, registryView, subKeyName, valueName);
            if (returnValue != null)
            {
                value = (T)returnValue;
                return true;
            }

            value = default;
            return false;
        }
    
        private static object GetRegistryValue(RegistryHive registryHive, RegistryView registryView, string subKeyName, string valueName)
        {
            // OpenSubKey returns null for a missing subkey, and the null-conditional call turns
            // that into a null value instead of an exception.
            var registryKey = RegistryKey.OpenBaseKey(registryHive, registryView).OpenSubKey(subKeyName);
            var value = registryKey?.GetValue(valueName);
            return value;
        }

        private static object GetRegistryValueOrDefault(RegistryHive registryHive, RegistryView registryView, string subKeyName, string valueName)
        {
            var registryKey = RegistryKey.OpenBaseKey(registryHive, registryView).OpenSubKey(subKeyName);
            var value = registryKey?.GetValue(valueName);
            return value;
        }
    }
}
