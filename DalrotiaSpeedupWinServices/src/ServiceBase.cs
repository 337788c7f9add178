/*
 * Holds a service's name, status and start type as plain values, used for snapshots, the old
 * states of diffs and restore lines. Setters are internal, so only this assembly fills them.
 */
using System;
using System.Linq;

using System.ServiceProcess;
using Dalrotia.Speedup.Common;
using System.Xml.Serialization;

namespace Dalrotia.Speedup.WinServices
{
    class ServiceBase : IServiceBase
    {
        public string Name
        {
            get;
            internal set;
        }

        // return true if the current status differs from the (old) reference
        public virtual bool IsDifferent(IServiceBase s, bool permanent)
        {
            // Case-insensitive to match the dictionary keys used for services.
            if (!(Name.Equals(s.Name, StringComparison.InvariantCultureIgnoreCase)))
            {
                return true;
            }
            if (!(Status.Equals(s.Status)))
            {
                return true;
            }
            // E.g. both Running, one Manual and one Automatic: different only when permanent is
            // true.
            if (permanent && (!StartType.Equals(s.StartType)))
            {
                return true;
            }
            return false;
        }

        public virtual ServiceControllerStatus Status
        {
            get;
            internal set;
        }

        public virtual ServiceStartupType StartType
        {
            get;
            internal set;
        }

        public override string ToString()
        {
            // Used in log lines; the field order here is Name, Status, StartType.
            return String.Format("P({0},{1},{2})", Name, Status, StartType);
        }

        public string ToRestoreString()
        {
            // Field order is Name;StartType;Status, unlike ToString and the export file columns
            // after Name.
            string str = Name + ";" + StartType.ToString() + ";" + Status.ToString();
            Log.Dbg(Log.LogLevel.DEBUG_NoLog, str);
            return str;
        }
    }
}
