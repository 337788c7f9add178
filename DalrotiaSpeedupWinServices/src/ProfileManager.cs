/*
 * Loads boost profiles and tracks the live state of Windows services so that profile activation
 * can record what it changed. LoadProfiles hands both definition file names to a
 * BoostProfileDefinitionParser, which also fills the settings' registry map, then builds one
 * Profile per returned "Name;svc;..." string. GetWindowsServices builds a cached map of services
 * linked by dependency, GetWindowsServicesSnapshot copies its values, and GetDifference compares
 * such a copy with the live map. Profile.Activate calls them in that order: snapshot, apply,
 * difference. Two static helpers write and read a semicolon-separated export of service states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceProcess;
using System.Xml.Serialization;
using System.IO;
using SpeedupInfo;
using Dalrotia.Speedup.Common;
using System.Security.AccessControl;

namespace Dalrotia.Speedup.WinServices
{
    public class ProfileManager : IProfileManager
    {

        /// <summary>
        /// Both file names go to the parser's loader together, which decides how each is read.
        /// </summary>
        const string ProfileDefinitionSDFFile = @"sdf\BoostProfiles.sdf";
        const string ProfileDefinitionCsvFile = "BoostProfiles.csv";

        /// <summary>
        /// Passed to every WinService built in GetWindowsServices.
        /// </summary>
        IServiceConfigurator config;

        // check for service changes
        public Dictionary<string, IServiceDiff> GetDifference(Dictionary<string, IServiceBase> pre, bool permanent, Log.LogLevel level = Log.LogLevel.DEBUG_Windows)
        {
            Log.Dbg(level, "GetDifference:");
            // Keys are case-insensitive; changed services are keyed by their plain name, while
            // removed and added ones use prefixed names, so the three passes below never share a
            // key.
            Dictionary<string, IServiceDiff> ret = new Dictionary<string, IServiceDiff>(
                StringComparer.InvariantCultureIgnoreCase);

            var current = GetWindowsServices();
            // Only logged; added and removed services are picked up below.
            if (pre.Count != current.Count)
            {
                Log.Dbg(Log.LogLevel.WARN,
                    String.Format("Number of Services Changed from{0} to {1}", pre.Count, current.Count));
            }

            foreach(string key in pre.Keys)
            {
                if(current.Keys.Contains(key))
                {
                    var pre_s = pre[key];
                    var cur_s = current[key];
                    // Status is always compared but start type only when permanent, so a
                    // non-permanent run that only moved a service from Manual to Automatic yields
                    // no entry.
                    if(pre_s.IsDifferent(cur_s, permanent))
                    {
                        var diff = new ServiceDiff();
                        diff.Name = key;
                        diff.OldStartType = pre_s.StartType;
                        diff.OldStatus = pre_s.Status;
                        diff.StartType = cur_s.StartType;
                        diff.Status = cur_s.Status;
                        ret.Add(diff.Name, diff);

                        Log.Dbg(level, "Changed:" + cur_s);
                    }
                }
            }
            foreach (string key in pre.Keys)
            {
                if (!current.Keys.Contains(key))
                {
                    var pre_s = pre[key];
                    var diff = new ServiceDiff();
                    // Prefixed so the key cannot collide with a same-named entry in the result
                    // dictionary.
                    diff.Name = "Removed: " + key;
                    diff.OldStartType = pre_s.StartType;
                    diff.OldStatus = pre_s.Status;

                    // A vanished service is recorded as disabled and stopped.
                    diff.StartType = ServiceStartupType.Disabled;
                    diff.Status = ServiceControllerStatus.Stopped;
                    ret.Add(diff.Name, diff);

                    Log.Dbg(level, "Removed:" + key);
                }
            }
            foreach (string key in current.Keys)
            {
                if (!pre.Keys.Contains(key))
                {
                    var cur_s = current[key];
                    var diff = new ServiceDiff();
                    // This prefix has no space after the colon, unlike the "Removed: " prefix.
                    diff.Name = "Added:" + key;
                    // A new service is taken to have been disabled and stopped before, so
                    // restoring would disable it.
                    diff.OldStartType = ServiceStartupType.Disabled;
                    diff.OldStatus = ServiceControllerStatus.Stopped;

                    diff.StartType = cur_s.StartType;
                    diff.Status = cur_s.Status;
                    ret.Add(diff.Name, diff);

                    Log.Dbg(level, "Added:" + key);
                }
            }
            return ret;
        }


        /// <summary>
        /// Nothing is loaded here; services are read on the first GetWindowsServices call and
        /// profiles on LoadProfiles.
        /// </summary>
        public ProfileManager(IServiceConfigurator config)
        {
            this.config = config;
        }

        /// <summary>
        /// Replaced by a fresh parser on each LoadProfiles call.
        /// </summary>
        BoostProfileDefinitionParser parser;
        public Dictionary<string, IProfile> LoadProfiles(IDefinitionFileLoader loader, IServiceSettingsManager settings)
        {
            Log.Dbg(Log.LogLevel.DEBUG_NoLog, "LoadProfiles @" + ProfileDefinitionSDFFile);
            // Profile names that differ only in case count as duplicates and make the Add below
            // throw.
            var ret = new Dictionary<string, IProfile>(StringComparer.InvariantCultureIgnoreCase);
            parser = new BoostProfileDefinitionParser(loader, settings);
            // This call also sets settings.ServiceRegValues, so the settings can answer
            // CanStopService once profiles are built.
            var lines = parser.LoadProfileTable(ProfileDefinitionSDFFile, ProfileDefinitionCsvFile);
            foreach (var line in lines)
            {
                Log.Dbg(Log.LogLevel.DEBUG_NoLog, "LoadProfile: " + line);
                var profile = ProfileFromDefinition(line);
                // Must be set before Activate or CanStopService runs, since both read Settings.
                profile.Settings = settings;
                ret.Add(profile.Name, profile);
            }
            return ret;
        }

        /// <summary>
        /// Created on first read of CurrentProfile and kept for the life of this manager.
        /// </summary>
        RestoreFile current;

        Dictionary<string, IWinService> windowsServices;
        /// <summary>
        /// Built once and cached; later calls see the first list of services and do not pick up
        /// ones installed since.
        /// </summary>
        public Dictionary<string, IWinService> GetWindowsServices()
        {
            if(windowsServices == null)
            {
                Log.Dbg(Log.LogLevel.DEBUG_NoLog, "GetWindowsServices...");
                windowsServices = new Dictionary<string, IWinService>(StringComparer.InvariantCultureIgnoreCase);
                // Lists the services on the local machine.
                var orig = ServiceController.GetServices();
                foreach(var s in orig)
                {
                    Log.Dbg(Log.LogLevel.XDEBUG_Windows, "Found " + s.ServiceName);
                    // All services are added first so the dependency pass can look up any
                    // dependent by name.
                    windowsServices.Add(s.ServiceName, new WinService(s, config));
                }
                foreach(var s in orig)
                {
                    // The nested handlers limit the damage of each failure: a missing dependent is
                    // logged and skipped, while a failed lookup of the service itself ends only
                    // that service's dependent list.
                    try
                    {
                        Log.Dbg(Log.LogLevel.XDEBUG_Windows, "updating dependencies for " + s.ServiceName);

                        try
                        {
                            var service = windowsServices[s.ServiceName];
                            // Each dependent is linked both ways: added to this service's
                            // Dependencies and given this service as ParentService. A dependent
                            // that relies on several services keeps the last one visited as its
                            // parent.
                            foreach (ServiceController dep in s.DependentServices)
                            {
                                try
                                {
                                    Log.Dbg(Log.LogLevel.XDEBUG_Windows, "found " + dep.ServiceName);
                                    var dependent = windowsServices[dep.ServiceName];
                                    service.Dependencies.Add(dep.ServiceName, dependent);
                                    ((IWinServiceSetter)dependent).ParentService = service;
                                }
                                catch (Exception depExp)
                                {
                                    Log.Dbg(Log.LogLevel.ERROR, 
                                        "dependent service not found? " + dep.ServiceName
                                      + " type: " + dep.ServiceType
                                      + " failed: " + depExp.Message);
                                }
                            }
                        }
                        catch (Exception exp)
                        {
                            Log.Dbg(Log.LogLevel.ERROR, "service not found? " + s.ServiceName + " failed: " + exp.Message);
                        }
                    }
                    catch (Exception outerExp)
                    {
                        Log.Dbg(Log.LogLevel.ERROR, "updating dependencies for " + s.ServiceName + " failed: " + outerExp.Message);
                    }
                }

                Log.Dbg(Log.LogLevel.DEBUG_NoLog, "...GetWindowsServices");
            }
            return windowsServices;
        }

        public Dictionary<string, IServiceBase> GetWindowsServicesSnapshot()
        {
            // Case-insensitive keys match those of the live map, so GetDifference can look up
            // either side by the same name.
            Dictionary<string, IServiceBase> windowsSnapshotServices = 
                new Dictionary<string, IServiceBase>(StringComparer.InvariantCultureIgnoreCase);
            foreach(var s in GetWindowsServices().Values)
            {
                // Copies values into fresh objects so the snapshot does not follow later changes
                // to the live services.
                ServiceBase copy = new ServiceBase();
                copy.Name = s.Name;
                copy.StartType = s.StartType;
                copy.Status = s.Status;
                windowsSnapshotServices.Add(s.Name, copy);
            }
            return windowsSnapshotServices;
        }
        public IActiveProfile CurrentProfile
        {
            get
            {
                // Hands this manager to the RestoreFile it creates.
                if (this.current == null)
                {
                    current = new RestoreFile(this);
                }
                return current;
            }
        }

        public static void ExportServicesToFile(IEnumerable<IWinService> services, string fileName)
        {
            SortedList<string, string> lines = new SortedList<string, string>();
            // The header is keyed by the empty string, which sorts before every service name,
            // keeping it first.
            lines.Add("", String.Format("{0};{1};{2};{3};{4};{5};{6}", "Name", "StartType", "Status", "DisplayName", "Description", "ImagePath", "Vendor"));
            foreach (var s in services)
            {
                // Only the first three columns are read back by LoadServicesFromExportFile, so a
                // ';' inside DisplayName, Description, ImagePath or Vendor does not affect
                // loading.
                lines.Add(s.Name, String.Format("{0};{1};{2};{3};{4};{5};{6}",
                    s.Name, s.StartType, s.Status, s.DisplayName, s.Description, s.ImagePath, s.Vendor));
            }

            // Lines are written in name order; a duplicate service name makes Add throw.
            File.WriteAllLines(fileName, lines.Values.ToArray(), Encoding.UTF8);
        }

        /// <summary>
        /// Reads the format written by ExportServicesToFile; a missing or unreadable file returns
        /// an empty map because the exception is swallowed.
        /// </summary>
        public static Dictionary<string, IServiceBase> LoadServicesFromExportFile(string fileName)
        {
            Dictionary<string, IServiceBase> dict = new Dictionary<string, IServiceBase>(StringComparer.InvariantCultureIgnoreCase);

            try
            {
                var lines = File.ReadAllLines(fileName);
                foreach (var l in lines)
                {
                    ServiceBase service = new ServiceBase();
                    string[] sp = l.Split(';');
                    // Skips the header and lines with fewer than three fields. Any parse failure
                    // or duplicate name ends reading but keeps the rows already loaded.
                    if (sp.Length > 2 && !sp[0].Equals("Name"))
                    {
                        service.Name = sp[0];
                        // Enum.Parse takes the names written by ToString, such as "Running" or
                        // "Disabled", and is case-sensitive here.
                        service.StartType = (ServiceStartupType)Enum.Parse(typeof(ServiceStartupType), sp[1]);
                        service.Status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), sp[2]);

                        dict.Add(service.Name, service);
                    }
                }
            }
            catch (Exception)
            {
            }
            return dict;
        }

        /// <summary>
        /// The string is split in the Profile constructor; its first field becomes the profile
        /// name.
        /// </summary>
        Profile ProfileFromDefinition(string profileString)
        {
            return new Profile(this, profileString);
        }
    }
}
