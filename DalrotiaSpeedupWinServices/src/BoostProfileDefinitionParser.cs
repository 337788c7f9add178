/*
 * Turns a semicolon-separated definition table into one string per profile, and hands a map from
 * service name to registry value to the settings manager. LoadProfileTable gets the text from the
 * loader. FindProfiles then reads the header row and stores column indices in fields, which
 * InitProfiles and LoadSettings use to read the data rows, so FindProfiles must run first. Each
 * returned string has the form Name;service;service, listing every service marked "Y" in that
 * profile's column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrotia.Speedup.Common;

using SpeedupInfo;

namespace Dalrotia.Speedup.WinServices
{
    class BoostProfileDefinitionParser
    {
        IDefinitionFileLoader loader;
        IServiceSettingsManager settings;

        public BoostProfileDefinitionParser(IDefinitionFileLoader loader, IServiceSettingsManager settings)
        {
            this.loader = loader;
            this.settings = settings;
        }

        /// <summary>
        /// Holds one profile column. The include and service lists are filled in parallel, one
        /// entry per data row, so index i in both refers to the same row.
        /// </summary>
        class ProfileColumn
        {
            public string Name;
            public List<string> include = new List<string>();
            public List<string> service = new List<string>();
            public ProfileColumn(int column, string name)
            {
                Name = name;
            }

            /// <summary>
            /// Example: with services Spooler and Fax and include values Y and N, the name "Game
            /// Mode" yields "Game Mode;Spooler". Only the exact value "Y" counts.
            /// </summary>
            public override string ToString()
            {
                string s = Name;
                for (int i = 0; i < service.Count; ++i)
                {
                    if ("Y".Equals(include[i]))
                    {
                        s = s + ";" + service[i];
                    }
                }
                return s;
            }
        }

        /// <summary>
        /// Column indices taken from the header row. Each stays zero until FindProfiles sees a
        /// matching header.
        /// </summary>
        int profileStartColumn = 0;
        int serviceNamesColumn = 0;
        int regKeyColumn = 0;
        List<ProfileColumn> profiles;
        public string[] LoadProfileTable(string SdfFileName, string CsvFileName)
        {
            string content;
            loader.Load(out content, SdfFileName, CsvFileName);
            string[] lines = content.Replace("\r", "").Split('\n');

            FindProfiles(lines[0]);
            InitProfiles(lines);
            LoadSettings(lines);
            string[] ret = new string[profiles.Count];
            for(int i=0; i<ret.Length; ++i)
            {
                ret[i] = profiles[i].ToString();
            }
            return ret;
        }

        void InitProfiles(string[] lines)
        {
            for (int i = 1; i < lines.Length; ++i)
            {
                var line = lines[i];
                string[] row = line.Split(';');
                // Rows too short to hold every column read below, such as the empty line after
                // the last newline, are skipped.
                if (row.Length > Math.Max(Math.Max(serviceNamesColumn, regKeyColumn), profileStartColumn + profiles.Count - 1))
                {
                    for (int j = 0; j < profiles.Count; ++j)
                    {
                        // Profile columns are read as a block of adjacent columns starting at
                        // profileStartColumn, in the order FindProfiles added them.
                        var value = row[profileStartColumn + j];
                        profiles[j].include.Add(value);
                    }

                    var servicename = row[serviceNamesColumn];
                    foreach (var profile in profiles)
                    {
                        profile.service.Add(servicename);
                    }
                }
            }
        }

        void LoadSettings(string[] lines)
        {
            Dictionary<string, string> regValues =
                new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            for (int i = 1; i < lines.Length; ++i)
            {
                var line = lines[i];
                string[] row = line.Split(';');
                if (row.Length > Math.Max(regKeyColumn, serviceNamesColumn))
                {
                    // Keys compare case-insensitively, and Dictionary.Add throws if the same
                    // service name appears in two rows.
                    regValues.Add(row[serviceNamesColumn], row[regKeyColumn]);
                }
            }
            settings.ServiceRegValues = regValues;
        }

        void FindProfiles(string line)
        {
            profiles = new List<ProfileColumn>();
            string[] strs = line.Split(';');
            for (int i = 0; i < strs.Length; ++i)
            {
                // Any header containing "Mode" (case-sensitive) becomes a profile. Example: the
                // header OsServiceName;Registry-Setting;Game Mode;Work Mode gives service column
                // 0, registry column 1, and profiles starting at column 2.
                if (strs[i].Contains("Mode"))
                {
                    profiles.Add(new ProfileColumn(i, strs[i]));
                    // Only the first Mode column sets the start index. InitProfiles reads the
                    // later profiles from the columns directly after it.
                    if (profileStartColumn == 0)
                    {
                        profileStartColumn = i;
                    }
                }
                else if (strs[i].Equals("OsServiceName"))
                {
                    serviceNamesColumn = i;
                }
                else if (strs[i].Equals("Registry-Setting"))
                {
                    regKeyColumn = i;
                }
            }
        }
    }
}
