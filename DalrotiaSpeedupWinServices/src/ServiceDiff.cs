/*
 * Pairs a service's current state from ServiceBase with its previous status and start type.
 * GetOldState rebuilds that previous state as a plain ServiceBase, which Profile collects for
 * RestoreFile.
 */
using System.ServiceProcess;
using Dalrotia.Speedup.Common;

namespace Dalrotia.Speedup.WinServices
{
    class ServiceDiff : ServiceBase, IServiceDiff
    {
        public ServiceControllerStatus OldStatus
        {
            get;
            set;
        }

        public ServiceStartupType OldStartType
        {
            get;
            set;
        }

        public IServiceBase GetOldState()
        {
            return new ServiceBase()
            {
                Name = this.Name,
                Status = this.OldStatus,
                StartType = this.OldStartType
            };
        }

    }
}
