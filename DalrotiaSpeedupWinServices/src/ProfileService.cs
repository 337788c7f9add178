/*
 * Builds a profile's entry for one definition-file service: the wanted state is always stopped and
 * disabled, and the owning Profile is kept so WinService.Apply can ask it whether this service may
 * be stopped.
 */
using System.ServiceProcess;

namespace Dalrotia.Speedup.WinServices
{
    /// <summary>
    /// A service that a profile turns off: stopped and disabled.
    /// </summary>
    class ProfileService : ProfileServiceBase, IProfileService
    {
        public Profile Profile
        {
            get;
            private set;
        }

        public static ProfileService FromDefinition(string name, Profile profile)
        {
            return new ProfileService()
            {
                Name = name,
                Status = ServiceControllerStatus.Stopped,
                StartType = ServiceStartupType.Disabled,
                Profile = profile
            };
        }
    }
}
