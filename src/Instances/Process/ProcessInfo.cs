/*
 * Describes a running process by its id and executable path, and builds these descriptions either
 * from a window handle or from the whole process list. The path lookup is chosen by Windows major
 * version. Version 6 and later open the process with limited query rights and call
 * QueryFullProcessImageName. Earlier versions need query and memory-read rights and call
 * GetModuleFileNameExW. Both lookups return an empty string on any failure, so callers drop
 * processes whose path cannot be read. Setting FilePath derives Name and Executable, and equality
 * uses the id plus a case-insensitive path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace BelveNex.Triggers.Stock.Runtime.Instances.Process
{
    public class ProcessInfo : IEquatable<ProcessInfo>
    {
        /// <summary>
        /// Backing store for FilePath. The setter also overwrites Name and Executable, so values
        /// assigned to those before FilePath are lost.
        /// </summary>
        private string _FilePath;

        public UInt32 ProcessId { get; set; }
        public string Name { get; set; }
        public string Executable { get; set; }

        public string FilePath
        {
            get { return _FilePath; }
            set
            {
                // Both derived names start as the raw value, so if a Path call throws they keep
                // the full string, and a null path leaves all three null. Example: a path ending
                // in "\app.exe" gives Name "app" and Executable "app.exe".
                _FilePath = value;
                Name = value;
                Executable = value;

                if (value != null)
                {
                    try
                    {
                        Name = Path.GetFileNameWithoutExtension(value);
                    }
                    catch
                    {
                    }

                    try
                    {
                        Executable = Path.GetFileName(value);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Maps a window to its owning process. Returns null for a zero handle, and also when the
        /// path lookup comes back empty, for example because the process cannot be opened.
        /// </summary>
        public static ProcessInfo FromWindowHandle(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
                return null;
            UInt32 pid;
            // The thread id this call returns is not needed; only the out process id is used.
            ProcessApi.GetWindowThreadProcessId(hwnd, out pid);
            string exePath;
            if (System.Environment.OSVersion.Version.Major >= 6)
                exePath = GetExecutablePathAboveVista(pid);
            else
                exePath = GetExecutablePathXP2003(pid);

            if (!string.IsNullOrWhiteSpace(exePath))
            {
                return new ProcessInfo
                {
                    ProcessId = pid,
                    FilePath = exePath
                };
            }

            return null;
        }

        /// <summary>
        /// Opens the process, lists its module handles and reads the file name of the first one.
        /// Returns null if the open, the enumeration or the name read fails. The process handle is
        /// closed in finally even when a call throws.
        /// </summary>
        private static ProcessInfo CreateProcessInfo(UInt32 processId)
        {
            ProcessInfo info = null;
            IntPtr hProcess = ProcessApi.OpenProcess(ProcessApi.PROCESS_QUERY_INFORMATION |
                                                     ProcessApi.PROCESS_VM_READ, false, processId);
            if (hProcess != IntPtr.Zero)
            {
                try
                {
                    UInt32 bytesRequired;
                    // The array has 1024 entries of 4 bytes each, so the byte size passed is 4096.
                    UInt32[] modules = new uint[1024];

                    // this function actually lists all the modules loaded in the process
                    // however, the first element is the name of the executable
                    if (ProcessApi.EnumProcessModules(hProcess, modules, (uint)(modules.Length * 4),
                        out bytesRequired))
                    {
                        UInt32 hMod = modules[0];

                        StringBuilder sb = new StringBuilder(1024);
                        // A zero return means the name could not be read, so info stays null.
                        if (ProcessApi.GetModuleFileNameExW(hProcess, (IntPtr)(long) hMod, sb, sb.Capacity) != 0)
                        {
                            info = new ProcessInfo
                            {
                                ProcessId = processId,
                                FilePath = sb.ToString()
                            };
                        }
                    }
                }
                finally
                {
                    ProcessApi.CloseHandle(hProcess);
                }
            }

            return info;
        }

        /// <summary>
        /// Replaces the list contents with every process whose path can be read. Each callee clears
        /// the list again, so old entries are always dropped.
        /// </summary>
        public static void PopulateProcesses(List<ProcessInfo> processes)
        {
            processes.Clear();

            if (System.Environment.OSVersion.Version.Major >= 6)
                PopulateProcessesVista(processes);
            else
                PopulateProcessesXP(processes);
        }

        public static void PopulateProcessesVista(List<ProcessInfo> processes)
        {
            processes.Clear();

            UInt32[] pids = new UInt32[1024];
            UInt32 bytesRequired;
            // At most 1024 ids fit in the buffer. bytesRequired is the byte count written, so
            // count is that value divided by 4; for example, 400 bytes gives 100 ids.
            if (ProcessApi.EnumProcesses(pids, (UInt32)(pids.Length * 4), out bytesRequired) || bytesRequired == 0)
            {
                UInt32 count = bytesRequired/4;
                for (int i = 0; i < count; ++i)
                {
                    // Ids whose path lookup returns empty are skipped rather than added without a
                    // path.
                    string exePath = GetExecutablePathAboveVista(pids[i]);
                    if (!string.IsNullOrWhiteSpace(exePath))
                    {
                        processes.Add(new ProcessInfo
                        {
                            ProcessId = pids[i],
                            FilePath = exePath
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Same enumeration as PopulateProcessesVista, but each path is read with the memory-read
        /// based lookup.
        /// </summary>
        public static void PopulateProcessesXP(List<ProcessInfo> processes)
        {
            processes.Clear();

            UInt32[] pids = new UInt32[1024];
            UInt32 bytesRequired;
            if (ProcessApi.EnumProcesses(pids, (UInt32)(pids.Length * 4), out bytesRequired) || bytesRequired == 0)
            {
                UInt32 count = bytesRequired/4;
                for (int i = 0; i < count; ++i)
                {
                    string exePath = GetExecutablePathXP2003(pids[i]);
                    if (!string.IsNullOrWhiteSpace(exePath))
                    {
                        processes.Add(new ProcessInfo
                        {
                            ProcessId = pids[i],
                            FilePath = exePath
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Opens the process with limited query rights, asks for its image path with flag 0 and
        /// closes the handle in finally. Any failure or exception yields an empty string, never
        /// null.
        /// </summary>
        public static string GetExecutablePathAboveVista(UInt32 ProcessId)
        {
            StringBuilder sb = new StringBuilder(1024);
            try
            {
                IntPtr hprocess = ProcessApi.OpenProcess(ProcessApi.PROCESS_QUERY_LIMITED_INFORMATION, false,
                    ProcessId);
                if (hprocess != IntPtr.Zero)
                {
                    try
                    {
                        // In/out size: it starts at the buffer capacity of 1024 characters and
                        // receives the written length.
                        Int32 nSize = sb.Capacity;
                        if (ProcessApi.QueryFullProcessImageName(hprocess, 0, sb, out nSize))
                        {
                            return sb.ToString();
                        }
                    }
                    finally
                    {
                        ProcessApi.CloseHandle(hprocess);
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// A null module handle makes GetModuleFileNameExW report the process's main executable.
        /// This needs query and memory-read rights. Failures give an empty string.
        /// </summary>
        private static string GetExecutablePathXP2003(UInt32 processId)
        {
            StringBuilder sb = new StringBuilder(1024);
            try
            {
                IntPtr hprocess = ProcessApi.OpenProcess(ProcessApi.PROCESS_QUERY_INFORMATION |
                                                         ProcessApi.PROCESS_VM_READ, false, processId);
                if (hprocess != IntPtr.Zero)
                {
                    try
                    {
                        if (ProcessApi.GetModuleFileNameExW(hprocess, IntPtr.Zero, sb, sb.Capacity) != 0)
                        {
                            return sb.ToString();
                        }
                    }
                    finally
                    {
                        ProcessApi.CloseHandle(hprocess);
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Enumerates top-level windows and returns the first one whose owning process id equals
        /// ProcessId, or IntPtr.Zero when none does. The callback writes the captured local and
        /// returns false to stop the enumeration at the match.
        /// </summary>
        public IntPtr GetWindowHandle()
        {
            IntPtr window = IntPtr.Zero;
            ProcessApi.EnumWindows(delegate(IntPtr hwnd, int lParam)
            {
                UInt32 pid;
                ProcessApi.GetWindowThreadProcessId(hwnd, out pid);
                if (pid == ProcessId)
                {
                    window = hwnd;
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            return window;
        }

        /// <summary>
        /// A null path contributes 0, so two instances with the same id and no path hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            // The path's hash ignores case, as Equals does.
            return ProcessId.GetHashCode() ^ (FilePath == null ? 0 : StringComparer.InvariantCultureIgnoreCase.GetHashCode(FilePath));
        }

        public override bool Equals(object obj)
        {
            // An object that is not a ProcessInfo casts to null and so compares unequal.
            return this.Equals(obj as ProcessInfo);
        }

        public bool Equals(ProcessInfo other)
        {
            if (other == null)
                return false;

            // Two null paths compare equal, which matches the 0 hash contribution for a null path.
            return other.ProcessId == ProcessId &&
                   string.Equals(other.FilePath, FilePath, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
