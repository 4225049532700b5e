// Stand-in for System.ServiceProcess.ServiceController, the Windows service control manager's
// client, which Mono does not implement. It controls the one service started under mono-service:
// the service runs while its lock file (SDATA_SERVICE_LOCK, default "Sage SData/Sage.SData.Service.lock")
// holds the id of a live process; Stop ends that process as mono-service expects (SIGTERM), and
// Start runs mono-service on SDATA_SERVICE_EXE (default "Sage SData/Sage.SData.Service.exe") with
// the working folder as the service's folder. Relative paths are taken from the working folder.
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController : Component
    {
        private ServiceControllerStatus? _status;

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        private static string LockFile => Path.GetFullPath(Environment.GetEnvironmentVariable("SDATA_SERVICE_LOCK") ?? Path.Combine("Sage SData", "Sage.SData.Service.lock"));

        private static string ServiceFile => Path.GetFullPath(Environment.GetEnvironmentVariable("SDATA_SERVICE_EXE") ?? Path.Combine("Sage SData", "Sage.SData.Service.exe"));

        // Like the real class, the status is read once and kept until Refresh.
        public ServiceControllerStatus Status => (_status ?? (_status = ReadStatus())).Value;

        public void Refresh()
        {
            _status = null;
        }

        public void Start()
        {
            if (ReadStatus() == ServiceControllerStatus.Running)
                throw new InvalidOperationException($"Service {ServiceName} is already running.");
            string host = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "mono-service.exe");
            var start = new ProcessStartInfo("mono", $"\"{host}\" \"-l:{LockFile}\" \"-d:{Environment.CurrentDirectory}\" \"{ServiceFile}\"") { UseShellExecute = false };
            Process.Start(start).Dispose();
        }

        public void Stop()
        {
            int pid = RunningProcess();
            if (pid == 0)
                throw new InvalidOperationException($"Service {ServiceName} is not running.");
            Process.Start(new ProcessStartInfo("kill", "-TERM " + pid) { UseShellExecute = false }).WaitForExit();
        }

        private static ServiceControllerStatus ReadStatus()
        {
            return RunningProcess() != 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
        }

        private static int RunningProcess()
        {
            try
            {
                int pid = int.Parse(File.ReadAllText(LockFile).Trim());
                return Directory.Exists("/proc/" + pid) ? pid : 0;
            }
            catch (Exception e) when (e is IOException || e is FormatException || e is UnauthorizedAccessException)
            {
                return 0;
            }
        }
    }
}
