// Stand-in for the Windows Service Control Manager (System.ServiceProcess), built only when not on Windows.
// The installed services are the names in env STUB_SERVICES (comma or space separated), each Running at start;
// their state is kept for the whole process.
using System;
using System.Collections.Generic;
using System.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        private static readonly Dictionary<string, ServiceControllerStatus> Services =
            (Environment.GetEnvironmentVariable("STUB_SERVICES") ?? string.Empty)
                .Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToDictionary(name => name, name => ServiceControllerStatus.Running, StringComparer.OrdinalIgnoreCase);

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status
        {
            get
            {
                return Services.TryGetValue(ServiceName, out var status)
                    ? status
                    : throw new InvalidOperationException($"Service {ServiceName} was not found on this computer.");
            }
        }

        public static ServiceController[] GetServices()
        {
            return Services.Keys.Select(name => new ServiceController(name)).ToArray();
        }

        public void Start()
        {
            Services[ServiceName] = ServiceControllerStatus.Running;
        }

        public void Stop()
        {
            Services[ServiceName] = ServiceControllerStatus.Stopped;
        }

        /// <summary>
        /// The real ServiceController polls until the status is reached or the timeout passes. This
        /// stub checks once and throws at once, and Start and Stop change the status immediately.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            if (Status != desiredStatus)
            {
                throw new TimeoutException($"Service {ServiceName} did not reach status {desiredStatus} within {timeout}.");
            }
        }

        public void Dispose()
        {
        }
    }
}
