// Stand-in for the Windows service control manager, compiled into the tool where there is none
// (any system but Windows). Each service is a file in the Services folder beside the program,
// named after the service and holding its status as text, e.g. "Running".
using System;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StopPending = 3,
        Running = 4,
    }

    public class ServiceController
    {
        private readonly string _path;

        private ServiceController(string path)
        {
            _path = path;
            Refresh();
        }

        public string ServiceName
        {
            get { return Path.GetFileName(_path); }
        }

        public ServiceControllerStatus Status
        {
            get;
            private set;
        }

        public bool CanStop
        {
            get { return Status == ServiceControllerStatus.Running; }
        }

        public static ServiceController[] GetServices(string machineName)
        {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Services");
            if (!Directory.Exists(folder)) return new ServiceController[0];
            return Directory.GetFiles(folder).Select(f => new ServiceController(f)).ToArray();
        }

        public void Start()
        {
            File.WriteAllText(_path, ServiceControllerStatus.Running.ToString());
        }

        public void Stop()
        {
            File.WriteAllText(_path, ServiceControllerStatus.Stopped.ToString());
        }

        public void Refresh()
        {
            Status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(_path).Trim());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            Refresh();
            if (Status != desiredStatus)
                throw new TimeoutException("Service '" + ServiceName + "' is " + Status + ", not " + desiredStatus);
        }
    }
}
