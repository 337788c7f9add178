/*
 * Reads and writes a service's registry settings, opening its key afresh on each call. The Start
 * value maps to ServiceStartupType and back. A missing key or value reads as Unknown for the start
 * type and as an empty string for Description or ImagePath, so callers get no null. WinService
 * uses it for its shown details and, on a permanent apply, to change the start type.
 */
using Microsoft.Win32;

namespace Dalrotia.Speedup.WinServices
{
    /// <summary>
    /// Reads and writes a service's configuration in HKLM\SYSTEM\CurrentControlSet\Services\name.
    /// </summary>
    public class ServiceConfigurator : IServiceConfigurator
    {
        const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

        object GetValue(string serviceName, string valueName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + serviceName))
            {
                return key == null ? null : key.GetValue(valueName);
            }
        }

        public ServiceStartupType GetStartType(string serviceName)
        {
            // Start is a DWORD, boxed as int; a missing value or another type makes the cast null
            // and lands on Unknown. Both 0 and 1 read as Boot, while SetStartType writes Boot as
            // 0.
            switch (GetValue(serviceName, "Start") as int?)
            {
                case 0:
                case 1: return ServiceStartupType.Boot;
                case 2: return ServiceStartupType.Auto;
                case 3: return ServiceStartupType.Manual;
                case 4: return ServiceStartupType.Disabled;
                default: return ServiceStartupType.Unknown;
            }
        }

        // Only Boot, Auto, Manual and Disabled have a Start value; other types are left as they are.
        public void SetStartType(string serviceName, ServiceStartupType startType)
        {
            int start;
            switch (startType)
            {
                case ServiceStartupType.Boot: start = 0; break;
                case ServiceStartupType.Auto: start = 2; break;
                case ServiceStartupType.Manual: start = 3; break;
                case ServiceStartupType.Disabled: start = 4; break;
                default: return;
            }
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + serviceName, true))
            {
                key.SetValue("Start", start, RegistryValueKind.DWord);
            }
        }

        public string GetDescription(string serviceName)
        {
            return GetValue(serviceName, "Description") as string ?? "";
        }

        public string GetImagePath(string serviceName)
        {
            return GetValue(serviceName, "ImagePath") as string ?? "";
        }
    }
}
