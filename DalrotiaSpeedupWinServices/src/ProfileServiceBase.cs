/*
 * Turns a restore line back into a plain service state with no profile behind it. Enum.Parse here
 * is case-sensitive, so 'Spooler;Auto;Running' parses but 'spooler;auto;running' throws, as does a
 * line with fewer than three fields.
 */
using System;
using System.ServiceProcess;

namespace Dalrotia.Speedup.WinServices
{
    class ProfileServiceBase : ServiceBase, IProfileServiceBase
    {
        // Reads "Name;StartType;Status", the form ToRestoreString writes.
        public static ProfileServiceBase FromRestoreString(string line)
        {
            string[] strs = line.Split(';');
            return new ProfileServiceBase()
            {
                Name = strs[0],
                StartType = (ServiceStartupType)Enum.Parse(typeof(ServiceStartupType), strs[1]),
                Status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), strs[2])
            };
        }
    }
}
