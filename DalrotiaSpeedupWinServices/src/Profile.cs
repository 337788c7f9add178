/*
 * Represents a named profile whose service entries are applied to the Windows services when it is
 * activated. Activate first deactivates a different current profile, then applies each service
 * entry and reports progress through ActivationProgress. Finally it records, through RestoreFile,
 * the prior states of the services that changed. The IProfileManager given to the constructor
 * supplies the current profile, service snapshots and the differences between them, while Settings
 * decides which services may be stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;

using Dalrotia.Speedup.Common;

namespace Dalrotia.Speedup.WinServices
{
    class Profile : IProfile
    {
        protected IProfileManager profiles;

        public event ActivationProgressHandler ActivationProgress;

        public Dictionary<string, IProfileServiceBase> Services
        {
            get;
            private set;
        }

        public string Name
        {
            get;
            protected set;
        }

        /// <summary>
        /// Must be set before CanStopService is called and before the current profile is activated
        /// again, since both of these read it.
        /// </summary>
        public IServiceSettings Settings
        {
            private get;
            set;
        }

        public void Activate(bool permanent)
        {
            Log.Dbg(Log.LogLevel.DEBUG_Windows, "Activate " + Name + " permanent: " + permanent);

            if (ActivationProgress != null)
            {
                ActivationProgress(this, 0, true, null);
            }
            IActiveProfile old = this.profiles.CurrentProfile;
            bool changeProfile = false;
            bool sameProfile = false;
            if (old != null)
            {
                changeProfile = !Name.Equals(old.Name, StringComparison.InvariantCultureIgnoreCase);
                if (changeProfile)
                {
                    Log.Dbg(Log.LogLevel.DEBUG_NoLog, "deactivate current profile " + old.Name + " -> " + Name);
                    // While the old profile deactivates, its progress is forwarded through
                    // old_ActivationProgress, so it fills the first half of this profile's
                    // progress.
                    old.ActivationProgress += old_ActivationProgress;
                    old.Deactivate();
                    old.ActivationProgress -= old_ActivationProgress;
                }

                // True when this profile is already current. Its services are then updated in
                // place, and the restore data is merged through MergeChanges.
                sameProfile = Name.Equals(old.Name, StringComparison.InvariantCultureIgnoreCase);
                if (sameProfile)
                {
                    Log.Dbg(Log.LogLevel.DEBUG_NoLog, "updating current profile: " + Name );
                }
            }

            // Snapshot taken before any change. After the loop it is compared with the new state
            // to find which services actually changed.
            Dictionary<string, IServiceBase> oldState = this.profiles.GetWindowsServicesSnapshot();
            var services = this.profiles.GetWindowsServices();
            int applied = 0;
            foreach (IProfileService s in Services.Values)
            {
                try
                {
                    if (sameProfile && !Settings.CanStopService(Name, s.Name))
                    {
                        // A service this profile may not stop keeps the state the old profile
                        // recorded for it. That state is copied into the entry before the entry is
                        // applied.
                        var prev = old.GetPreviousServiceState(s.Name);
                        ((ProfileService)s).Status = prev.Status;
                        ((ProfileService)s).StartType = prev.StartType;
                    }
                    // A service that throws is skipped without counting in applied, and the
                    // remaining services are still processed.
                    services[s.Name].Apply(Services, permanent);
                    ++applied;
                    if (ActivationProgress != null)
                    {
                        // Example: 3 of 4 services applied gives (int)74.925 = 74, or 50 + 37 = 87
                        // during a profile change. The loop never reports more than 99, leaving
                        // 100 for the end.
                        int perc = (int)(99.9 * applied / Services.Count);
                        if (changeProfile)
                        {
                            perc = 50 + (int)(perc * 0.5);
                        }
                        ActivationProgress(this, perc, true, s);
                    }
                }
                catch (Exception)
                {
                }
            }

            {
                List<IServiceBase> origChanges = new List<IServiceBase>();
                var diffs = this.profiles.GetDifference(oldState, permanent);
                foreach (var d in diffs.Values)
                {
                    // Each diff contributes its state from before activation, which is what
                    // RestoreFile stores.
                    origChanges.Add(d.GetOldState());
                }
                if (sameProfile)
                {
                    RestoreFile.MergeChanges(this, origChanges, permanent);
                }
                else
                {
                    RestoreFile.SaveChanges(this, origChanges, permanent);
                }
                if (ActivationProgress != null)
                {
                    ActivationProgress(this, 100, true, null);
                }
            }
        }

        void old_ActivationProgress(IProfileBase sender, int percentage, bool start, IServiceBase service)
        {
            Log.Dbg(Log.LogLevel.DEBUG_NoLog, "current profile cb: " + percentage);
            if(percentage == 0)
            {
                percentage = 1;
            }
            if (ActivationProgress != null)
            {
                // Halves the old profile's percentage so that its deactivation maps onto the range
                // 0 to 50.
                ActivationProgress(this, (int)(percentage * 0.5), start, service);
            }
        }

        internal Profile(IProfileManager profiles, string profileString)
        {
            this.profiles = profiles;
            Services = new Dictionary<string, IProfileServiceBase>(
                StringComparer.InvariantCultureIgnoreCase);
            // Expects Name;service;service. Each service entry may carry comma-separated fields,
            // but only the first, the service name, is used. Service keys are case-insensitive,
            // and a repeated name makes Add throw.
            string[] entries = profileString.Split(';');
            Name = entries[0];
            for (int i = 1; i < entries.Length; ++i)
            {
                var fields = entries[i].Split(',');
                Services.Add(fields[0], ProfileService.FromDefinition(fields[0], this));
            }
        }

        public bool CanStopService(string ServiceName)
        {
            return Settings.CanStopService(this.Name, ServiceName);
        }
    }
}
