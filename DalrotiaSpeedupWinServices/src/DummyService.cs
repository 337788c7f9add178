/*
 * Stands in for a Windows service that carries no data: every text property returns an empty
 * string, the constructor marks it stopped and disabled, and Update and Apply do nothing.
 * ParentService and Dependencies return null, so callers that walk these links must check for
 * null. HasChanged always reports false, so this object never shows up as a pending change.
 */
using System.ComponentModel;
using System.ServiceProcess;
using System.Collections.Generic;

namespace Dalrotia.Speedup.WinServices
{
    class DummyService:ServiceBase, IWinService
    {
        public DummyService()
        {
            Name = "";
            Status = ServiceControllerStatus.Stopped;
            StartType = ServiceStartupType.Disabled;
        }
        #region IWinService
        public string Description
        {
            get { return ""; }
        }

        public string DisplayName
        {
            get { return ""; }
        }

        public string ImagePath
        {
            get { return ""; }
        }

        public string Vendor
        {
            get { return ""; }
        }

        public void Update()
        { }

        public void Apply(Dictionary<string, IProfileServiceBase> services, bool permanent)
        { }

        public IWinService ParentService
        {
            get { return null; }
            set { }
        }

        public Dictionary<string, IWinService> Dependencies
        {
            get { return null; }
        }

        public bool HasChanged(bool permanent)
        {
            return false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
    }
}
