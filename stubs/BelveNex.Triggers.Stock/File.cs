// Stand-in for the maker's stock trigger definitions library: the File trigger type, its binder
// (the settings the product's editor writes) and its enum, with the members that the runtime reads
// and writes. Plain data, no logic.
namespace BelveNex.Triggers.Stock
{
    public class FileTrigger { }
}

namespace BelveNex.Triggers.Stock.Binders
{
    /// <summary>
    /// Whose rights a trigger works with: the process's own, the agent's default account, or the
    /// binder's own account. The SharePoint trigger calls the last two Default and OtherUser.
    /// </summary>
    public enum FileUserMode { Runtime, Agent, Immersation, Default = Agent, OtherUser = Immersation }

    public class FileBinder : TriggerBinder
    {
        public string Folder { get; set; }
        public bool SubFolders { get; set; }
        /// <summary>Wildcards (* and ?) separated by |, on names in Folder or on full paths.</summary>
        public string Include { get; set; }
        public string Exclude { get; set; }
        public bool FileAdded { get; set; }
        public bool FileRemoved { get; set; }
        public bool FileRenamed { get; set; }
        public bool FileModified { get; set; }
        public bool FolderAdded { get; set; }
        public bool FolderRemoved { get; set; }
        public bool FolderRenamed { get; set; }
        public bool FolderModified { get; set; }
        /// <summary>Limits: counts, sizes in KB; -1 (or 0) is no limit.</summary>
        public int FileCount { get; set; } = -1;
        public int FolderCount { get; set; } = -1;
        public int FileSize { get; set; } = -1;
        public int FolderSize { get; set; } = -1;
        /// <summary>Fire for a file only once it can be opened exclusively.</summary>
        public bool WaitForAccess { get; set; }
        /// <summary>The runtime's own polling watcher instead of FileSystemWatcher.</summary>
        public bool IsIntegratedFileSystem { get; set; }
        public FileUserMode UserMode { get; set; }
        public string Username { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }
    }
}
