// Stand-in for System.ServiceProcess.ServiceController, the .NET Framework client of the Windows
// service control manager, which Mono does not implement (every instance fails to load there).
// It stands for a machine on which no service is installed: GetServices returns none, and a
// controller for any name behaves as Windows does for a service that is not installed: reading
// Status, Start, Stop and WaitForStatus throw InvalidOperationException.
// Compiled as source into BraroRa (006), where it wins over the framework's type (warning CS0436).
// It holds only the members BraroRa calls; ServiceControllerStatus and TimeoutException are
// Mono's own.
using System;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        private readonly string m_Name;

        public ServiceController(string name)
        {
            m_Name = name;
        }

        /// <summary>No service is installed on this machine.</summary>
        public static ServiceController[] GetServices()
        {
            return new ServiceController[0];
        }

        public string ServiceName
        {
            get { return m_Name; }
        }

        public ServiceControllerStatus Status
        {
            get { throw NotFound(); }
        }

        public void Start()
        {
            throw NotFound();
        }

        public void Stop()
        {
            throw NotFound();
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            throw NotFound();
        }

        private InvalidOperationException NotFound()
        {
            return new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", m_Name));
        }
    }
}
