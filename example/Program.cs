// Example: applies one boost profile to this machine's services, prints what changed, then undoes it.
// Usage: Example.exe "PROFILE NAME" [/permanent], in a folder holding BoostProfiles.csv.
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrotia.Speedup.WinServices;
using SpeedupInfo;

namespace Dalrotia.Speedup.Example
{
    static class Program
    {
        static int Main(string[] args)
        {
            // The name is the first argument without a leading '/', or null when there is none,
            // which the lookup below reports as not found.
            string name = args.FirstOrDefault(a => !a.StartsWith("/"));
            bool permanent = args.Contains("/permanent", StringComparer.OrdinalIgnoreCase);

            var profiles = new ProfileManager(new ServiceConfigurator());
            // Taken before any profile is applied; the tests expect serviceStates.srp to be
            // written once and kept on later runs, so it holds the first state seen.
            RestoreFile.FullBackup(profiles);
            ProfileManager.ExportServicesToFile(profiles.GetWindowsServices().Values, "services.csv");
            Console.WriteLine("full backup in serviceStates.srp, services exported to services.csv");

            var loaded = profiles.LoadProfiles(new DefinitionFileLoaderClass(), new RegistryServiceSettings());
            IProfile profile;
            if (name == null || !loaded.TryGetValue(name, out profile))
            {
                Console.WriteLine("profile not found: \"" + name + "\"; the profiles are: " + string.Join(", ", loaded.Keys));
                return 1;
            }

            // Each snapshot is taken just before its change, so each printed list shows only that
            // step's effect.
            var before = profiles.GetWindowsServicesSnapshot();
            profile.Activate(permanent);
            Print("activated " + profile.Name + (permanent ? " permanently" : ""), profiles.GetDifference(before, true));

            var activated = profiles.GetWindowsServicesSnapshot();
            profiles.CurrentProfile.Deactivate();
            Print("deactivated", profiles.GetDifference(activated, true));
            return 0;
        }

        static void Print(string title, Dictionary<string, IServiceDiff> changes)
        {
            Console.WriteLine(title + ":");
            foreach (var change in changes.Values)
            {
                // The old state is the one in the snapshot; the diff itself carries the present
                // status and start type.
                var old = change.GetOldState();
                Console.WriteLine("  {0}: {1}, {2} -> {3}, {4}", change.Name, old.Status, old.StartType, change.Status, change.StartType);
            }
        }
    }
}
