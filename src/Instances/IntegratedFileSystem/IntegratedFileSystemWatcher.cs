/*
 * Detects file and directory changes by polling rather than through operating-system
 * notifications. Enabling events records a snapshot of the watched directory. Each CheckFolder
 * call then takes a new snapshot, compares it with the previous one and raises the inherited
 * Created, Deleted, Renamed and Changed events for the differences. Init builds four file
 * comparers and four directory comparers from helper predicates; they decide whether two entries
 * are the same, renamed, updated, or both. Files are reported only when IsFolderMode is false and
 * directories only when it is true. After a pass completes, the new snapshot becomes the baseline
 * for the next one.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Collections.Generic;
using BelveNex.Triggers.Stock.Runtime.Instances.IntegratedFileSystem.Predicates;
using BelveNex.Triggers.Stock.Runtime.Instances.IntegratedFileSystem.Predicates.Helpers;

namespace BelveNex.Triggers.Stock.Runtime.Instances.IntegratedFileSystem
{
    /// <summary>
    /// EnableRaisingEvents, the On methods and Dispose hide the base members with new, so calls
    /// made through a FileSystemWatcher reference reach the base members, not these.
    /// </summary>
    public class IntegratedFileSystemWatcher: FileSystemWatcher, IDisposable
    {
        /// <summary>
        /// Baseline that each pass compares against: taken when events are enabled, then replaced
        /// at the end of each completed CheckFolder pass.
        /// </summary>
        private List<FileInfo> oldFilesInfoList;
        /// <summary>
        /// Snapshot read at the start of the current CheckFolder pass.
        /// </summary>
        private List<FileInfo> newFilesInfoList;

        /// <summary>
        /// Entries found on only one side under fileEqualityComparer: old files with no equal new
        /// file, and new files with no equal old file. CheckFiles rebuilds both lists.
        /// </summary>
        private List<FileInfo> oldAffectedFileInfoList;
        private List<FileInfo> newAffectedFileInfoList;

        /// <summary>
        /// Directory snapshots, playing the same baseline and current roles as the file lists
        /// above.
        /// </summary>
        private List<DirectoryInfo> oldDirectoryInfoList;
        private List<DirectoryInfo> newDirectoriesInfoList;

        /// <summary>
        /// Each comparer pairs a helper predicate with a matching hash function. Plain equality,
        /// rename, update and combined update-and-rename matches are kept apart so that each
        /// difference can be classified.
        /// </summary>
        private EqualityFileComparer fileEqualityComparer;
        private EqualityFileComparer renamedFileEqualityComparer;
        private EqualityFileComparer updatedFileEqualityComparer;
        private EqualityFileComparer updatedRenamedFileEqualityComparer;

        /// <summary>
        /// Directory counterparts of the four file comparers, used the same way by the directory
        /// checks.
        /// </summary>
        private EqualityDirectoryComparer directoryEqualityComparer;
        private EqualityDirectoryComparer renamedDirectoryEqualityComparer;
        private EqualityDirectoryComparer modifiedDirectoryEqualityComparer;
        private EqualityDirectoryComparer modifiedRenamedDirectoryEqualityComparer;

        /// <summary>
        /// Per-pass results. CheckFolder replaces them with empty lists at the start of every
        /// enabled call, then fills and raises them.
        /// </summary>
        private List<FileSystemEventArgs> createdFilesList;
        private List<FileSystemEventArgs> deletedFilesList;
        private List<RenamedEventArgs> renamedFilesList;
        private List<FileSystemEventArgs> updatedFilesList;

        private List<FileSystemEventArgs> deletedDirectories;
        private List<FileSystemEventArgs> createdDirectories;
        private List<FileSystemEventArgs> modifiedDirectories;
        private List<RenamedEventArgs> renamedDirectories;

        /// <summary>
        /// Directory scanned on every pass. It is set from Path in Init or on the first enable, and
        /// is not replaced afterwards while it is non-null.
        /// </summary>
        private DirectoryInfo workingDirectoryInfo;

        private bool disposed;

        /// <summary>
        /// Backing value for the hiding EnableRaisingEvents property. The base watcher's own flag
        /// is kept false.
        /// </summary>
        private bool enableRaisingEvents;

        /// <summary>
        /// Path must be set before events are enabled.
        /// </summary>
        public IntegratedFileSystemWatcher()
        {
            Init();
        }

        public IntegratedFileSystemWatcher(string path) : base(path)
        {
            Init();
        }

        public IntegratedFileSystemWatcher(string path, string filter) : base(path, filter)
        {
            Init();
        }

        /// <summary>
        /// Shared by all constructors. Any exception is wrapped and sent to OnError instead of
        /// thrown, so construction does not fail from this method.
        /// </summary>
        private void Init()
        {
            try
            {
                
                // With the parameterless constructor Path is still empty here, so the directory is
                // resolved later, when events are enabled.
                if (!string.IsNullOrWhiteSpace(this.Path))
                {
                    workingDirectoryInfo = new DirectoryInfo(this.Path);
                }

                fileEqualityComparer = new EqualityFileComparer(predicate: EqualityComparerHelper.EqualsFiles, 
                                                                getHashCode: EqualityComparerHelper.GetHashCodeFiles);

                renamedFileEqualityComparer = new EqualityFileComparer(predicate: EqualityComparerHelper.EqualsRenamedFiles,
                                                                       getHashCode: EqualityComparerHelper.GetHashCodeRenamed);

                updatedFileEqualityComparer = new EqualityFileComparer(predicate: EqualityComparerHelper.EqualsUpdatedFiles, 
                                                                       getHashCode: EqualityComparerHelper.GetHashCodeUpdated);

                updatedRenamedFileEqualityComparer = new EqualityFileComparer(predicate: EqualityComparerHelper.EqualsUpdatedRenamedFiles,
                    getHashCode: EqualityComparerHelper.GetHashCodeUpdatedRenamed);

                directoryEqualityComparer = new EqualityDirectoryComparer(predicate: EqualityComparerHelper.EqualsDirectory,
                                                                          getHashCode: EqualityComparerHelper.GetHashCodeDirectory);

                renamedDirectoryEqualityComparer = new EqualityDirectoryComparer(predicate: EqualityComparerHelper.EqualsRenamedDirectory,
                                                                                 getHashCode: EqualityComparerHelper.GetHashCodeDirectoryRenamed);

                modifiedDirectoryEqualityComparer = new EqualityDirectoryComparer(predicate: EqualityComparerHelper.EqualsModifiedDirectory,
                                                                                  getHashCode: EqualityComparerHelper.GetHashCodeDirectoryModified);

                modifiedRenamedDirectoryEqualityComparer = new EqualityDirectoryComparer(predicate: EqualityComparerHelper.EqualsModifiedRenamedDirectory,
                                                                                         getHashCode: EqualityComparerHelper.GetHashCodeDirectoryModifiedRenamed);

                // Keeping the base watcher's notifications off means events come only from
                // CheckFolder polling. The next line goes through this class's setter, which for
                // false only clears the field.
                base.EnableRaisingEvents = false;
                this.EnableRaisingEvents = false;

                // Starts in file mode: file events are raised and directory events are not.
                IsFolderMode = false;

                disposed = false;
            }
            catch (Exception ex)
            {
                var ex2 = new ErrorEventArgs(new Exception("In Init function.", ex));
                OnError(ex2);
            }
        }

        /// <summary>
        /// Setting true resolves the directory if needed and records the baseline, so changes made
        /// before enabling are not reported; setting it true again retakes the baseline. Setting
        /// false only makes CheckFolder skip its scan.
        /// </summary>
        public new bool EnableRaisingEvents
        {
            get => enableRaisingEvents;
            set
            {
                if (value)
                {
                    // Throws when there is neither a Path nor an earlier directory. Unlike
                    // failures inside Init or CheckFolder, this exception reaches the caller.
                    if (!string.IsNullOrWhiteSpace(Path) && workingDirectoryInfo == null)
                    {
                        workingDirectoryInfo = new DirectoryInfo(Path);
                    }
                    else if (workingDirectoryInfo == null)
                    {
                        throw new Exception("The Path is Null Or Empty");
                    }

                    // Load the list of directories and files
                    oldFilesInfoList = workingDirectoryInfo.GetFiles("*.*", IncludeSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).ToList();
                    // Uses the same pattern and depth as CheckFolder, both chosen by
                    // IncludeSubdirectories, so the baseline and later snapshots are comparable.
                    oldDirectoryInfoList = workingDirectoryInfo.GetDirectories("*.*", IncludeSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).ToList();

                    enableRaisingEvents = true;
                }
                else
                {
                    enableRaisingEvents = false;
                }
            }
        }

        /// <summary>
        /// Both kinds of entry are still scanned and compared in either mode; this flag only
        /// chooses which events are raised.
        /// </summary>
        public bool IsFolderMode { get; set; }

        /// <summary>
        /// The owner must call this repeatedly to detect changes. While events are disabled it only
        /// writes a debug message.
        /// </summary>
        public void CheckFolder()
        {
            if (EnableRaisingEvents)
            {
                try
                {
                    createdFilesList = new List<FileSystemEventArgs>();
                    deletedFilesList = new List<FileSystemEventArgs>();
                    renamedFilesList = new List<RenamedEventArgs>();
                    updatedFilesList = new List<FileSystemEventArgs>();

                    deletedDirectories = new List<FileSystemEventArgs>();
                    createdDirectories = new List<FileSystemEventArgs>();
                    modifiedDirectories = new List<FileSystemEventArgs>();
                    renamedDirectories = new List<RenamedEventArgs>();

                    newFilesInfoList = workingDirectoryInfo.GetFiles("*.*", IncludeSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).ToList();
                    newDirectoriesInfoList = workingDirectoryInfo.GetDirectories("*.*", IncludeSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).ToList();

                    // SequenceEqual checks length and pairwise order. An unchanged tree listed in
                    // the same order passes with no further work, and a mismatch sends only the
                    // differing kind (files or directories) to the detailed checks.
                    var filesEqual = oldFilesInfoList.SequenceEqual(newFilesInfoList, fileEqualityComparer);
                    var directoriesEqual = oldDirectoryInfoList.SequenceEqual(newDirectoriesInfoList, directoryEqualityComparer);
                    if (filesEqual && directoriesEqual) 
                    {
                        System.Diagnostics.Debug.WriteLine("the two folders are the same");
                    }
                    else 
                    {
                        System.Diagnostics.Debug.WriteLine("The two folders are not the same");
                        if (!filesEqual) { CheckFiles(); }
                        if (!directoriesEqual) { CheckDirectories(); }
                    }

                    // Assign the old list with the new one
                    oldFilesInfoList = newFilesInfoList;
                    oldDirectoryInfoList = newDirectoriesInfoList;
                }
                catch (Exception ex)
                {
                    // Reached before the baseline is replaced, so after a failure the next pass
                    // compares against the same old snapshot again.
                    var ex2 = new ErrorEventArgs(new Exception("In CheckFolder function.", ex));
                    OnError(ex2);
                }
            }
            else
            {
                System.Diagnostics.Debug.WriteLine("Events disabled.");
            }
        }

        /// <summary>
        /// Each of these methods logs and then calls the base method, which raises the matching
        /// public event. CheckFiles and CheckDirectories call these hiding versions.
        /// </summary>
        protected virtual new void OnChanged(FileSystemEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine("OnChanged  " + e.Name + " *** " + e.FullPath);

            base.OnChanged(e);
        }

        protected virtual new void OnCreated(FileSystemEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine("OnCreated  " + e.Name + " *** " + e.FullPath);

            base.OnCreated(e);
        }

        protected virtual new void OnDeleted(FileSystemEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine("OnDeleted  " + e.Name + " *** " + e.FullPath);

            base.OnDeleted(e);
        }

        protected virtual new void OnError(ErrorEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine("OnError  " + e.GetException().Message);

            base.OnError(e);
        }

        protected virtual new void OnRenamed(RenamedEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine("OnRenamed  " + e.Name + " *** " + e.FullPath);

            base.OnRenamed(e);
        }

        /// <summary>
        /// Classification runs first and raising follows. Events are raised in the order deleted,
        /// created, renamed, changed, and only outside folder mode.
        /// </summary>
        private void CheckFiles()
        {
            // Except also collapses entries within the first list that the same comparer treats as
            // equal, so duplicates yield one entry.
            oldAffectedFileInfoList = oldFilesInfoList.Except(newFilesInfoList, fileEqualityComparer)
                                                      .ToList();

            newAffectedFileInfoList = newFilesInfoList.Except(oldFilesInfoList, fileEqualityComparer)
                                                      .ToList();


            // The created and deleted checks exclude entries that the rename or update comparers
            // can pair; CheckChangedFiles reports those pairs instead.
            CheckCreatedFiles();
            CheckDeletedFiles();
            CheckChangedFiles();


            if (deletedFilesList.Count > 0)
            {
                foreach (var deleted in deletedFilesList)
                {
                    if (!IsFolderMode)
                    { OnDeleted(deleted); }
                }
            }

            if (createdFilesList.Count > 0)
            {
                foreach (var created in createdFilesList)
                {
                    if (!IsFolderMode)
                    { OnCreated(created); }
                }
            }

            if (renamedFilesList.Count > 0)
            {
                foreach (var renamed in renamedFilesList)
                {
                    if (!IsFolderMode)
                    { OnRenamed(renamed); }
                }
            }

            if (updatedFilesList.Count > 0)
            {
                foreach (var updated in updatedFilesList)
                {
                    if (!IsFolderMode)
                    { OnChanged(updated); }
                }
            }
        }

        private void CheckDeletedFiles()
        {
            // An old affected file counts as deleted only if no file anywhere in the new snapshot
            // matches it as renamed, updated, or both. A file without a parent directory gets an
            // empty directory string.
            deletedFilesList = oldAffectedFileInfoList.Except(newFilesInfoList, renamedFileEqualityComparer)
                                                      .Except(newFilesInfoList, updatedFileEqualityComparer)
                                                      .Except(newFilesInfoList, updatedRenamedFileEqualityComparer)
                                                      .Select(fl => new FileSystemEventArgs(changeType: WatcherChangeTypes.Deleted, 
                                                                                            directory: fl.Directory?.FullName ?? string.Empty, 
                                                                                            name: fl.Name)).ToList();
        }

        private void CheckCreatedFiles()
        {
            // Mirror of the deleted check: a new affected file counts as created only if nothing
            // in the old snapshot matches it under the three pairing comparers.
            createdFilesList = newAffectedFileInfoList.Except(oldFilesInfoList, renamedFileEqualityComparer)
                                                      .Except(oldFilesInfoList, updatedFileEqualityComparer)
                                                      .Except(oldFilesInfoList, updatedRenamedFileEqualityComparer)
                                                      .Select(fl => new FileSystemEventArgs(changeType: WatcherChangeTypes.Created, 
                                                                                            directory: fl.Directory?.FullName ?? string.Empty, 
                                                                                            name: fl.Name)).ToList();
        }

        /// <summary>
        /// Each old affected file is paired with at most one new affected file per category: the
        /// first that Find returns. A match under the combined update-and-rename predicate
        /// satisfies both searches, so that file yields one Renamed and one Changed event.
        /// </summary>
        private void CheckChangedFiles()
        {
            renamedFilesList = new List<RenamedEventArgs>();
            updatedFilesList = new List<FileSystemEventArgs>();

            foreach (var oldFile in oldAffectedFileInfoList)
            {
                var newFileRenamed = newAffectedFileInfoList.Find(file => EqualityComparerHelper.EqualsRenamedFiles(file, oldFile) ||
                                                                          EqualityComparerHelper.EqualsUpdatedRenamedFiles(file, oldFile));

                // Matches without a Directory are skipped, because the event needs a directory
                // path.
                if (newFileRenamed?.Directory != null)
                {
                    // Only the old name is passed, so the event's OldFullPath is built from the
                    // new file's directory.
                    var renamed = new RenamedEventArgs(WatcherChangeTypes.Renamed, newFileRenamed.Directory.FullName, newFileRenamed.Name, oldFile.Name);
                    renamedFilesList.Add(renamed);
                }

                var newFileUpdated = newAffectedFileInfoList.Find(file => EqualityComparerHelper.EqualsUpdatedFiles(file, oldFile) ||
                                                                          EqualityComparerHelper.EqualsUpdatedRenamedFiles(file, oldFile));

                if (newFileUpdated?.Directory != null)
                {
                    var updated = new FileSystemEventArgs(WatcherChangeTypes.Changed, newFileUpdated.Directory.FullName, newFileUpdated.Name);
                    updatedFilesList.Add(updated);
                }
            }
        }

        /// <summary>
        /// Runs only when the directory snapshots differ. Every list is computed in either mode,
        /// but events are raised only in folder mode, in the order created, deleted, renamed,
        /// changed.
        /// </summary>
        private void CheckDirectories()
        {
            CheckDeletedDirectories();
            CheckCreatedDirectories();
            CheckRenamedModifiedDirectories();

            if (createdDirectories.Count > 0)
            {
                foreach (var created in createdDirectories)
                {
                    if (IsFolderMode)
                    { OnCreated(created); }
                }
            }
            
            if (deletedDirectories.Count > 0)
            {
                foreach (var deleted in deletedDirectories)
                {
                    if (IsFolderMode)
                    { OnDeleted(deleted); }
                }
            }

            if (renamedDirectories.Count > 0)
            {
                foreach (var renamed in renamedDirectories)
                {
                    if (IsFolderMode)
                    { OnRenamed(renamed); }
                }
            }

            if (modifiedDirectories.Count > 0)
            {
                foreach (var modified in modifiedDirectories)
                {
                    if (IsFolderMode)
                    { OnChanged(modified); }
                }
            }
        }

        private void CheckDeletedDirectories()
        {
            // Directories have no precomputed affected list. The first Except removes directories
            // that are unchanged under directoryEqualityComparer, and the next three remove those
            // that count as renamed or modified. The parent path becomes the event directory, or
            // empty for a root.
            deletedDirectories = oldDirectoryInfoList.Except(newDirectoriesInfoList, directoryEqualityComparer)
                .Except(newDirectoriesInfoList, renamedDirectoryEqualityComparer)
                .Except(newDirectoriesInfoList, modifiedDirectoryEqualityComparer)
                .Except(newDirectoriesInfoList, modifiedRenamedDirectoryEqualityComparer)
                .Select(fl => new FileSystemEventArgs(WatcherChangeTypes.Deleted, fl.Parent?.FullName ?? string.Empty, fl.Name)).ToList();
        }

        private void CheckCreatedDirectories()
        {
            // Same chain run the other way: new directories with no plain, rename or modify match
            // in the old snapshot are reported as created.
            createdDirectories = newDirectoriesInfoList.Except(oldDirectoryInfoList, directoryEqualityComparer)
                .Except(oldDirectoryInfoList, renamedDirectoryEqualityComparer)
                .Except(oldDirectoryInfoList, modifiedDirectoryEqualityComparer)
                .Except(oldDirectoryInfoList, modifiedRenamedDirectoryEqualityComparer)
                .Select(fl => new FileSystemEventArgs(WatcherChangeTypes.Created, fl.Parent?.FullName ?? string.Empty, fl.Name)).ToList();
        }

        /// <summary>
        /// Scans every old directory, not only those that differ. It appends to
        /// modifiedDirectories, which CheckFolder resets before each pass, while renamedDirectories
        /// is reset here.
        /// </summary>
        private void CheckRenamedModifiedDirectories()
        {
            renamedDirectories = new List<RenamedEventArgs>();

            foreach (var oldDirectory in oldDirectoryInfoList)
            {
                var newDirectoriesRenamed = newDirectoriesInfoList.Find(f => EqualityComparerHelper.EqualsRenamedDirectory(f, oldDirectory) ||
                                                                             EqualityComparerHelper.EqualsModifiedRenamedDirectory(f, oldDirectory));

                if (newDirectoriesRenamed?.Parent != null)
                {
                    var renamed = new RenamedEventArgs(WatcherChangeTypes.Renamed, newDirectoriesRenamed.Parent.FullName, newDirectoriesRenamed.Name, oldDirectory.Name);
                    renamedDirectories.Add(renamed);
                }

                // A directory matching the combined modify-and-rename predicate appears in both
                // the renamed and the modified lists.
                var newDirectoriesModified = newDirectoriesInfoList.Find(f => EqualityComparerHelper.EqualsModifiedDirectory(f, oldDirectory) ||
                                                                              EqualityComparerHelper.EqualsModifiedRenamedDirectory(f, oldDirectory));

                if (newDirectoriesModified?.Parent != null) 
                {
                    var modified = new FileSystemEventArgs(WatcherChangeTypes.Changed, newDirectoriesModified.Parent.FullName, newDirectoriesModified.Name);
                    modifiedDirectories.Add(modified);
                }
            }
        }

        /// <summary>
        /// Because the class lists IDisposable again, disposing through an IDisposable reference
        /// reaches this method. The flag makes repeated calls do nothing; the lists are cleared and
        /// released before the base watcher is disposed.
        /// </summary>
        public new void Dispose()
        {
            if (!disposed)
            {
                createdFilesList?.Clear();
                deletedFilesList?.Clear();
                renamedFilesList?.Clear();
                updatedFilesList?.Clear();
                deletedDirectories?.Clear();
                createdDirectories?.Clear();
                renamedDirectories?.Clear();
                oldFilesInfoList?.Clear();
                newFilesInfoList?.Clear();
                oldDirectoryInfoList?.Clear();
                newDirectoriesInfoList?.Clear();
                oldAffectedFileInfoList?.Clear();
                newAffectedFileInfoList?.Clear();

                createdFilesList = null;
                deletedFilesList = null;
                renamedFilesList = null;
                updatedFilesList = null;
                deletedDirectories = null;
                createdDirectories = null;
                renamedDirectories = null;
                oldFilesInfoList = null;
                newFilesInfoList = null;
                oldDirectoryInfoList = null;
                newDirectoriesInfoList = null;
                oldAffectedFileInfoList = null;
                newAffectedFileInfoList = null;
                base.Dispose();
                disposed = true;
            }
        }

    }
}
