/*
 * Declares the contracts the profile code is built on. IServiceBase is the shared shape of a
 * service state (name, status, start type), used for live services, saved snapshots, profile
 * entries and differences alike. A profile's Services map is keyed by service name, and
 * IWinService.Apply reads it to bring one live service to its wanted state; the permanent flag
 * decides whether the start type is touched. IProfileManager gives live services and plain
 * snapshots, and GetDifference compares a saved snapshot with the present, each IServiceDiff
 * keeping the earlier state behind GetOldState.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceProcess;
using Dalrotia.Speedup.Common;

namespace Dalrotia.Speedup.WinServices
{
    public enum ServiceStartupType { Auto, Boot, Immutable, Manual, TriggerBased, Disabled, Unknown }

    /// <summary>
    /// The last three parameters match Progress.Update, which shows the service's name and closes
    /// its window at 100.
    /// </summary>
    public delegate void ActivationProgressHandler(IProfileBase sender, int percentage, bool start, IServiceBase service);

    public interface IServiceBase
    {
        string Name { get; }
        ServiceControllerStatus Status { get; }
        ServiceStartupType StartType { get; }
        bool IsDifferent(IServiceBase s, bool permanent);
        string ToRestoreString();
    }

    public interface IServiceDiff : IServiceBase
    {
        IServiceBase GetOldState();
    }

    public interface IProfileServiceBase : IServiceBase { }

    public interface IProfileService : IProfileServiceBase { }

    public interface IWinService : IServiceBase, INotifyPropertyChanged
    {
        string Description { get; }
        string DisplayName { get; }
        string ImagePath { get; }
        string Vendor { get; }
        IWinService ParentService { get; }
        Dictionary<string, IWinService> Dependencies { get; }
        void Update();
        bool HasChanged(bool permanent);
        void Apply(Dictionary<string, IProfileServiceBase> services, bool permanent);
    }

    public interface IWinServiceSetter
    {
        /// <summary>
        /// Set-only: IWinService exposes ParentService read-only, and WinService.Apply applies the
        /// parent's wanted state before starting the service.
        /// </summary>
        IWinService ParentService { set; }
    }

    public interface IProfileBase
    {
        string Name { get; }
        event ActivationProgressHandler ActivationProgress;
    }

    public interface IProfile : IProfileBase
    {
        Dictionary<string, IProfileServiceBase> Services { get; }
        void Activate(bool permanent);
    }

    public interface IActiveProfile : IProfileBase
    {
        bool IsPermanent { get; }
        void Deactivate();
        IServiceBase GetPreviousServiceState(string serviceName);
    }

    public interface IProfileManager
    {
        Dictionary<string, IServiceDiff> GetDifference(Dictionary<string, IServiceBase> pre, bool permanent, Log.LogLevel level = Log.LogLevel.DEBUG_Windows);
        Dictionary<string, IWinService> GetWindowsServices();
        Dictionary<string, IServiceBase> GetWindowsServicesSnapshot();
        IActiveProfile CurrentProfile { get; }
    }

    public interface IServiceSettings
    {
        bool CanStopService(string profileName, string serviceName);
    }

    public interface IServiceSettingsManager : IServiceSettings
    {
        Dictionary<string, string> ServiceRegValues { set; }
    }

    public interface IServiceConfigurator
    {
        ServiceStartupType GetStartType(string serviceName);
        void SetStartType(string serviceName, ServiceStartupType startType);
        string GetDescription(string serviceName);
        string GetImagePath(string serviceName);
    }
}
