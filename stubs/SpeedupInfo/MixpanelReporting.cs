// Stand-in for the analytics service: it sends nothing and writes the event to the log.
using System.Collections.Generic;
using System.Linq;
using Dalrotia.Speedup.Common;

namespace SpeedupInfo
{
    public static class MixpanelReporting
    {
        public enum Events
        {
            ExceptionOccured
        }

        public static void SendEvent(Events e, Dictionary<string, string> parameters)
        {
            Log.Dbg(Log.LogLevel.INFO, "event " + e + ": " + string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value)));
        }
    }
}
