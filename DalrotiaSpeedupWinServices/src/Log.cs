using System;
using System.IO;

namespace Dalrotia.Speedup.Common
{
    /// <summary>
    /// Appends one line per message (time, level, text) to the log file in the current folder.
    /// </summary>
    public static class Log
    {
        public enum LogLevel
        {
            ERROR, Error, WARN, INFO, Info, Debug, DEBUG_Windows, DEBUG_NoLog, XDEBUG_Windows, Verbose, Trace
        }

        static string fileName = "ServiceProfiler.log";
        static readonly object sync = new object();

        // An empty name keeps the default log file.
        public static void Init(string name)
        {
            if (!String.IsNullOrEmpty(name))
            {
                fileName = name;
            }
        }

        public static void Dbg(LogLevel level, string text)
        {
            try
            {
                lock (sync)
                {
                    File.AppendAllText(fileName, String.Format("{0:O} {1}: {2}\r\n", DateTime.Now, level, text));
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
