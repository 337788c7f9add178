/*
 * Keeps restore points for service settings in two text files in the working directory: one for
 * the currently active profile and one full backup of all services. Save writes a file whose first
 * line is a name and whose second line is the permanent flag, followed by one ToRestoreString line
 * per service. GetRestoreFile and LoadForRestore read that format back into a case-insensitive
 * map. Deactivate and RestoreFullBackup apply the map to the live services, and Deactivate then
 * deletes the profile file. MergeChanges and SaveChanges write the file, and FullBackup writes the
 * backup only if none exists.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Dalrotia.Speedup.Common;

namespace Dalrotia.Speedup.WinServices
{
    public class RestoreFile : IActiveProfile
    {
        private const string ProfileRestoreFile = "boostprofilesRestore.srp";
        private const string FullBackupFile = "serviceStates.srp";

        public event ActivationProgressHandler ActivationProgress;
        protected IProfileManager profiles;
        private Dictionary<string, IProfileServiceBase> restore;

        public RestoreFile(IProfileManager profiles)
        {
            this.profiles = profiles;
        }

        #region IActiveProfile

        public string Name
        {
            // With no file, the split gives a single empty entry, so Name is "".
            get { return GetRestoreFile()[0]; }
        }

        public IServiceBase GetPreviousServiceState(string serviceName)
        {
            // Loaded once and cached, so later writes to the file are not seen by this instance.
            if (restore == null)
            {
                restore = LoadForRestore();
            }
            IProfileServiceBase state;
            if (restore.TryGetValue(serviceName, out state))
            {
                return state;
            }
            return null;
        }

        public bool IsPermanent
        {
            get
            {
                try
                {
                    return bool.Parse(GetRestoreFile()[1]);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public void Deactivate()
        {
            try
            {
                Log.Dbg(Log.LogLevel.Debug, "Deactivate " + Name);
                if (ActivationProgress != null)
                {
                    ActivationProgress(this, 0, false, null);
                }
                // The restore point and a snapshot are both taken before anything is applied, so
                // the snapshot still reflects the state before deactivation.
                var restorePoint = LoadForRestore();
                var current = profiles.GetWindowsServicesSnapshot();
                var live = profiles.GetWindowsServices();
                int i = 0;
                foreach (var srv in restorePoint.Keys)
                {
                    // Saved services that are absent from the live map are skipped, but they still
                    // count toward progress.
                    if (live.ContainsKey(srv))
                    {
                        live[srv].Apply(restorePoint, IsPermanent);
                    }
                    i++;
                    if (ActivationProgress != null)
                    {
                        // Progress is capped below 100 until the end. For example, with 3 services
                        // it reports 33, 66 and 99, since 99.9*3/3 truncates to 99. The loop body
                        // never runs on an empty map, so there is no division by zero.
                        ActivationProgress(this, (int)(99.9 * i / restorePoint.Count), false, restorePoint[srv]);
                    }
                }
                profiles.GetDifference(current, IsPermanent, Log.LogLevel.Debug);
                // Only the profile restore file is removed, and the full backup stays.
                Delete();

                if (ActivationProgress != null)
                {
                    ActivationProgress(this, 100, false, null);
                }
            }
            catch (Exception ex)
            {
                Log.Dbg(Log.LogLevel.Error, "Deactivate failed: " + ex.Message);
                throw ex;
            }
        }

        public void RestoreFullBackup()
        {
            try
            {
                Log.Dbg(Log.LogLevel.Debug, "RestoreFullBackup");
                if (ActivationProgress != null)
                {
                    ActivationProgress(this, 0, false, null);
                }
                var restorePoint = LoadForRestore(true);
                var live = profiles.GetWindowsServices();
                int i = 0;
                foreach (var srv in restorePoint.Keys)
                {
                    if (live.ContainsKey(srv))
                    {
                        // The full backup is always applied as permanent, whatever flag was stored
                        // in its file.
                        live[srv].Apply(restorePoint, true);
                    }
                    i++;
                    if (ActivationProgress != null)
                    {
                        ActivationProgress(this, (int)(99.9 * i / restorePoint.Count), false, restorePoint[srv]);
                    }
                }
                if (ActivationProgress != null)
                {
                    ActivationProgress(this, 100, false, null);
                }
            }
            catch (Exception ex)
            {
                Log.Dbg(Log.LogLevel.Error, "Deactivate failed: " + ex.Message);
                throw ex;
            }
        }
        #endregion

        #region restore logic

        private static string[] GetRestoreFile(bool fullBackup = false)
        {
            var filename = fullBackup ? FullBackupFile : ProfileRestoreFile;
            string str = "";
            if (File.Exists(filename))
            {
                str = File.ReadAllText(filename);
                Log.Dbg(Log.LogLevel.Info, "GetRestoreFile @" + filename + ":\r\n" + str);
            }
            else
            {
                Log.Dbg(Log.LogLevel.Info, "GetRestoreFile @" + filename + " -> no file");
            }
            // Carriage returns are stripped and the text is split on newlines, which reverses
            // Save's "\r\n" joins. The trailing newline leaves a final empty entry.
            return str.Replace("\r", "").Split('\n');
        }

        protected static void Save(IProfile p, IEnumerable<IServiceBase> lst, bool permanent)
        {
            var filename = FullBackupFile;
            var name = "FullBackup";
            // A null profile selects the full backup file under the fixed name "FullBackup".
            if (p != null)
            {
                filename = ProfileRestoreFile;
                name = p.Name;
            }
            string str = name + "\r\n" + permanent.ToString() + "\r\n";
            foreach (var service in lst)
            {
                str += service.ToRestoreString() + "\r\n";
            }
            Log.Dbg(Log.LogLevel.Info, "SaveChanges @" + filename + ":\r\n" + str);
            // Overwrites the whole file each time.
            File.WriteAllText(filename, str);
        }

        internal static void MergeChanges(IProfile p, IEnumerable<IServiceBase> mod, bool permanent)
        {
            Log.Dbg(Log.LogLevel.Debug, "MergeChanges");
            var lst = new List<IServiceBase>();
            var original = LoadForRestore();
            IProfileServiceBase saved;
            foreach (var changed in mod)
            {
                // A service already in the file keeps its earlier saved state rather than the new
                // one, so the state recorded first survives repeated activations.
                if (original.TryGetValue(changed.Name, out saved))
                {
                    Log.Dbg(Log.LogLevel.Verbose, "MergeChanges - existing change: " + saved.ToRestoreString());
                    lst.Add(saved);
                }
                else
                {
                    Log.Dbg(Log.LogLevel.Verbose, "MergeChanges - additional change: " + changed.ToRestoreString());
                    lst.Add(changed);
                }
            }
            // Earlier entries that this change set does not mention are carried over, so they can
            // still be restored.
            foreach (var earlier in original.Values)
            {
                bool touched = false;
                foreach (var changed in mod)
                {
                    if (changed.Name == earlier.Name)
                    {
                        touched = true;
                        break;
                    }
                }
                if (!touched)
                {
                    Log.Dbg(Log.LogLevel.Verbose, "MergeChanges - existing change: " + earlier.ToRestoreString());
                    lst.Add(earlier);
                }
            }
            Save(p, lst, permanent);
        }

        internal static void SaveChanges(IProfile p, IEnumerable<IServiceBase> mod, bool permanent)
        {
            Save(p, mod, permanent);
        }

        /// <summary>
        /// Writes the backup only when opening it throws FileNotFoundException, so an existing
        /// backup is never replaced. Any other open failure propagates.
        /// </summary>
        public static void FullBackup(IProfileManager profiles)
        {
            try
            {
                var fs = File.Open(FullBackupFile, FileMode.Open, FileAccess.Read);
                fs.Close();
                fs.Dispose();
            }
            catch (FileNotFoundException)
            {
                // Every service in the current snapshot is saved, with the permanent flag set.
                Save(null, profiles.GetWindowsServicesSnapshot().Values, true);
            }
        }

        private static Dictionary<string, IProfileServiceBase> LoadForRestore(bool fullBackup = false)
        {
            Log.Dbg(Log.LogLevel.Info, "LoadForRestore");
            // Keys ignore case, so "Spooler" and "spooler" are the same entry.
            var dictionary = new Dictionary<string, IProfileServiceBase>(StringComparer.InvariantCultureIgnoreCase);
            string[] restoreFile = GetRestoreFile(fullBackup);
            // Starts at index 2 to skip the name and permanent-flag lines. A missing file yields
            // an empty map.
            for (int i = 2; i < restoreFile.Length; i++)
            {
                if (restoreFile[i].Length > 0)
                {
                    Log.Dbg(Log.LogLevel.Info, "Load " + restoreFile[i]);
                    var s = ProfileServiceBase.FromRestoreString(restoreFile[i]);
                    try
                    {
                        // For duplicate names the first entry wins, and the later add fails and is
                        // only logged.
                        dictionary.Add(s.Name, s);
                    }
                    catch (Exception ex)
                    {
                        Log.Dbg(Log.LogLevel.Error, "LoadForRestore add " + s.Name + " failed: " + ex.Message);
                    }
                }
            }
            return dictionary;
        }

        private static void Delete()
        {
            Log.Dbg(Log.LogLevel.Info, "Delete...");
            File.Delete(ProfileRestoreFile);
            Log.Dbg(Log.LogLevel.Info, "...Delete");
        }
        #endregion
    }
}
