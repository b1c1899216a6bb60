/*
 * Declares P/Invoke bindings to advapi32 service control manager functions, with the Win32
 * constants and structures they exchange. A caller opens the manager with OpenSCManagerW and a
 * service with OpenServiceW. It then queries that service with QueryServiceStatus or
 * QueryServiceConfigW, or enumerates services with EnumServicesStatusW, and releases each handle
 * with CloseServiceHandle. The constants fall into current-state codes, service-type masks,
 * enumeration state filters and access rights, and each only has meaning in the parameter it is
 * passed to.
 */
using System;
using System.Runtime.InteropServices;

namespace BelveNex.Triggers.Stock.Runtime.Instances.Service
{
    public static class ServiceApi
    {
        /// <summary>
        /// These are values of SERVICE_STATUS.dwCurrentState. They are distinct codes from 1 to 7,
        /// not bit flags, so compare them with equality rather than masking.
        /// </summary>
        public const uint SERVICE_CONTINUE_PENDING = 0x00000005;
        public const uint SERVICE_PAUSE_PENDING = 0x00000006;
        public const uint SERVICE_PAUSED = 0x00000007;
        public const uint SERVICE_RUNNING = 0x00000004;
        public const uint SERVICE_START_PENDING = 0x00000002;
        public const uint SERVICE_STOP_PENDING = 0x00000003;
        public const uint SERVICE_STOPPED = 0x00000001;


        /// <summary>
        /// Generic access right. The service control manager maps it to its own read rights, which
        /// include enumerating services.
        /// </summary>
        public const uint GENERIC_READ = 0x80000000;

        // Service types
        public const uint SERVICE_WIN32_OWN_PROCESS = 0x00000010;
        public const uint SERVICE_WIN32_SHARE_PROCESS = 0x00000020;
        public const uint SERVICE_KERNEL_DRIVER = 0x00000001;
        public const uint SERVICE_FILE_SYSTEM_DRIVER = 0x00000002;
        public const uint SERVICE_RECOGNIZER_DRIVER = 0x00000008;
        /// <summary>
        /// SERVICE_WIN32 is the OR of own-process and share-process (0x10 | 0x20 = 0x30).
        /// SERVICE_DRIVER is the OR of kernel, file-system and recognizer drivers (0x1 | 0x2 | 0x8
        /// = 0xB). Either mask selects a whole group as dwServiceType.
        /// </summary>
        public const uint SERVICE_WIN32 = 0x00000030;
        public const uint SERVICE_DRIVER = 0x0000000B;

        /// <summary>
        /// State filters for EnumServicesStatusW. SERVICE_ACTIVE | SERVICE_INACTIVE (value 3) lists
        /// services in every state.
        /// </summary>
        public const uint SERVICE_ACTIVE = 0x00000001;
        public const uint SERVICE_INACTIVE = 0x00000002;

        // The access rights required to query the status of a service.
        public const uint SERVICE_QUERY_CONFIG = 0x00000001; // for Query dependencies
        /// <summary>
        /// These rights share numeric values with unrelated constants above: 0x1 with
        /// SERVICE_ACTIVE and 0x4 with SERVICE_RUNNING. Only the parameter they are passed to
        /// decides their meaning.
        /// </summary>
        public const uint SERVICE_QUERY_STATUS = 0x00000004; // for GetServicesByState

        //http://www.pinvoke.net/default.aspx/advapi32/OpenSCManager.html
        //https://msdn.microsoft.com/en-us/library/windows/desktop/ms684323(v=vs.85).aspx
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "OpenSCManagerW", SetLastError = true)]
        public static extern IntPtr OpenSCManagerW(string lpMachineName, string lpDatabaseName, uint dwDesiredAccess);

        //http://www.pinvoke.net/default.aspx/advapi32/EnumServicesStatus.html
        //https://msdn.microsoft.com/en-us/library/windows/desktop/ms682637(v=vs.85).aspx
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "EnumServicesStatusW", ExactSpelling = true)]
        public static extern bool EnumServicesStatusW(IntPtr hSCManager, uint dwServiceType, uint dwServiceState
                                , IntPtr lpServices, int cbBufSize, ref int pcbBytesNeeded, ref int lpServicesReturned, ref int lpResumeHandle);

        //http://www.pinvoke.net/default.aspx/advapi32/OpenService.html
        //https://msdn.microsoft.com/en-us/library/windows/desktop/ms684330(v=vs.85).aspx
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "OpenServiceW", SetLastError = true)]
        public static extern IntPtr OpenServiceW(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

        //http://www.pinvoke.net/default.aspx/advapi32/QueryServiceStatus.html
        //https://msdn.microsoft.com/en-us/library/windows/desktop/ms684939(v=vs.85).aspx
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool QueryServiceStatus(IntPtr hService, out SERVICE_STATUS lpServiceStatus);

        //http://www.pinvoke.net/default.aspx/advapi32.closeservicehandle
        //https://msdn.microsoft.com/en-us/library/windows/desktop/ms682028(v=vs.85).aspx
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int CloseServiceHandle(IntPtr hSCObject);

        // Query service config structure check references to understand
        //http://www.pinvoke.net/default.aspx/advapi32/QueryServiceConfig.html?diff=y
        // https://msdn.microsoft.com/en-us/library/windows/desktop/ms684932(v=vs.85).aspx
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError =true, EntryPoint = "QueryServiceConfigW")]
        public static extern bool QueryServiceConfigW(IntPtr hService, IntPtr intPtrQueryConfig, uint cbBufSize, out uint pcbBytesNeeded);

        // second overload to return the result in a structure
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "QueryServiceConfigW", SetLastError = true)]
        public static extern bool QueryServiceConfigW(IntPtr hService, out QUERY_SERVICE_CONFIG lpServiceStatus, uint cbBufSize, out uint pcbBytesNeeded);

        //https://msdn.microsoft.com/en-us/library/windows/desktop/ms684949(v=vs.85).aspx
        public struct SERVICE_STATUS
        {
            /// <summary>
            /// Field order and uint widths follow the native SERVICE_STATUS layout, with C# structs
            /// laid out sequentially by default. Reordering or resizing these fields breaks
            /// marshaling of the QueryServiceStatus out parameter.
            /// </summary>
            public uint dwServiceType;
            /// <summary>
            /// Holds one of the state codes above; for example, 4 means SERVICE_RUNNING.
            /// </summary>
            public uint dwCurrentState;
            public uint dwControlsAccepted;
            public uint dwWin32ExitCode;
            public uint dwServiceSpecificExitCode;
            /// <summary>
            /// dwCheckPoint and dwWaitHint carry progress information while the service is in a
            /// pending state, and a rising checkpoint signals progress.
            /// </summary>
            public uint dwCheckPoint;
            public uint dwWaitHint;
        }
        
        // https://msdn.microsoft.com/en-us/library/windows/desktop/ms684949(v=vs.85).aspx
        public struct ENUM_SERVICE_STATUS
        {
            /// <summary>
            /// The strings are marshaled from native wide-character pointers, matching the Unicode
            /// W entry points. In the buffer EnumServicesStatusW fills, these entries sit back to
            /// back, with their string data stored elsewhere in the same buffer.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pServiceName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDisplayName;
            /// <summary>
            /// Embedded by value, so its seven uints follow the two string pointers directly in
            /// memory.
            /// </summary>
            public SERVICE_STATUS ServiceStatus;
        }

        /// <summary>
        /// Used to retrieve structured information from the system that contains the startup configuration and dependent services for an installed service.
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/ms684950(v=vs.85).aspx
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/ms684932(v=vs.85).aspx
        /// http://www.pinvoke.net/default.aspx/Structures/QUERY_SERVICE_CONFIG.html
        /// http://www.pinvoke.net/default.aspx/advapi32/QueryServiceConfig.html?diff=y
        /// </summary>
        public struct QUERY_SERVICE_CONFIG
        {
            /// <summary>
            /// U4 marshaling fixes each numeric field at four bytes to match the native DWORD.
            /// </summary>
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 dwServiceType;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 dwStartType;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 dwErrorControl;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpBinaryPathName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpLoadOrderGroup;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 dwTagID;
            /// <summary>
            /// In native form this is a sequence of null-separated names ended by an empty string.
            /// Marshaling it as LPWStr reads only up to the first null.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpDependencies;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpServiceStartName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpDisplayName;

        }
    }
}
