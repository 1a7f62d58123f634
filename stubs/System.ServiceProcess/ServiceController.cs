// Stand-in for System.ServiceProcess, whose ServiceController Mono leaves unimplemented off
// Windows. It holds only what the uninstaller calls. A service's state is a file on the stand-in
// machine, %SYSTEMROOT%\Services\<name>, holding "Running" or "Stopped"; a service with no file
// is running.
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4,
    }

    public class ServiceController
    {
        private readonly string _stateFile;

        public ServiceController(string name, string machineName)
        {
            _stateFile = Path.Combine(Path.Combine(Environment.GetEnvironmentVariable("SYSTEMROOT"), "Services"), name);
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (File.Exists(_stateFile) && File.ReadAllText(_stateFile).Trim() == "Stopped")
                {
                    return ServiceControllerStatus.Stopped;
                }
                return ServiceControllerStatus.Running;
            }
        }

        public void Start()
        {
            SetStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus)
            {
                Thread.Sleep(250);
            }
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_stateFile));
            File.WriteAllText(_stateFile, status.ToString());
        }
    }
}
