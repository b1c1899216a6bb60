using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BelveNex.Triggers.Stock.Runtime.Instances.Service
{
    /// <summary>
    /// One service as the Service Control Manager reported it. Two objects are the same service when
    /// their names match, so one snapshot's services can be paired with the next's.
    /// </summary>
    public class ServiceInfo
    {
        private const int ERROR_MORE_DATA = 234;

        public string Name { get; set; }
        public string DisplayName { get; set; }
        public ServiceApi.SERVICE_STATUS Status { get; set; }
        public int Counter { get; set; }

        public TimeSpan WaitHint
        {
            get { return TimeSpan.FromMilliseconds(Status.dwWaitHint); }
        }

        /// <summary>
        /// Refills the list with the installed services, Win32 services only or drivers as well;
        /// it is left empty when the Service Control Manager cannot be opened.
        /// </summary>
        public static void PopulateServices(List<ServiceInfo> services, bool win32Only)
        {
            services.Clear();
            IntPtr manager = ServiceApi.OpenSCManagerW(null, null, ServiceApi.GENERIC_READ);
            if (manager == IntPtr.Zero)
                return;

            uint type = win32Only ? ServiceApi.SERVICE_WIN32 : ServiceApi.SERVICE_WIN32 | ServiceApi.SERVICE_DRIVER;
            int size = 0, needed = 0, returned = 0, resume = 0;
            int entrySize = Marshal.SizeOf(typeof(ServiceApi.ENUM_SERVICE_STATUS));
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // Each call returns what fits; ERROR_MORE_DATA gives the bytes the rest need and
                // the resume handle carries on from there.
                while (true)
                {
                    bool done = ServiceApi.EnumServicesStatusW(manager, type, ServiceApi.SERVICE_ACTIVE | ServiceApi.SERVICE_INACTIVE,
                        buffer, size, ref needed, ref returned, ref resume);
                    int error = Marshal.GetLastWin32Error();
                    for (int i = 0; i < returned; i++)
                    {
                        var entry = (ServiceApi.ENUM_SERVICE_STATUS)Marshal.PtrToStructure(buffer + i * entrySize, typeof(ServiceApi.ENUM_SERVICE_STATUS));
                        services.Add(new ServiceInfo() { Name = entry.pServiceName, DisplayName = entry.pDisplayName, Status = entry.ServiceStatus });
                    }
                    if (done || error != ERROR_MORE_DATA)
                        break;
                    if (needed > size)
                    {
                        Marshal.FreeHGlobal(buffer);
                        buffer = Marshal.AllocHGlobal(size = needed);
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
                ServiceApi.CloseServiceHandle(manager);
            }
        }

        public bool IsOfState(uint state)
        {
            return Status.dwCurrentState == state;
        }

        /// <summary>The service's status now, or null when it cannot be queried (e.g. it was removed).</summary>
        public ServiceApi.SERVICE_STATUS? GetCurrentStatus()
        {
            ServiceApi.SERVICE_STATUS status = default(ServiceApi.SERVICE_STATUS);
            bool queried = WithService(ServiceApi.SERVICE_QUERY_STATUS, service => ServiceApi.QueryServiceStatus(service, out status));
            return queried ? status : (ServiceApi.SERVICE_STATUS?)null;
        }

        /// <summary>The service's binary path with its arguments, or null when it cannot be queried.</summary>
        public string GetExecutablePath()
        {
            string path = null;
            WithService(ServiceApi.SERVICE_QUERY_CONFIG, service =>
            {
                ServiceApi.QueryServiceConfigW(service, IntPtr.Zero, 0, out uint needed);
                IntPtr buffer = Marshal.AllocHGlobal((int)needed);
                try
                {
                    if (!ServiceApi.QueryServiceConfigW(service, buffer, needed, out needed))
                        return false;
                    path = ((ServiceApi.QUERY_SERVICE_CONFIG)Marshal.PtrToStructure(buffer, typeof(ServiceApi.QUERY_SERVICE_CONFIG))).lpBinaryPathName;
                    return true;
                }
                finally { Marshal.FreeHGlobal(buffer); }
            });
            return path;
        }

        private bool WithService(uint access, Func<IntPtr, bool> query)
        {
            IntPtr manager = ServiceApi.OpenSCManagerW(null, null, ServiceApi.GENERIC_READ);
            if (manager == IntPtr.Zero)
                return false;
            try
            {
                IntPtr service = ServiceApi.OpenServiceW(manager, Name, access);
                if (service == IntPtr.Zero)
                    return false;
                try { return query(service); }
                finally { ServiceApi.CloseServiceHandle(service); }
            }
            finally { ServiceApi.CloseServiceHandle(manager); }
        }

        public override bool Equals(object obj)
        {
            return obj is ServiceInfo other && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return Name == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }
    }
}
