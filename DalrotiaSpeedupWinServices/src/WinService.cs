/*
 * Wraps one service's ServiceController and the registry configurator, holding its name, status
 * and start type as last read. Update re-reads both and raises PropertyChanged only for a value
 * that moved, so a bound view follows live changes. The state from construction is kept apart, so
 * HasChanged compares with the first reading, not the last Update. Apply carries a profile's
 * wanted state to the machine: it looks the service up by name and lets its profile refuse a stop.
 * It sets the start type only when permanent, applies the parent's wanted state before a start,
 * and then waits up to 30 seconds for the new status.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Dalrotia.Speedup.Common;

namespace Dalrotia.Speedup.WinServices
{
    /// <summary>
    /// A live Windows service: its state comes from the service controller and the registry.
    /// </summary>
    class WinService : ServiceBase, IWinService, IWinServiceSetter
    {
        static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(30);

        readonly ServiceController controller;
        readonly IServiceConfigurator config;
        // The state the service was first read in.
        readonly ServiceBase original;

        public WinService(ServiceController controller, IServiceConfigurator config)
        {
            this.controller = controller;
            this.config = config;
            Name = controller.ServiceName;
            Status = controller.Status;
            StartType = config.GetStartType(Name);
            // Keys ignore case, so 'spooler' and 'Spooler' are one entry.
            Dependencies = new Dictionary<string, IWinService>(StringComparer.InvariantCultureIgnoreCase);
            // A separate object, so the later writes Update makes to Status and StartType leave it
            // as first read.
            original = new ServiceBase() { Name = Name, Status = Status, StartType = StartType };
        }

        public string Description
        {
            get { return config.GetDescription(Name); }
        }

        public string DisplayName
        {
            get { return controller.DisplayName; }
        }

        public string ImagePath
        {
            get { return config.GetImagePath(Name); }
        }

        // The company name in the version info of the program file, empty when it can't be read.
        public string Vendor
        {
            get
            {
                try
                {
                    var path = Environment.ExpandEnvironmentVariables(ImagePath);
                    // Takes the path up to the first .exe, .dll or .sys, skipping an opening
                    // quote: a quoted path followed by arguments, such as "C:\Svc\svc.exe" -k x,
                    // gives C:\Svc\svc.exe. Without a match the group is empty, and any failure
                    // reading the version info falls to the catch.
                    var file = Regex.Match(path, "^\"?([^\"]+?\\.(exe|dll|sys))", RegexOptions.IgnoreCase).Groups[1].Value;
                    return FileVersionInfo.GetVersionInfo(file).CompanyName ?? "";
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        public IWinService ParentService
        {
            get;
            set;
        }

        public Dictionary<string, IWinService> Dependencies
        {
            get;
            private set;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void Update()
        {
            // The controller caches Status until refreshed, so without this the compare below
            // would see the old value.
            controller.Refresh();
            var status = controller.Status;
            var startType = config.GetStartType(Name);
            if (status != Status)
            {
                Status = status;
                OnPropertyChanged("Status");
            }
            if (startType != StartType)
            {
                StartType = startType;
                OnPropertyChanged("StartType");
            }
        }

        void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        public bool HasChanged(bool permanent)
        {
            return IsDifferent(original, permanent);
        }

        /// <summary>
        /// Brings the service to the state listed under its name; the start type only when permanent.
        /// </summary>
        public void Apply(Dictionary<string, IProfileServiceBase> services, bool permanent)
        {
            IProfileServiceBase wanted;
            // A service the profile doesn't list is left alone.
            if (!services.TryGetValue(Name, out wanted))
            {
                return;
            }
            // Only a ProfileService has a Profile to ask, and only before a stop; a
            // ProfileServiceBase, such as one from FromRestoreString, is applied without the
            // check.
            var profileService = wanted as ProfileService;
            if (profileService != null && wanted.Status == ServiceControllerStatus.Stopped
                && !profileService.Profile.CanStopService(Name))
            {
                Log.Dbg(Log.LogLevel.DEBUG_Windows, "Apply " + Name + ": the profile keeps it running");
                return;
            }
            Log.Dbg(Log.LogLevel.DEBUG_Windows, "Apply " + wanted + " permanent: " + permanent);
            // Re-read so the compares below use the live state, not the one from construction or
            // an earlier Update.
            Update();
            // The start type comes first: a disabled service can't be started.
            if (permanent && StartType != wanted.StartType)
            {
                config.SetStartType(Name, wanted.StartType);
            }
            if (Status != wanted.Status)
            {
                if (wanted.Status == ServiceControllerStatus.Stopped)
                {
                    // Stopping happens whether or not the apply is permanent; only the start type
                    // change waits for permanent. ServiceController.Stop also stops running
                    // dependents first.
                    controller.Stop();
                }
                else if (wanted.Status == ServiceControllerStatus.Running)
                {
                    // The service it depends on gets its wanted start type first, or it can't be started.
                    if (ParentService != null)
                    {
                        ParentService.Apply(services, permanent);
                    }
                    controller.Start();
                }
                controller.WaitForStatus(wanted.Status, StatusTimeout);
            }
            Update();
        }
    }
}
