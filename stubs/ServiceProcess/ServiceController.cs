// Stand-in for Windows' service control manager (System.ServiceProcess), for machines without it.
// The services are the subkeys of HKLM\SYSTEM\CurrentControlSet\Services, as on Windows
// (DisplayName, Type, Start, DependOnService). The running state, which Windows holds in memory,
// is kept in the value StandInStatus of that key, so that it lasts from one run to the next; a
// service without it is running when Start is 2 (automatic) and stopped otherwise, as after a boot.
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7
    }

    [Flags]
    public enum ServiceType
    {
        KernelDriver = 1, FileSystemDriver = 2, Adapter = 4, RecognizerDriver = 8,
        Win32OwnProcess = 16, Win32ShareProcess = 32, InteractiveProcess = 256
    }

    public class ServiceController
    {
        const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
        const string StatusValue = "StandInStatus";

        public ServiceController(string name)
        {
            ServiceName = name;
            Refresh();
        }

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status { get; private set; }

        public string DisplayName
        {
            get { return (string)GetValue("DisplayName") ?? ServiceName; }
        }

        public ServiceType ServiceType
        {
            get { return (ServiceType)(int)(GetValue("Type") ?? (int)ServiceType.Win32OwnProcess); }
        }

        // The services that name this one in their DependOnService.
        public ServiceController[] DependentServices
        {
            get
            {
                return GetServices().Where(s => s.DependsOn().Contains(ServiceName, StringComparer.OrdinalIgnoreCase)).ToArray();
            }
        }

        public static ServiceController[] GetServices()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey))
            {
                return key == null ? new ServiceController[0]
                    : key.GetSubKeyNames().Select(name => new ServiceController(name)).ToArray();
            }
        }

        // A service not yet seen gets its state after a boot, kept from then on.
        public void Refresh()
        {
            var status = GetValue(StatusValue) as string;
            if (status == null)
            {
                SetStatus(2.Equals(GetValue("Start")) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped);
                return;
            }
            Status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), status);
        }

        // Stops the running services that depend on this one first.
        public void Stop()
        {
            foreach (var dependent in DependentServices.Where(s => s.Status != ServiceControllerStatus.Stopped))
            {
                dependent.Stop();
            }
            SetStatus(ServiceControllerStatus.Stopped);
        }

        // Starts the services this one depends on first; a disabled service can't be started.
        public void Start()
        {
            if (4.Equals(GetValue("Start")))
            {
                throw new InvalidOperationException("Cannot start service " + ServiceName + ": it is disabled.");
            }
            foreach (var name in DependsOn())
            {
                var service = new ServiceController(name);
                if (service.Status != ServiceControllerStatus.Running)
                {
                    service.Start();
                }
            }
            SetStatus(ServiceControllerStatus.Running);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            for (Refresh(); Status != desiredStatus; Refresh())
            {
                if (DateTime.UtcNow > end)
                {
                    throw new TimeoutException("Service " + ServiceName + " did not reach " + desiredStatus);
                }
                Thread.Sleep(100);
            }
        }

        string[] DependsOn()
        {
            return GetValue("DependOnService") as string[] ?? new string[0];
        }

        object GetValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + ServiceName))
            {
                if (key == null)
                {
                    throw new InvalidOperationException("Service " + ServiceName + " was not found.");
                }
                return key.GetValue(name);
            }
        }

        void SetStatus(ServiceControllerStatus status)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + ServiceName, true))
            {
                key.SetValue(StatusValue, status.ToString());
            }
            Status = status;
        }
    }
}
