/*
 * Stores the service-to-registry-value map filled from the profile table and answers whether a
 * given profile may stop a given service. The answer comes from a DWORD under that profile's key
 * in HKLM, chosen by the value name the map gives for the service.
 */
using Dalrotia.Speedup.Common;
using Microsoft.Win32;
using System.Collections.Generic;

namespace Dalrotia.Speedup.WinServices
{
    public class RegistryServiceSettings : IServiceSettingsManager, IServiceSettings
    {
        /// <summary>
        /// Filled by the parser's LoadSettings, whose map is keyed case-insensitively by service
        /// name.
        /// </summary>
        public Dictionary<string, string> ServiceRegValues
        {
            get;
            set;
        }

        /// <summary>
        /// Every missing setting, key or value, or a non-DWORD value, permits stopping; only a
        /// DWORD other than 1 forbids it.
        /// </summary>
        private bool canStop(string profileName, string ServiceName)
        {
            if (ServiceRegValues == null)
            {
                Log.Dbg(Log.LogLevel.ERROR, "canStop failed - no registry keys");
                return true;
            }
            string value;
            if (!ServiceRegValues.TryGetValue(ServiceName, out value))
            {
                Log.Dbg(Log.LogLevel.XDEBUG_Windows, "canStop - service not found:" + ServiceName);
                return true;
            }

            // The table's registry column names a value under this profile's key in HKLM, e.g.
            // Power Profiles\<profile>\<value>.
            string sKey = "Software\\Dalrotia\\Speedup\\Power Profiles\\" + profileName;
            string look = sKey + "\\" + value;
            Log.Dbg(Log.LogLevel.XDEBUG_Windows, "canStop - lookup value: " + look);
            using RegistryKey key = Registry.LocalMachine.OpenSubKey(sKey);
            if (key == null)
            {
                Log.Dbg(Log.LogLevel.XDEBUG_Windows, "canStop - key not found: " + sKey);
                return true;
            }
            var result = key.GetValue(value);
            if (result == null)
            {
                Log.Dbg(Log.LogLevel.XDEBUG_Windows, "canStop - value not found: " + look);
                return true;
            }

            Log.Dbg(Log.LogLevel.XDEBUG_Windows, "canStop - value found: " + look + ": " + key.GetValue(value));
            if (key.GetValueKind(value) != RegistryValueKind.DWord)
            {
                Log.Dbg(Log.LogLevel.ERROR, "canStop failed - wrong calue type: " + look + ": " + key.GetValueKind(value));
                return true;
            }
            // A DWORD is returned as an Int32, so the cast holds; e.g. 1 gives true and 0 gives
            // false.
            return ((int)(key.GetValue(value)) == 1);
        }

        /// <summary>
        /// Public entry point that adds a log line with the result.
        /// </summary>
        public bool CanStopService(string profileName, string ServiceName)
        {
            var ret = canStop(profileName, ServiceName);
            Log.Dbg(Log.LogLevel.DEBUG_Windows, "CanStopService " + profileName + @"\" + ServiceName + " = " + ret);
            return ret;
        }
    }
}
