/*
 * Declares Windows API imports from advapi32 and kernel32 and two helpers that run a command line
 * under a given user name, domain and password, then block until that process ends.
 * LaunchProcessWithUser hands the credentials to CreateProcessWithLogonW and returns nothing.
 * LaunchProcessAsUser first obtains a logon token with LogonUser, starts the process with
 * CreateProcessAsUser and returns its exit code. On failure both throw an Exception that carries
 * the Win32 error number, and both close their handles in a finally block.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;

namespace BelveNex.Triggers.Stock.Runtime.Instances.SharePoint
{
    internal class Win32
    {
        /// <summary>
        /// INFINITE is passed as the WaitForSingleObject timeout, meaning no time limit, and
        /// WAIT_FAILED is the value that call returns on failure.
        /// </summary>
        const uint INFINITE = uint.MaxValue;
        const uint WAIT_FAILED = uint.MaxValue;

        /// <summary>
        /// The members take the Win32 LOGON32_LOGON_* numbers by counting up: NETWORK is 3, BATCH
        /// 4, SERVICE 5, UNLOCK 7, NETWORK_CLEARTEXT 8 and NEW_CREDENTIALS 9.
        /// </summary>
        [Flags]
        public enum LogonType
        {
            LOGON32_LOGON_INTERACTIVE = 2,
            LOGON32_LOGON_NETWORK,
            LOGON32_LOGON_BATCH,
            LOGON32_LOGON_SERVICE,
            LOGON32_LOGON_UNLOCK = 7,
            LOGON32_LOGON_NETWORK_CLEARTEXT,
            LOGON32_LOGON_NEW_CREDENTIALS
        }

        /// <summary>
        /// The members count up from 0, so WINNT50 is 3.
        /// </summary>
        [Flags]
        public enum LogonProvider
        {
            LOGON32_PROVIDER_DEFAULT = 0,
            LOGON32_PROVIDER_WINNT35,
            LOGON32_PROVIDER_WINNT40,
            LOGON32_PROVIDER_WINNT50
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool LogonUser(String lpszUserName,
                                            String lpszDomain,
                                            String lpszPassword,
                                            LogonType dwLogonType,
                                            LogonProvider dwLogonProvider,
                                            out IntPtr phToken);

        /// <summary>
        /// Sequential layout lets this struct be filled in by the native call through the out
        /// parameter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// The native call reads cb to learn the structure's size, so the launch methods set it
        /// before each call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct STARTUPINFO
        {
            public Int32 cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public Int32 dwX;
            public Int32 dwY;
            public Int32 dwXSize;
            public Int32 dwYSize;
            public Int32 dwXCountChars;
            public Int32 dwYCountChars;
            public Int32 dwFillAttribute;
            public Int32 dwFlags;
            public Int16 wShowWindow;
            public Int16 cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [DllImport("advapi32.dll",
            EntryPoint = "CreateProcessAsUser",
            SetLastError = true,
            CharSet = CharSet.Auto,
            CallingConvention = CallingConvention.StdCall)]
        public static extern bool CreateProcessAsUser(
            IntPtr hToken,
            String lpApplicationName,
            String lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            int dwCreationFlags,
            IntPtr lpEnvironment,
            String lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("advapi32.dll", EntryPoint = "CreateProcessWithLogonW"
            , CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CreateProcessWithLogonW(
            string lpszUsername
            , string lpszDomain
            , string lpszPassword
            , int dwLogonFlags
            , string applicationName
            , string commandLine
            , int creationFlags
            , IntPtr environment
            , string currentDirectory
            , ref STARTUPINFO sui
            , out PROCESS_INFORMATION processInfo);		//Need to specify .lpDesktop := "WinSta0\\Default" on the StartupInfo

        [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError = true)]
        public static extern UInt32 WaitForSingleObject(IntPtr hHandle, UInt32 dwMilliseconds);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetExitCodeProcess(IntPtr hProcess, out uint ExitCode);

        public static void LaunchProcessWithUser(string strCommand, string strDomain, string strName, string strPassword)
        {
            #region Win32 .Net Code
            PROCESS_INFORMATION procInfo = new PROCESS_INFORMATION();
            STARTUPINFO startInfo = new STARTUPINFO();
            bool bResult = false;
            UInt32 uiResultWait = WAIT_FAILED;

            try
            {
                // The logon flags and creation flags are both 0, and the application name is null,
                // so strCommand is taken as the whole command line.
                startInfo.cb = Marshal.SizeOf(startInfo);
                //For security reasons, CreateProcessWithLogonW automatically sets lpDesktop and dwFlag to specific values. This removes your ability to run in an interactive mode.
                bResult = CreateProcessWithLogonW(strName
                                                , strDomain
                                                , strPassword
                                                , 0
                                                , null
                                                , strCommand
                                                , 0 /*NORMAL_PRIORITY_CLASS*/
                                                , IntPtr.Zero
                                                , null
                                                , ref startInfo
                                                , out procInfo);

                // GetLastWin32Error returns the native error code only because the import sets
                // SetLastError = true.
                if (!bResult)
                    throw new Exception("CreateProcessWithLogonW error #" + Marshal.GetLastWin32Error());

                // Blocks the calling thread until the started process exits.
                uiResultWait = WaitForSingleObject(procInfo.hProcess, INFINITE);
                if (uiResultWait == WAIT_FAILED)
                    throw new Exception("WaitForSingleObject error #" + Marshal.GetLastWin32Error());
            }
            finally
            {
                // Runs on every path. If the call to CreateProcessWithLogonW failed, both handles
                // are still zero, and the return values of CloseHandle are not checked.
                CloseHandle(procInfo.hProcess);
                CloseHandle(procInfo.hThread);
            }
            #endregion
        }

        public static UInt32 LaunchProcessAsUser(string strCommand, string strDomain, string strName, string strPassword)
        {
            #region Win32 .Net Code
            // This value is returned only after the process has ended and GetExitCodeProcess has
            // filled it in; on any failure before that, an exception is thrown instead.
            UInt32 exitCode = 0; //bad
            PROCESS_INFORMATION procInfo = new PROCESS_INFORMATION();
            STARTUPINFO startInfo = new STARTUPINFO();
            bool bResult = false;
            IntPtr phUserToken = IntPtr.Zero;
            UInt32 uiResultWait = WAIT_FAILED;

            try
            {
                // An interactive logon with the default provider returns a token in phUserToken
                // for the given account.
                bResult = LogonUser(strName,
                                      strDomain,
                                      strPassword,
                                      LogonType.LOGON32_LOGON_INTERACTIVE,
                                      LogonProvider.LOGON32_PROVIDER_DEFAULT,
                                      out phUserToken);

                if (!bResult)
                    throw new Exception("LogonUser error " + Marshal.GetLastWin32Error());

                startInfo.cb = Marshal.SizeOf(startInfo);
                startInfo.lpDesktop = null; //Need to specify .lpDesktop in startinfo := 'WinSta0\Default' to be interactive

                // The process gets the token's identity, inherits no handles, and has a null
                // environment block and current directory.
                bResult = CreateProcessAsUser(
                    phUserToken,
                    null,
                    strCommand,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    false,
                    0,
                    IntPtr.Zero,
                    null,
                    ref startInfo,
                    out procInfo);

                if (!bResult)
                    throw new Exception("CreateProcessAsUser error " + Marshal.GetLastWin32Error());

                uiResultWait = WaitForSingleObject(procInfo.hProcess, INFINITE);
                if (uiResultWait == WAIT_FAILED)
                    throw new Exception("WaitForSingleObject error " + Marshal.GetLastWin32Error());

                // Called after the wait has returned, so the process has already ended and the
                // value is its final exit code.
                GetExitCodeProcess(procInfo.hProcess, out exitCode);
            }
            finally
            {
                // The logon token is also closed here, after the process handles are no longer
                // needed.
                CloseHandle(phUserToken);
                CloseHandle(procInfo.hProcess);
                CloseHandle(procInfo.hThread);
            }
            #endregion

            return exitCode;
        }
    }
}
