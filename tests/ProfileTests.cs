/*
 * Checks the profile code against the registry, where the ServiceController used here also keeps
 * each service's running state, so a status set in one step is read back in the next. The
 * constructor makes the temp folder the current directory, clears the services and Dalrotia
 * settings keys, and seeds six services. Tests drive ProfileManager, profiles and RestoreFile,
 * then assert on live statuses, on start types read through ServiceConfigurator, and on the lines
 * of the files written to the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Dalrotia.Speedup.WinServices;
using Microsoft.Win32;
using SpeedupInfo;
using Xunit;

// The registry and the current folder belong to the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalrotia.Speedup.WinServices.Tests
{
    /// <summary>
    /// Each test runs in a fresh folder holding the shipped BoostProfiles.csv, on services written afresh
    /// into the registry that the service stand-in reads (MONO_REGISTRY_PATH).
    /// </summary>
    public class ProfileTests
    {
        const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
        const string RestoreFileName = "boostprofilesRestore.srp";
        readonly ServiceConfigurator config = new ServiceConfigurator();
        readonly ProfileManager profiles = new ProfileManager(new ServiceConfigurator());

        public ProfileTests()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BoostProfiles.csv"), Path.Combine(folder, "BoostProfiles.csv"));
            Directory.SetCurrentDirectory(folder);
            // false: no error when the key is absent, as on the first run.
            Registry.LocalMachine.DeleteSubKeyTree(ServicesKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Dalrotia", false);
            // Start 2 is automatic and 3 manual, so with no saved status Spooler, Fax, WSearch and
            // Themes read as running and SysMain and wuauserv as stopped; Fax depends on Spooler.
            AddService("Spooler", 2);
            AddService("Fax", 2, "Spooler");
            AddService("WSearch", 2);
            AddService("SysMain", 3);
            AddService("Themes", 2);
            AddService("wuauserv", 3);
        }

        static void AddService(string name, int start, params string[] dependsOn)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(ServicesKey + "\\" + name))
            {
                key.SetValue("DisplayName", name + " service");
                key.SetValue("Start", start, RegistryValueKind.DWord);
                key.SetValue("DependOnService", dependsOn, RegistryValueKind.MultiString);
            }
        }

        static ServiceControllerStatus Status(string name)
        {
            return new ServiceController(name).Status;
        }

        // The stand-in's registry keeps key names in lower case, so service names are compared in lower case.
        static string[] ReadLower(string file)
        {
            return File.ReadAllLines(file).Select(l => l.ToLowerInvariant()).ToArray();
        }

        Dictionary<string, IProfile> LoadProfiles(ProfileManager manager = null)
        {
            return (manager ?? profiles).LoadProfiles(new DefinitionFileLoaderClass(), new RegistryServiceSettings());
        }

        static void SetProfileSetting(string profile, string setting, int value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Dalrotia\Speedup\Power Profiles\" + profile))
            {
                key.SetValue(setting, value, RegistryValueKind.DWord);
            }
        }

        [Fact]
        public void FullBackupIsWrittenOnceAndNeverOverwritten()
        {
            RestoreFile.FullBackup(profiles);
            var backup = ReadLower("serviceStates.srp");
            Assert.Contains("spooler;auto;running", backup);
            Assert.Contains("sysmain;manual;stopped", backup);

            // Spooler now differs from the file, and a second FullBackup with a new manager must
            // leave the file exactly as first written.
            new ServiceController("Spooler").Stop();
            RestoreFile.FullBackup(new ProfileManager(config));
            Assert.Equal(backup, ReadLower("serviceStates.srp"));
        }

        [Fact]
        public void ExportedServicesLoadBackWithTheirStates()
        {
            ProfileManager.ExportServicesToFile(profiles.GetWindowsServices().Values, "services.csv");
            // The seeded keys have no Description or ImagePath, so the fields after the display
            // name are empty.
            Assert.Contains("fax;auto;running;fax service;;;", ReadLower("services.csv"));

            var loaded = ProfileManager.LoadServicesFromExportFile("services.csv");
            // All six seeded services come back, and an empty difference means each saved state
            // matches the live one.
            Assert.Equal(6, loaded.Count);
            Assert.Empty(profiles.GetDifference(loaded, true));
        }

        [Fact]
        public void LoadProfilesGivesEachModeItsServicesAndTheSettingsTheirValues()
        {
            var settings = new RegistryServiceSettings();
            var loaded = profiles.LoadProfiles(new DefinitionFileLoaderClass(), settings);

            // Compared in order: profiles come in the file's column order and services in its row
            // order. DiagTrack is listed though no such service is seeded, so loading doesn't
            // check the machine.
            Assert.Equal(new[] { "Turbo Mode", "Economy Mode" }, loaded.Keys);
            Assert.Equal(new[] { "Spooler", "Fax", "WSearch", "SysMain", "DiagTrack" }, loaded["Turbo Mode"].Services.Keys);
            Assert.Equal(new[] { "WSearch", "DiagTrack", "Themes", "wuauserv" }, loaded["Economy Mode"].Services.Keys);
            // The settings map is keyed by lower-case service name and holds the setting name from
            // the file's first column.
            Assert.Equal("StopThemes", settings.ServiceRegValues["themes"]);

            // The empty line after the last newline is shorter than the columns a row is read from.
            File.WriteAllText("BoostProfiles.csv", "Registry-Setting;OsServiceName;Turbo Mode\nStopFax;Fax;Y\n");
            Assert.Equal(new[] { "Fax" }, profiles.LoadProfiles(new DefinitionFileLoaderClass(), settings)["Turbo Mode"].Services.Keys);
            Assert.Equal("StopFax", settings.ServiceRegValues["fax"]);
        }

        [Fact]
        public void ActivationStopsTheProfilesServicesAndSavesTheirEarlierStates()
        {
            LoadProfiles()["Economy Mode"].Activate(false);

            Assert.Equal(ServiceControllerStatus.Stopped, Status("WSearch"));
            Assert.Equal(ServiceControllerStatus.Stopped, Status("Themes"));
            // Not permanent, so Themes is stopped but keeps its Auto start type.
            Assert.Equal(ServiceStartupType.Auto, config.GetStartType("Themes"));
            Assert.Equal(ServiceControllerStatus.Running, Status("Spooler"));
            var restore = ReadLower(RestoreFileName);
            // The restore file holds the profile name, the permanent flag and one line per service
            // the profile changed; wuauserv was already stopped, so it has no line. Sorted, so the
            // order of the lines is not checked.
            Assert.Equal(new[] { "economy mode", "false", "themes;auto;running", "wsearch;auto;running" }, restore.OrderBy(l => l));
        }

        [Fact]
        public void PermanentActivationDisablesAndDeactivationBringsThemBack()
        {
            LoadProfiles()["Economy Mode"].Activate(true);
            Assert.Equal(ServiceStartupType.Disabled, config.GetStartType("WSearch"));
            // Permanent mode disables even wuauserv, which was already stopped.
            Assert.Equal(ServiceStartupType.Disabled, config.GetStartType("wuauserv"));
            Assert.Equal("true", ReadLower(RestoreFileName)[1]);

            // Deactivation through a new manager must put back Auto and running for WSearch and
            // Manual for wuauserv, and remove the restore file.
            new ProfileManager(config).CurrentProfile.Deactivate();

            Assert.Equal(ServiceControllerStatus.Running, Status("WSearch"));
            Assert.Equal(ServiceStartupType.Auto, config.GetStartType("WSearch"));
            Assert.Equal(ServiceStartupType.Manual, config.GetStartType("wuauserv"));
            Assert.False(File.Exists(RestoreFileName));
        }

        [Fact]
        public void SettingOfZeroKeepsTheServiceRunningAndReapplyingBringsItBack()
        {
            // A value of 0 under the profile's key keeps WSearch running, while 1 lets Themes
            // stop.
            SetProfileSetting("Economy Mode", "StopWSearch", 0);
            SetProfileSetting("Economy Mode", "StopThemes", 1);
            LoadProfiles()["Economy Mode"].Activate(false);
            Assert.Equal(ServiceControllerStatus.Running, Status("WSearch"));
            Assert.Equal(ServiceControllerStatus.Stopped, Status("Themes"));

            // Turning StopThemes to 0 and activating the same profile again with a new manager
            // brings Themes back to running.
            SetProfileSetting("Economy Mode", "StopThemes", 0);
            var manager = new ProfileManager(config);
            LoadProfiles(manager)["Economy Mode"].Activate(false);
            Assert.Equal(ServiceControllerStatus.Running, Status("Themes"));
        }

        [Fact]
        public void ActivatingAnotherProfileRestoresTheFirstOnesServicesFirst()
        {
            var loaded = LoadProfiles();
            loaded["Turbo Mode"].Activate(false);
            Assert.Equal(ServiceControllerStatus.Stopped, Status("Fax"));

            // Activating Economy Mode first puts Turbo Mode's services back, so Spooler and Fax
            // run again, and then stops WSearch. The restore file is rewritten for Economy Mode:
            // WSearch is saved as it was before Turbo, and Spooler, which Economy doesn't touch,
            // has no line.
            loaded["Economy Mode"].Activate(false);

            Assert.Equal(ServiceControllerStatus.Running, Status("Spooler"));
            Assert.Equal(ServiceControllerStatus.Running, Status("Fax"));
            Assert.Equal(ServiceControllerStatus.Stopped, Status("WSearch"));
            var restore = ReadLower(RestoreFileName);
            Assert.Equal("economy mode", restore[0]);
            Assert.Contains("wsearch;auto;running", restore);
            Assert.DoesNotContain("spooler;auto;running", restore);
        }

        [Fact]
        public void ReapplyingTheSameProfileKeepsTheFirstSavedStates()
        {
            LoadProfiles()["Economy Mode"].Activate(false);
            // Between the two activations WSearch is made manual and started by hand.
            config.SetStartType("WSearch", ServiceStartupType.Manual);
            new ServiceController("WSearch").Start();

            LoadProfiles(new ProfileManager(config))["Economy Mode"].Activate(false);

            Assert.Equal(ServiceControllerStatus.Stopped, Status("WSearch"));
            var restore = ReadLower(RestoreFileName);
            // Reapplying stops it again but keeps the Auto line saved by the first activation, not
            // the manual state in between.
            Assert.Contains("wsearch;auto;running", restore);
            Assert.DoesNotContain("wsearch;manual;running", restore);
        }

        [Fact]
        public void RestoringTheFullBackupBringsBackStatusAndStartType()
        {
            RestoreFile.FullBackup(profiles);
            // Permanent Turbo Mode disables Spooler; the full backup taken before it must bring
            // back Auto and running for Spooler, Fax and WSearch and Manual for SysMain.
            LoadProfiles()["Turbo Mode"].Activate(true);
            Assert.Equal(ServiceStartupType.Disabled, config.GetStartType("Spooler"));

            new RestoreFile(new ProfileManager(config)).RestoreFullBackup();

            foreach (var name in new[] { "Spooler", "Fax", "WSearch" })
            {
                Assert.Equal(ServiceControllerStatus.Running, Status(name));
                Assert.Equal(ServiceStartupType.Auto, config.GetStartType(name));
            }
            Assert.Equal(ServiceStartupType.Manual, config.GetStartType("SysMain"));
        }

        [Fact]
        public void GetDifferenceReportsChangedRemovedAndAddedServices()
        {
            AddService("Gone", 2);
            // Gone is in the snapshot only, Themes (removed from the snapshot) is live only, and
            // WSearch is stopped after the snapshot.
            var pre = new ProfileManager(config).GetWindowsServicesSnapshot();
            pre.Remove("Themes");
            Registry.LocalMachine.DeleteSubKeyTree(ServicesKey + @"\Gone");
            new ServiceController("WSearch").Stop();

            var diff = profiles.GetDifference(pre, false);

            // Added and removed services appear under marked keys, 'added:' with no space and
            // 'removed: ' with one, and a changed service under its own name; keys are lower-cased
            // for the compare.
            Assert.Equal(new[] { "added:themes", "removed: gone", "wsearch" }, diff.Keys.Select(k => k.ToLowerInvariant()).OrderBy(k => k));
            Assert.Equal(ServiceControllerStatus.Running, diff["WSearch"].GetOldState().Status);
            Assert.Equal(ServiceControllerStatus.Stopped, diff["WSearch"].Status);
        }
    }
}
