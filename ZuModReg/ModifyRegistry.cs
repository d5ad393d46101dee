using System;
using Microsoft.Win32;

namespace ZuModReg
{
    /// <summary>
    /// The program's settings, kept as string values under SOFTWARE\PrideNix of a base key
    /// (the installer helpers and the program use Registry.LocalMachine).
    /// </summary>
    public class ModifyRegistry
    {
        private const string SubKey = @"SOFTWARE\PrideNix";
        private RegistryKey baseKey;

        public ModifyRegistry(RegistryKey baseKey)
        {
            this.baseKey = baseKey;
        }

        /// <summary>
        /// The value, or null when it has never been written.
        /// </summary>
        public string Read(string name)
        {
            using (RegistryKey key = baseKey.OpenSubKey(SubKey))
            {
                return key == null ? null : key.GetValue(name)?.ToString();
            }
        }

        /// <summary>
        /// Null once written, else the exception that stopped the write.
        /// </summary>
        public Exception Write(string name, string value)
        {
            try
            {
                using (RegistryKey key = baseKey.CreateSubKey(SubKey))
                {
                    key.SetValue(name, value);
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }
    }
}
