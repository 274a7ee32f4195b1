// Stand-in for the maker's common library CyviRel.Common (not shipped with these files):
// reading registry values through Microsoft.Win32.Registry (which Mono keeps in files).
using System;
using Microsoft.Win32;

namespace CyviRel.Common
{
    public static class RegistryHelper
    {
        public static readonly RegistryKey HKEY_LOCAL_MACHINE = Registry.LocalMachine;

        /// <summary>Access flags; the names that the parts use, with their Win32 values.</summary>
        [Flags]
        public enum enumRegistryAccessFlags
        {
            eregaccessSystemNative = 0,
            KEY_QUERY_VALUE = 0x0001,
            KEY_WOW64_64KEY = 0x0100,
            KEY_READ = 0x20019,
            READ = KEY_READ,
            RegistryAccessFlags_Read = KEY_READ,
        }

        /// <summary>The value under the key, or null when the key or the value is absent.</summary>
        public static RegValue ReadRegValue(RegistryKey hive, enumRegistryAccessFlags access, string key, string valueName)
        {
            using (RegistryKey subKey = hive.OpenSubKey(key, false))
            {
                object value = subKey?.GetValue(valueName);
                return value == null ? null : new RegValue(value);
            }
        }
    }

    public class RegValue
    {
        private readonly object value;

        public RegValue(object value) { this.value = value; }

        public object GetValue() { return value; }
    }
}
