/*
 * Recursively walks a registry tree and collects a writable handle to every subkey whose name
 * matches the given name, ignoring case.
 */
namespace jSLCore.VSPackageRegistering
{
    using System.Collections.Generic;
    using System.Security;
    using Microsoft.Win32;

    public static class RegistryHelper
    {
        public static IEnumerable<RegistryKey> FindSubKey(this RegistryKey registryKey, string name)
        {
            var subKeys = new List<RegistryKey>(20);
            var names = registryKey.GetSubKeyNames();
            foreach (var subKeyName in names)
            {
                try
                {
                    // This read-only handle serves only for descending further; it is disposed
                    // when the block ends.
                    using (var subKey = registryKey.OpenSubKey(subKeyName))
                    {
                        if (subKeyName.ToUpper() == name.ToUpper())
                        {
                            // A match is opened again with write access and returned to the
                            // caller, which must dispose it; the search does not go below a match.
                            subKeys.Add(registryKey.OpenSubKey(subKeyName, true));
                        }
                        else
                        {
                            subKeys.AddRange(FindSubKey(subKey, name));
                        }
                    }
                }
                catch (SecurityException)
                {
                }
            }
            return subKeys;
        }
    }
}
