/*
 * Base of the settings classes: each value lives under a current-user registry key and is read
 * from it on every get and written to it on every set, so nothing needs saving.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace VALMEBEX.Player.UI.Settings
{
    /// <summary>
    /// Keeps settings as string values under a current-user registry key, opening the key afresh on
    /// every read and write so nothing is cached. Typed values pass through the string methods as
    /// invariant-culture text, and writing null deletes the entry, so the next read returns the
    /// default.
    /// </summary>
    public abstract class RegistrySettings
    {
        private readonly string _registryPath;

        protected RegistrySettings(string registryPath)
        {
            _registryPath = registryPath;
        }

        protected string GetString(string name, string defaultValue = null, string registryPath = null)
        {
            // CreateSubKey opens the key or creates it, so reads on a fresh profile still work.
            using (var key = Registry.CurrentUser.CreateSubKey(registryPath ?? _registryPath))
            {
                // A value stored with a non-string registry kind counts as absent.
                return key.GetValue(name) as string ?? defaultValue;
            }
        }

        protected void SetString(string name, string value, string registryPath = null)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(registryPath ?? _registryPath))
            {
                if (value == null)
                {
                    key.DeleteValue(name, false);
                }
                else
                {
                    key.SetValue(name, value);
                }
            }
        }

        protected T? Get<T>(string name, string registryPath = null) where T : struct
        {
            var value = GetString(name, null, registryPath);
            // Invariant culture on both sides makes 50.5 round-trip as "50.5" under any locale.
            return value == null ? (T?)null : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        protected void Set<T>(string name, T? value, string registryPath = null) where T : struct
        {
            SetString(name, value == null ? null : Convert.ToString(value.Value, CultureInfo.InvariantCulture), registryPath);
        }
    }
}
