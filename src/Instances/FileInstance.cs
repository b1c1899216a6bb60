/*
 * Watches one configured folder for file and folder events and for count and size limits, and
 * fires the trigger with a parameter set naming the action and the paths or numbers involved. The
 * base class drives the life cycle through its events. Initialized builds the include/exclude
 * matchers, settles the account and creates the watchers. Enabled and Disabled start and stop
 * them, Poll drives the integrated watchers, and Evaluating answers on-demand checks by scanning
 * the folder. Each watcher has a pair of timers: one waits for a missing folder to appear, the
 * other notices when a present folder disappears. Modes other than Runtime reach the folder under
 * an Impersonator or through the chain's ImpersonationManager.
 */
using BelveNex.Resources.Triggers.File;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Binders;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;

namespace BelveNex.Triggers.Stock.Runtime.Instances
{
    /// <summary>
    /// Every handler reads its settings through FileBinder, so the instance only works once Binder
    /// holds a FileBinder. Watcher callbacks, timer callbacks and tasks can run at the same time as
    /// the base-class events.
    /// </summary>
    public class FileInstance :
        TriggerInstance
    {
        /// <summary>
        /// Before timers run only while the folder is missing. Each tick checks for the folder
        /// again and builds the watcher once the folder is found.
        /// </summary>
        private Timer BeforeFileWatcherTimer = null;
        /// <summary>
        /// After timers run while a watcher exists. Each tick confirms the folder is still there
        /// and hands control back to the Before timer when it is gone.
        /// </summary>
        private Timer AfterFileWatcherTimer = null;
        private Timer BeforeFolderWatcherTimer = null;
        private Timer AfterFolderWatcherTimer = null;
        /// <summary>
        /// Milliseconds between ticks for all four timers, so a vanished or reappearing folder is
        /// noticed within about 5 s.
        /// </summary>
        private int Interval = 5000;

        #region Private member variables

        /// <summary>
        /// A null matcher means no filter. Every check in this class reads a null include as "match
        /// all" and a null exclude as "exclude nothing".
        /// </summary>
        private Regex _ExcludeMatcher;
        private Regex _IncludeMatcher;
        /// <summary>
        /// Plain FileSystemWatcher objects, used when the binding is not an integrated file system.
        /// Only the matching pair of fields below is filled for a given binding.
        /// </summary>
        private FileSystemWatcher _FileWatcher;
        private FileSystemWatcher _FolderWatcher;
        /// <summary>
        /// Watchers used when FileBinder.IsIntegratedFileSystem is set. They are driven by Poll
        /// through CheckIFSWatcher, not only by their own events.
        /// </summary>
        private IntegratedFileSystem.IntegratedFileSystemWatcher fileIFSWatcher;
        private IntegratedFileSystem.IntegratedFileSystemWatcher folderIFSWatcher;

        #endregion

        #region Protected properties

        protected FileBinder FileBinder
        {
            // The as-cast gives null for any other binder type, and every member below
            // dereferences the result without checking it.
            get { return Binder as FileBinder; }
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Only subscribes to the base-class events; nothing is watched until the base raises
        /// Initialized and Enabled. The fields start null, so the dispose-before-rebuild checks in
        /// Initialized and the Set* methods see nothing to tear down on the first run.
        /// </summary>
        public FileInstance()
        {
            fileIFSWatcher = null;
            folderIFSWatcher = null;
            _FileWatcher = null;
            _FolderWatcher = null;

            Initialized += new InstanceInitializedHandler(FileInstance_Initialized);
            Evaluating += new EvaluateConditionHandler(FileInstance_Evaluating);
            Enabled += new InstanceEnabledHandler(FileInstance_Enabled);
            Disabled += new InstanceDisabledHandler(FileInstance_Disabled);
            Poll += new PollHandler(FileInstance_Poll);
        }

        /// <summary>
        /// Only integrated-file-system bindings do work on each poll; plain FileSystemWatcher
        /// bindings ignore it. In Runtime mode the check runs on the polling thread's own account.
        /// </summary>
        private void FileInstance_Poll(object sender, PollEventArgs args)
        {
            if (FileBinder.IsIntegratedFileSystem)
            {
                if (FileBinder.UserMode == FileUserMode.Runtime)
                {
                    CheckIFSWatcher();
                }
                else
                {
                    // Assumes InstanceList is a FileInstanceChain. The manager is handed this
                    // instance so that it can run the check under the binder's credentials.
                    ImpersonationManager impersonationManager = (InstanceList as FileInstanceChain).ImpersonationManager;

                    impersonationManager.CheckIFSWatcher(FileBinder, this);
                }
            }
        }

        /// <summary>
        /// Public so that the impersonation path can call it. Either watcher may be null (not
        /// configured, folder missing, or already torn down), and each is checked on its own.
        /// </summary>
        public void CheckIFSWatcher()
        {
            if (fileIFSWatcher != null)
            {
                fileIFSWatcher.CheckFolder();
            }

            if (folderIFSWatcher != null)
            {
                folderIFSWatcher.CheckFolder();
            }
        }

        /// <summary>
        /// Rebuilds all per-run state: old watchers are disposed, the matchers are rebuilt from the
        /// binder, credentials are settled for the Agent and Immersation modes, and then the
        /// watchers are created unless the run is immediate. The order matters, because the watcher
        /// constructors and handlers read the matchers and credentials set here.
        /// </summary>
        void FileInstance_Initialized(object sender, InstanceInitializedEventArgs args)
        {
            // Kill any watcher(s) remaining from a previous execution of the instance
            if (_FileWatcher != null)
            {
                _FileWatcher.EnableRaisingEvents = false;
                _FileWatcher.Dispose();
                _FileWatcher = null;
            }

            // Kill any watcher(s) remaining from a previous execution of the instance
            if (_FolderWatcher != null)
            {
                _FolderWatcher.EnableRaisingEvents = false;
                _FolderWatcher.Dispose();
                _FolderWatcher = null;
            }

            // Kill any watcher(s) remaining from a previous execution of the instance
            if (folderIFSWatcher != null)
            {
                folderIFSWatcher.EnableRaisingEvents = false;
                folderIFSWatcher.Dispose();
                folderIFSWatcher = null;
            }

            // Kill any watcher(s) remaining from a previous execution of the instance
            if (fileIFSWatcher != null)
            {
                fileIFSWatcher.EnableRaisingEvents = false;
                fileIFSWatcher.Dispose();
                fileIFSWatcher = null;
            }

            // Ensure include/exclude lists are ready for reference
            if (!string.IsNullOrWhiteSpace(FileBinder.Include))
                _IncludeMatcher = GetRegexFromPiped(FileBinder.Include, FileBinder.Folder, FileBinder.SubFolders);
            else
                _IncludeMatcher = null;

            // Each list is compiled against FileBinder.Folder and SubFolders, so a change to
            // either takes effect only on the next Initialized. A blank list leaves its matcher
            // null.
            if (!string.IsNullOrWhiteSpace(FileBinder.Exclude))
                _ExcludeMatcher = GetRegexFromPiped(FileBinder.Exclude, FileBinder.Folder, FileBinder.SubFolders);
            else
                _ExcludeMatcher = null;

            // In Agent mode the binder's stored credentials are replaced with the agent's defaults
            // from the callback. If InstanceList or its Callback is null, the binder's own values
            // are kept.
            if (FileBinder.UserMode == FileUserMode.Agent)
            {
                if (InstanceList != null && InstanceList.Callback != null)
                {
                    FileBinder.Username = InstanceList.Callback.GetDefaultUserName();
                    FileBinder.Domain = InstanceList.Callback.GetDefaultDomain();

                    // The stored default password is decrypted with StringManager before use. A
                    // blank value leaves FileBinder.Password as it was.
                    var encryptedDefaultPassword = InstanceList.Callback.GetDefaultPassword();

                    if (!string.IsNullOrWhiteSpace(encryptedDefaultPassword))
                    {
                        var decryptedPassword = string.Empty;
                        var stringManager = new Utilities.v11.StringManager();

                        // The decrypted result comes back through the ref argument. If decryption
                        // yields nothing, decryptedPassword stays empty and an empty password is
                        // stored.
                        stringManager.DecryptBelveNexString(encryptedDefaultPassword, "Invalid variable", false, ref decryptedPassword);

                        FileBinder.Password = decryptedPassword;
                    }

                    // Returning here skips watcher creation entirely. An Agent binding with no
                    // default user therefore watches nothing until it is initialized again.
                    if (string.IsNullOrWhiteSpace(FileBinder.Username))
                    {
                        LogFormat("File trigger failed : Please specify default agent user");
                        return;
                    }
                }
            }

            // Splits a qualified user name so that Impersonator gets user and domain apart.
            // Example: "CORP\jdoe" gives Domain "CORP" and Username "jdoe", while "jdoe@corp"
            // gives Username "jdoe" and Domain "corp". A name with neither character keeps the
            // existing Domain.
            if (FileBinder.UserMode == FileUserMode.Immersation || FileBinder.UserMode == FileUserMode.Agent)
            {
                if (!string.IsNullOrWhiteSpace(FileBinder.Username))
                {
                    if (FileBinder.Username.Contains("\\"))
                    {
                        // Only the first two pieces are used. Anything after a second backslash is
                        // dropped.
                        var user_split = FileBinder.Username.Split('\\');

                        FileBinder.Domain = user_split[0];
                        FileBinder.Username = user_split[1];
                    }
                    else if (FileBinder.Username.Contains("@"))
                    {
                        var user_split = FileBinder.Username.Split('@');

                        FileBinder.Username = user_split[0];
                        FileBinder.Domain = user_split[1];
                    }
                }
            }

            // Create FileSystemWatcher(s) to monitor desired conditions
            if (!args.IsInImmediateMode)
            {
                // FolderModified also needs the file watcher, because changes to files inside the
                // folder count as folder modifications; see the subscriptions in SetFileWatcher.
                if (
                        (
                            FileBinder.FileAdded || FileBinder.FileRemoved || FileBinder.FileRenamed || FileBinder.FileModified
                            || FileBinder.FileCount > 0 || FileBinder.FileSize > 0 || FileBinder.FolderSize > 0
                        )
                        || (FileBinder.FolderModified)
                   )
                {
                    InitFileWatcher();
                }

                // FolderCount needs the folder watcher as well, because a created or renamed
                // subfolder can push the count over the limit.
                if (
                        (
                            (FileBinder.FolderAdded || FileBinder.FolderRemoved || FileBinder.FolderRenamed || FileBinder.FolderModified)
                            || FileBinder.FolderCount > 0
                        )
                   )
                {
                    InitFolderWatcher();
                }

                // The watchers and timers just made stay quiet until the trigger is enabled;
                // Enabled starts them.
                if (!IsEnabled)
                    FileInstance_Disabled(this, new InstanceDisabledEventArgs());
            }
        }

        /// <summary>
        /// Answers a one-off check instead of reacting to events. The status starts at False, so a
        /// binding with no count, size or include/exclude setting never evaluates true.
        /// </summary>
        void FileInstance_Evaluating(object sender, EvaluateConditionEventArgs args)
        {
            args.Status = EvaluationResult.False;

            if (FileBinder.FileCount > 0 || FileBinder.FolderCount > 0 || FileBinder.FileSize > 0 || !string.IsNullOrWhiteSpace(FileBinder.Include) || !string.IsNullOrWhiteSpace(FileBinder.Exclude) || FileBinder.FolderSize > 0)
            {
                if (FileBinder.UserMode == FileUserMode.Runtime)
                {
                    // Short-circuit: when EvaluateFiles succeeds, the folder count is never
                    // checked, and args.Parameters keeps the file result.
                    if (EvaluateFiles(args) || EvaluateFoldersCount(args))
                    {
                        args.Status = EvaluationResult.True;
                    }
                }
                else
                {
                    // The folder scan runs as the binder's account. Disposing the Impersonator at
                    // the end of the using block ends that for the rest of the thread.
                    using (new Impersonator(FileBinder.Username, FileBinder.Domain, FileBinder.Password))
                    {
                        if (EvaluateFiles(args) || EvaluateFoldersCount(args))
                        {
                            args.Status = EvaluationResult.True;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called each time the trigger is switched on, including after Disabled. It restarts or
        /// rebuilds watchers, restarts the right timer of each pair, and optionally fires for
        /// conditions that already hold.
        /// </summary>
        void FileInstance_Enabled(object sender, InstanceEnabledEventArgs args)
        {
            // InitFileWatcher/InitFolderWatcher leave _FileWatcher and _FolderWatcher null (and the
            // Before timer running) when the folder is missing at that moment.
            if (_FileWatcher != null)
            {
                // InitFileWatcher disposes the watcher built at Initialized and makes a fresh one
                // with new timers against the folder as it is now. The rebuilt field may be null,
                // so it is tested again.
                InitFileWatcher();
                if (_FileWatcher != null)
                {
                    _FileWatcher.EnableRaisingEvents = true;
                    AfterFileWatcherTimer.Enabled = true;
                }
            }

            if (_FolderWatcher != null)
            {
                InitFolderWatcher();
                if (_FolderWatcher != null)
                {
                    _FolderWatcher.EnableRaisingEvents = true;
                    AfterFolderWatcherTimer.Enabled = true;
                }
            }

            // Integrated watchers are re-enabled under impersonation for non-Runtime modes,
            // because enabling them reads the folder (which throws while it is missing).
            if (FileBinder.UserMode == FileUserMode.Runtime)
            {
                // Directory.Exists is checked first because enabling the integrated watcher on a
                // missing folder throws. When the folder is missing, the Before timer is restarted
                // further down instead.
                if (fileIFSWatcher != null && Directory.Exists(FileBinder.Folder))
                {
                    fileIFSWatcher.EnableRaisingEvents = true;
                    AfterFileWatcherTimer.Enabled = true;
                }
            }
            else
            {
                using (new Impersonator(FileBinder.Username, FileBinder.Domain, FileBinder.Password))
                {
                    if (fileIFSWatcher != null && Directory.Exists(FileBinder.Folder))
                    {
                        fileIFSWatcher.EnableRaisingEvents = true;
                        AfterFileWatcherTimer.Enabled = true;
                    }
                }
            }

            if (FileBinder.UserMode == FileUserMode.Runtime)
            {
                if (folderIFSWatcher != null && Directory.Exists(FileBinder.Folder))
                {
                    folderIFSWatcher.EnableRaisingEvents = true;
                    AfterFolderWatcherTimer.Enabled = true;
                }
            }
            else
            {
                using (new Impersonator(FileBinder.Username, FileBinder.Domain, FileBinder.Password))
                {
                    if (folderIFSWatcher != null && Directory.Exists(FileBinder.Folder))
                    {
                        folderIFSWatcher.EnableRaisingEvents = true;
                        AfterFolderWatcherTimer.Enabled = true;
                    }
                }
            }

            // Where no watcher runs, the folder is looked for again by the Before timer, which
            // Disabled stopped.
            if (BeforeFileWatcherTimer != null && !AfterFileWatcherTimer.Enabled)
                BeforeFileWatcherTimer.Enabled = true;
            if (BeforeFolderWatcherTimer != null && !AfterFolderWatcherTimer.Enabled)
                BeforeFolderWatcherTimer.Enabled = true;

            // With IgnoreExistingCondition unset, enabling fires at once for limits already
            // exceeded, without waiting for the next file event.
            if (!FileBinder.IgnoreExistingCondition)
            {
                #region Handle conditions currently existing

                // Wait set of conditions:
                // [File::Size = size]
                // [File::Count = count]
                // [File::Folder::Size = size]
                if (FileBinder.FileSize > 0 || FileBinder.FileCount > 0 || FileBinder.FolderSize > 0)
                {
                    InitCheckFiles();
                }

                // End wait set of conditions

                // Wait condition:
                // [File::Folder::Count = count]
                if (FileBinder.FolderCount > 0)
                {
                    // The empty path makes InitCheckFoldersCount skip the per-event filter,
                    // because there is no triggering path at this point.
                    InitCheckFoldersCount(string.Empty);
                }

                // End wait condition
                #endregion Handle conditions currently existing
            }
        }

        /// <summary>
        /// Only pauses the watchers. They and their timers stay allocated so that Enabled can
        /// resume them, and Dispose is what releases them. Initialized also calls this for an
        /// instance that is not enabled.
        /// </summary>
        void FileInstance_Disabled(object sender, InstanceDisabledEventArgs args)
        {
            if (_FileWatcher != null)
            {
                _FileWatcher.EnableRaisingEvents = false;

                BeforeFileWatcherTimer.Enabled = false;
                AfterFileWatcherTimer.Enabled = false;
            }

            if (_FolderWatcher != null)
            {
                _FolderWatcher.EnableRaisingEvents = false;

                BeforeFolderWatcherTimer.Enabled = false;
                AfterFolderWatcherTimer.Enabled = false;
            }

            if (fileIFSWatcher != null)
            {
                fileIFSWatcher.EnableRaisingEvents = false;

                BeforeFileWatcherTimer.Enabled = false;
                AfterFileWatcherTimer.Enabled = false;
            }

            if (folderIFSWatcher != null)
            {
                folderIFSWatcher.EnableRaisingEvents = false;

                BeforeFolderWatcherTimer.Enabled = false;
                AfterFolderWatcherTimer.Enabled = false;
            }

            // A folder that was missing has no watcher, only the Before timer, which would make
            // one while the trigger is disabled.
            if (BeforeFileWatcherTimer != null)
                BeforeFileWatcherTimer.Enabled = false;
            if (BeforeFolderWatcherTimer != null)
                BeforeFolderWatcherTimer.Enabled = false;
        }

        #endregion

        /// <summary>
        /// Runs on a thread-pool thread every Interval while the folder is missing. The timer is
        /// stopped first so that a slow check does not overlap the next tick, and it is restarted
        /// only while the folder is still missing. In Runtime mode, InitFileWatcher then disposes
        /// this timer and sets up a new pair, and the new After timer takes over.
        /// </summary>
        private void BeforeFileWatcherTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            BeforeFileWatcherTimer.Enabled = false;

            if (IsFolderAvailable())
            {
                var msg = $"BeforeFileWatcherTimer_Elapsed: {string.Format(R.FolderAccessible_f, FileBinder.Folder)}";
                Debug.WriteLine(msg);
                LogFormat(msg);

                InitFileWatcher();
            }
            else
            {
                Debug.WriteLine(string.Format(R.FolderNotFound_f, FileBinder.Folder));
                BeforeFileWatcherTimer.Enabled = true;
            }
        }

        /// <summary>
        /// While the folder stays, the timer re-arms itself each Interval. When the folder goes,
        /// the watcher is left as it is and the Before timer starts. Its next success rebuilds the
        /// watcher through InitFileWatcher, which disposes the old one first.
        /// </summary>
        private void AfterFileWatcherTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            AfterFileWatcherTimer.Enabled = false;

            if (!IsFolderAvailable())
            {
                var msg = $"AfterFileWatcherTimer_Elapsed: {string.Format(R.FolderNotFound_f, FileBinder.Folder)}";
                Debug.WriteLine(msg);
                LogFormat(msg);

                BeforeFileWatcherTimer.Enabled = true;
            }
            else
            {
                Debug.WriteLine(string.Format(R.FolderAccessible_f, FileBinder.Folder));
                AfterFileWatcherTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Same cycle as the file-side Before timer, for the folder watcher. Here a still-missing
        /// folder is not written to Debug output.
        /// </summary>
        private void BeforeFolderWatcherTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            BeforeFolderWatcherTimer.Enabled = false;

            if (IsFolderAvailable())
            {
                var msg = $"BeforeFolderWatcherTimer_Elapsed: {string.Format(R.FolderAccessible_f, FileBinder.Folder)}";
                Debug.WriteLine(msg);
                LogFormat(msg);

                InitFolderWatcher();
            }
            else
            {
                BeforeFolderWatcherTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Same cycle as the file-side After timer, for the folder watcher.
        /// </summary>
        private void AfterFolderWatcherTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            AfterFolderWatcherTimer.Enabled = false;

            if (!IsFolderAvailable())
            {
                var msg = $"AfterFolderWatcherTimer_Elapsed: {string.Format(R.FolderNotFound_f, FileBinder.Folder)}";
                Debug.WriteLine(msg);
                LogFormat(msg);

                BeforeFolderWatcherTimer.Enabled = true;
            }
            else
            {
                // folder available then enable the watcher
                AfterFolderWatcherTimer.Enabled = true;
            }
        }

        #region FileWatcher Events

        /// <summary>
        /// IsChanged drops a second Created for the same path within 1.5 s. The firing runs on a
        /// task because FireTriggerFileAdded may block in WaitUntilFileIsAccessible and may rescan
        /// the folder to count files, which would otherwise hold up the watcher's event thread.
        /// </summary>
        private void OnFileAdded(object source, FileSystemEventArgs e)
        {
            if (!IsChanged(e.FullPath))
                return;

            Task.Factory.StartNew(() => FireTriggerFileAdded(e.FullPath));
        }

        /// <summary>
        /// There is no IsChanged check, so a delete is reported even right after an add of the same
        /// path. The include/exclude filter is applied inside FireTriggerFileDeleted, on the
        /// watcher's thread.
        /// </summary>
        private void OnFileDeleted(object source, FileSystemEventArgs e)
        {
            FireTriggerFileDeleted(e.FullPath);
        }

        /// <summary>
        /// Only the new path is tested against include/exclude. Renaming a file into the filtered
        /// set fires, and renaming it out of the set does not.
        /// </summary>
        private void OnFileRenamed(object source, RenamedEventArgs e)
        {
            FireTriggerFileRenamed(e.OldFullPath, e.FullPath);
        }

        /// <summary>
        /// Every event rescans the whole folder, including subfolders when SubFolders is set, on a
        /// task. The path only decides whether the event passes the include/exclude filter.
        /// </summary>
        private void OnFileCount(object source, FileSystemEventArgs e)
        {
            Task.Factory.StartNew(() => InitCheckFilesCount(e.FullPath));
        }

        /// <summary>
        /// Subscribed to both Created and Changed, so one write can start several checks of the
        /// same file. Each check reads the file's length at the time it runs.
        /// </summary>
        private void OnFileSize(object source, FileSystemEventArgs e)
        {
            Task.Factory.StartNew(() => InitCheckFilesSize(e.FullPath));
        }

        /// <summary>
        /// The changed file's path must pass the filter. FireTriggerFolderSize then sums every
        /// matching file in the folder, not just this one.
        /// </summary>
        private void OnFolderSize(object source, FileSystemEventArgs e)
        {
            Task.Factory.StartNew(() => InitCheckFolderSize(e.FullPath));
        }

        #endregion

        #region FolderWatcher Events

        /// <summary>
        /// With FolderCount above zero, FOLDER ADDED fires only when the count after the add
        /// exceeds the limit. Example: with FolderCount 5, six matching subfolders fire and five
        /// fire nothing. The count runs through AsAccount on this watcher thread.
        /// </summary>
        private void OnFolderAdded(object source, FileSystemEventArgs e)
        {
            if (!IsChanged(e.FullPath))
                return;

            long totalFolders = 0;
            if ((_IncludeMatcher == null || _IncludeMatcher.IsMatch(e.FullPath)) &&
                (_ExcludeMatcher == null || !_ExcludeMatcher.IsMatch(e.FullPath)) &&
                (FileBinder.FolderCount <= 0 || AsAccount(() => CheckFoldersCount(out totalFolders))))
            {
                var p = new FiringParameters();
                p.Add("Action","FOLDER ADDED");
                p.Add("Filename",string.Empty);
                p.Add("OldFilename",string.Empty);
                p.Add("Foldername",e.FullPath);
                p.Add("OldFoldername",string.Empty);
                p.Add("NbFiles",string.Empty);
                p.Add("Count", string.Empty);
                p.Add("Size", string.Empty);

                FireTrigger(p);
            }
        }

        /// <summary>
        /// A deleted folder can no longer be inspected, so only the include/exclude filter decides.
        /// There is no IsChanged check.
        /// </summary>
        private void OnFolderDeleted(object source, FileSystemEventArgs e)
        {
            if ((_IncludeMatcher == null || _IncludeMatcher.IsMatch(e.FullPath)) &&
                (_ExcludeMatcher == null || !_ExcludeMatcher.IsMatch(e.FullPath)))
            {
                var p = new FiringParameters();
                p.Add("Action","FOLDER DELETED");
                p.Add("Filename",string.Empty);
                p.Add("OldFilename",string.Empty);
                p.Add("Foldername",e.FullPath);
                p.Add("OldFoldername",string.Empty);
                p.Add("NbFiles",string.Empty);
                p.Add("Count",string.Empty);
                p.Add("Size", string.Empty);

                FireTrigger(p);
            }
        }

        /// <summary>
        /// Like file renames, only the new folder path is matched against include/exclude.
        /// </summary>
        private void OnFolderRenamed(object source, RenamedEventArgs e)
        {
            if ((_IncludeMatcher == null || _IncludeMatcher.IsMatch(e.FullPath)) &&
                (_ExcludeMatcher == null || !_ExcludeMatcher.IsMatch(e.FullPath)))
            {
                var p = new FiringParameters();
                p.Add("Action","FOLDER RENAMED");
                p.Add("Filename",string.Empty);
                p.Add("OldFilename",string.Empty);
                p.Add("Foldername",e.FullPath);
                p.Add("OldFoldername",e.OldFullPath);
                p.Add("NbFiles",string.Empty);
                p.Add("Count",string.Empty);
                p.Add("Size", string.Empty);

                FireTrigger(p);
            }
        }

        /// <summary>
        /// Changed events are raised for files and folders alike; only folders are reported here.
        /// A path that is gone by the time the event is handled fires nothing.
        /// </summary>
        private void OnFolderChanged(object source, FileSystemEventArgs e)
        {
            FileAttributes attributes;
            try
            {
                attributes = File.GetAttributes(e.FullPath);
            }
            catch (FileNotFoundException)
            {
                return;
            }
            catch (DirectoryNotFoundException)
            {
                return;
            }
            // Files also raise Changed on this watcher and are skipped here. Repeats for the same
            // folder path within 1.5 s are dropped by IsChanged, whose state is shared with the
            // file handlers, so an event on a different path in between lets the repeat through.
            if (!attributes.HasFlag(FileAttributes.Directory) || !IsChanged(e.FullPath))
                return;

            if ((_IncludeMatcher == null || _IncludeMatcher.IsMatch(e.FullPath)) && (_ExcludeMatcher == null || !_ExcludeMatcher.IsMatch(e.FullPath)))
            {
                var p = new FiringParameters();
                p.Add("Action", "FOLDER MODIFIED");
                p.Add("Filename", string.Empty);
                p.Add("OldFilename", string.Empty);
                p.Add("Foldername", e.FullPath);
                p.Add("OldFoldername", string.Empty);
                p.Add("NbFiles", string.Empty);
                p.Add("Count", string.Empty);
                p.Add("Size", string.Empty);

                FireTrigger(p);
            }
        }

        /// <summary>
        /// Runs on a task because counting walks the whole folder tree.
        /// </summary>
        private void OnFolderCount(object source, FileSystemEventArgs e)
        {
            Task.Factory.StartNew(() => InitCheckFoldersCount(e.FullPath));
        }

        #endregion

        #region FileWatcher Events Helpers

        /// <summary>
        /// Picks the watcher flavour from IsIntegratedFileSystem. In Runtime mode it builds the
        /// watcher on the current account; in other modes it hands the binder and this instance to
        /// the chain's ImpersonationManager. Called from Initialized, Enabled and the Before timer.
        /// </summary>
        private void InitFileWatcher()
        {
            if (FileBinder.UserMode == FileUserMode.Runtime)
            {
                if (FileBinder.IsIntegratedFileSystem)
                {
                    SetIntegratedFileSystemWatcher();
                }
                else
                {
                    SetFileWatcher();
                }
            }
            else
            {
                ImpersonationManager impersonationManager = (InstanceList as FileInstanceChain).ImpersonationManager;

                if (FileBinder.IsIntegratedFileSystem)
                {
                    impersonationManager.SetIntegratedFileSystemWatcher(FileBinder, this);
                }
                else
                {
                    impersonationManager.SetFileWatcher(FileBinder, this);
                }
            }
        }

        private void InitFolderWatcher()
        {
            if (FileBinder.UserMode == FileUserMode.Runtime)
            {
                if (FileBinder.IsIntegratedFileSystem)
                {
                    SetIntegratedFolderWatcher();
                }
                else
                {
                    SetFolderWatcher();
                }
            }
            else
            {
                ImpersonationManager impersonationManager = (InstanceList as FileInstanceChain).ImpersonationManager;

                if (FileBinder.IsIntegratedFileSystem)
                {
                    impersonationManager.SetIntegratedFolderWatcher(FileBinder, this);
                }
                else
                {
                    impersonationManager.SetFolderWatcher(FileBinder, this);
                }
            }
        }

        /// <summary>
        /// Writes an Information entry through StringManager's guarded helper under a fixed source
        /// name. The message is used as given.
        /// </summary>
        private void LogToEventLog(string Message)
        {
            Utilities.v11.StringManager.GuardedWriteToEventLog("Belvenex Enterprise 2022 Agent", Message, EventLogEntryType.Information);
        }

        /// <summary>
        /// Same as LogToEventLog, but the message is built with string.Format. A Format string
        /// whose placeholders do not match args throws FormatException.
        /// </summary>
        private void LogFormatToEventLog(string Format, params object[] args)
        {
            Utilities.v11.StringManager.GuardedWriteToEventLog("Belvenex Enterprise 2022 Agent", string.Format(Format, args), EventLogEntryType.Information);
        }

        /// <summary>
        /// Rebuilds the file-side integrated watcher from scratch. It stops and disposes both file
        /// timers and any old watcher, then either starts the Before timer (folder missing) or
        /// builds a watcher wired to the binder's flags and starts the After timer. Old
        /// subscriptions go with the disposed objects, so repeated calls do not stack handlers.
        /// </summary>
        public void SetIntegratedFileSystemWatcher()
        {
            Debug.WriteLine(string.Format("Monitoring folder {0}.", FileBinder.Folder));
            LogFormatToEventLog("Monitoring folder {0}.", FileBinder.Folder);

            if (BeforeFileWatcherTimer != null)
            {
                BeforeFileWatcherTimer.Enabled = false;
                BeforeFileWatcherTimer.Dispose();
            }
            if (AfterFileWatcherTimer != null)
            {
                AfterFileWatcherTimer.Enabled = false;
                AfterFileWatcherTimer.Dispose();
            }

            // The new timers are created before the folder check, so both timer fields are
            // non-null after this call. Enabled, Disabled and the Elapsed handlers rely on that.
            BeforeFileWatcherTimer = new Timer();
            BeforeFileWatcherTimer.Elapsed += BeforeFileWatcherTimer_Elapsed;
            BeforeFileWatcherTimer.Interval = Interval;

            AfterFileWatcherTimer = new Timer();
            AfterFileWatcherTimer.Elapsed += AfterFileWatcherTimer_Elapsed;
            AfterFileWatcherTimer.Interval = Interval;

            if (fileIFSWatcher != null)
            {
                fileIFSWatcher.EnableRaisingEvents = false;
                fileIFSWatcher.Dispose();
                fileIFSWatcher = null;
            }

            if (!Directory.Exists(FileBinder.Folder))
            {
                LogFormatToEventLog(R.FolderNotFound_f, FileBinder.Folder);
                BeforeFileWatcherTimer.Enabled = true;
            }
            else
            {
                fileIFSWatcher = new IntegratedFileSystem.IntegratedFileSystemWatcher(FileBinder.Folder);
                // Marks this as the file-side watcher; the folder-side one in
                // SetIntegratedFolderWatcher sets it to true.
                fileIFSWatcher.IsFolderMode = false;

                fileIFSWatcher.Error += _Watcher_Error;
                fileIFSWatcher.IncludeSubdirectories = FileBinder.SubFolders;

                // FolderModified turns on each file handler too, so a folder-modified binding also
                // reports file adds, deletes, renames and changes inside the folder.
                if (FileBinder.FileAdded || FileBinder.FolderModified)
                {
                    fileIFSWatcher.Created += OnFileAdded;
                }
                if (FileBinder.FileRemoved || FileBinder.FolderModified)
                {
                    fileIFSWatcher.Deleted += OnFileDeleted;
                }
                if (FileBinder.FileRenamed || FileBinder.FolderModified)
                {
                    fileIFSWatcher.Renamed += OnFileRenamed;
                }
                if (FileBinder.FileModified || FileBinder.FolderModified)
                {
                    fileIFSWatcher.Changed += FireTriggerFileChanged;
                }
                if (FileBinder.FileCount > 0)
                {
                    // Without FileAdded an added file is counted here; with it, FILE ADDED carries
                    // the count.
                    if (!FileBinder.FileAdded)
                        fileIFSWatcher.Created += OnFileCount;
                    // Renames are counted only when a filter exists, because only then can a
                    // rename move a file into or out of the counted set. With no filter every file
                    // is counted either way.
                    if (!string.IsNullOrWhiteSpace(FileBinder.Include) ||
                        !string.IsNullOrWhiteSpace(FileBinder.Exclude))
                    {
                        fileIFSWatcher.Renamed += OnFileCount;
                    }
                }
                // A size check runs on both creation and every later change, because a file can
                // grow past the limit after it first appears.
                if (FileBinder.FileSize > 0)
                {
                    fileIFSWatcher.Created += OnFileSize;
                    fileIFSWatcher.Changed += OnFileSize;
                }
                if (FileBinder.FolderSize > 0)
                {
                    fileIFSWatcher.Created += OnFolderSize;
                    fileIFSWatcher.Changed += OnFolderSize;
                }

                // Reached only when the folder exists. When this method returns normally, exactly
                // one of the two file timers is running.
                fileIFSWatcher.EnableRaisingEvents = true;
                AfterFileWatcherTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Folder-side twin of SetIntegratedFileSystemWatcher. It uses the folder timers and
        /// folderIFSWatcher and rebuilds them the same way.
        /// </summary>
        public void SetIntegratedFolderWatcher()
        {
            Debug.WriteLine(string.Format("Monitoring folder {0}.", FileBinder.Folder));
            LogFormatToEventLog("Monitoring folder {0}.", FileBinder.Folder);

            if (BeforeFolderWatcherTimer != null)
            {
                BeforeFolderWatcherTimer.Enabled = false;
                BeforeFolderWatcherTimer.Dispose();
            }
            if (AfterFolderWatcherTimer != null)
            {
                AfterFolderWatcherTimer.Enabled = false;
                AfterFolderWatcherTimer.Dispose();
            }

            BeforeFolderWatcherTimer = new Timer();
            BeforeFolderWatcherTimer.Elapsed += BeforeFolderWatcherTimer_Elapsed;
            BeforeFolderWatcherTimer.Interval = Interval;

            AfterFolderWatcherTimer = new Timer();
            AfterFolderWatcherTimer.Elapsed += AfterFolderWatcherTimer_Elapsed;
            AfterFolderWatcherTimer.Interval = Interval;


            if (folderIFSWatcher != null)
            {
                folderIFSWatcher.EnableRaisingEvents = false;
                folderIFSWatcher.Dispose();
                folderIFSWatcher = null;
            }

            if (!Directory.Exists(FileBinder.Folder))
            {
                LogFormatToEventLog(R.FolderNotFound_f, FileBinder.Folder);
                BeforeFolderWatcherTimer.Enabled = true;
            }
            else
            {
                folderIFSWatcher = new IntegratedFileSystem.IntegratedFileSystemWatcher(FileBinder.Folder);

                folderIFSWatcher.Error += _Watcher_Error;
                folderIFSWatcher.IncludeSubdirectories = FileBinder.SubFolders;
                folderIFSWatcher.IsFolderMode = true;

                if (FileBinder.FolderAdded || FileBinder.FolderModified)
                {
                    folderIFSWatcher.Created += OnFolderAdded;
                }
                if (FileBinder.FolderRemoved || FileBinder.FolderModified)
                {
                    folderIFSWatcher.Deleted += OnFolderDeleted;
                }
                if (FileBinder.FolderRenamed || FileBinder.FolderModified)
                {
                    folderIFSWatcher.Renamed += OnFolderRenamed;
                }
                if (FileBinder.FolderModified)
                {
                    folderIFSWatcher.Changed += OnFolderChanged;
                }
                if (FileBinder.FolderCount > 0)
                {
                    // NotifyFilter is assigned here rather than combined, so it replaces whatever
                    // filter the watcher held before.
                    folderIFSWatcher.NotifyFilter = NotifyFilters.DirectoryName;
                    if (!FileBinder.FolderAdded)
                        folderIFSWatcher.Created += OnFolderCount;
                    if (!string.IsNullOrWhiteSpace(FileBinder.Include) ||
                        !string.IsNullOrWhiteSpace(FileBinder.Exclude))
                    {
                        folderIFSWatcher.Renamed += OnFolderCount;
                    }
                }

                folderIFSWatcher.EnableRaisingEvents = true;
                AfterFolderWatcherTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Same rebuild cycle as SetIntegratedFileSystemWatcher, but with a FileSystemWatcher. Its
        /// NotifyFilter starts at zero, and each configured condition ORs in the change kinds its
        /// handler needs.
        /// </summary>
        public void SetFileWatcher()
        {
            Debug.WriteLine(string.Format("Monitoring folder {0}.", FileBinder.Folder));
            LogToEventLog(string.Format("Monitoring folder {0}.", FileBinder.Folder));

            if (BeforeFileWatcherTimer != null)
            {
                BeforeFileWatcherTimer.Enabled = false;
                BeforeFileWatcherTimer.Dispose();
            }
            if (AfterFileWatcherTimer != null)
            {
                AfterFileWatcherTimer.Enabled = false;
                AfterFileWatcherTimer.Dispose();
            }

            BeforeFileWatcherTimer = new Timer();
            BeforeFileWatcherTimer.Elapsed += BeforeFileWatcherTimer_Elapsed;
            BeforeFileWatcherTimer.Interval = Interval;

            AfterFileWatcherTimer = new Timer();
            AfterFileWatcherTimer.Elapsed += AfterFileWatcherTimer_Elapsed;
            AfterFileWatcherTimer.Interval = Interval;

            if (_FileWatcher != null)
            {
                _FileWatcher.EnableRaisingEvents = false;
                _FileWatcher.Dispose();
                _FileWatcher = null;
            }

            if (!Directory.Exists(FileBinder.Folder))
            {
                LogFormatToEventLog(R.FolderNotFound_f, FileBinder.Folder);
                BeforeFileWatcherTimer.Enabled = true;
            }
            else
            {
                _FileWatcher = new FileSystemWatcher();
                _FileWatcher.NotifyFilter = 0;
                _FileWatcher.Error += _Watcher_Error;
                // Overflows of this buffer are reported through _Watcher_Error.
                _FileWatcher.InternalBufferSize = 32896;

                _FileWatcher.IncludeSubdirectories = FileBinder.SubFolders;
                // Path is assigned only after the Directory.Exists check above. Assigning
                // FileSystemWatcher.Path to a folder that does not exist throws ArgumentException.
                _FileWatcher.Path = FileBinder.Folder;

                if (FileBinder.FileAdded || FileBinder.FolderModified)
                {
                    _FileWatcher.NotifyFilter = _FileWatcher.NotifyFilter | NotifyFilters.FileName;
                    _FileWatcher.Created += OnFileAdded;
                }
                else
                {
                    // This is required so the we can evaluate new condition (provided by "Add New Condition") 
                    _FileWatcher.Created += FileWatcherCreated;
                }
                if (FileBinder.FileRemoved || FileBinder.FolderModified)
                {
                    _FileWatcher.NotifyFilter = _FileWatcher.NotifyFilter | NotifyFilters.FileName;
                    _FileWatcher.Deleted += OnFileDeleted;
                }
                if (FileBinder.FileRenamed || FileBinder.FolderModified)
                {
                    _FileWatcher.NotifyFilter = _FileWatcher.NotifyFilter | NotifyFilters.FileName;
                    _FileWatcher.Renamed += OnFileRenamed;
                }
                if (FileBinder.FileModified || FileBinder.FolderModified)
                {
                    // Attribute, last-write and security changes each raise Changed.
                    // FireTriggerFileChanged then narrows these to files and drops repeats.
                    _FileWatcher.NotifyFilter = _FileWatcher.NotifyFilter |  NotifyFilters.FileName | NotifyFilters.Attributes
                                                | NotifyFilters.LastWrite | NotifyFilters.Security;
                    _FileWatcher.Changed += FireTriggerFileChanged;
                }
                if (FileBinder.FileCount > 0)
                {
                    _FileWatcher.NotifyFilter = _FileWatcher.NotifyFilter | NotifyFilters.FileName;
                    if (!FileBinder.FileAdded)
                        _FileWatcher.Created += OnFileCount;
                    if (!string.IsNullOrWhiteSpace(FileBinder.Include) ||
                        !string.IsNullOrWhiteSpace(FileBinder.Exclude))
                    {
                        _FileWatcher.Renamed += OnFileCount;
                    }
                }
                if (FileBinder.FileSize > 0)
                {
                    // Size is added so that growth of an existing file raises Changed for the size
                    // check.
                    _FileWatcher.NotifyFilter = _FileWatcher.NotifyFilter | NotifyFilters.FileName | NotifyFilters.Size;
                    _FileWatcher.Created += OnFileSize;
                    _FileWatcher.Changed += OnFileSize;
                }
                if (FileBinder.FolderSize > 0)
                {
                    _FileWatcher.NotifyFilter = _FileWatcher.NotifyFilter | NotifyFilters.FileName | NotifyFilters.Size;
                    _FileWatcher.Created += OnFolderSize;
                    _FileWatcher.Changed += OnFolderSize;
                }

                // Events start flowing at once, even during Initialized. Initialized then calls
                // Disabled for an instance that is not enabled, which stops them again.
                _FileWatcher.EnableRaisingEvents = true;
                AfterFileWatcherTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Only an exact InternalBufferOverflowException becomes a trigger error. Other errors, and
        /// subclasses of that type, are not reported here.
        /// </summary>
        private void _Watcher_Error(object sender, ErrorEventArgs e)
        {
            if (e.GetException().GetType() == typeof(System.IO.InternalBufferOverflowException))
            {
                RaiseTriggerError(new TriggerErrorEventArgs()
                {
                    Binder = FileBinder,
                    ErrorMessage = e.GetException().Message
                });
            }
        }

        /// <summary>
        /// Folder-side twin of SetFileWatcher. It builds _FolderWatcher with directory-level change
        /// kinds and the folder timers.
        /// </summary>
        public void SetFolderWatcher()
        {
            Debug.WriteLine(string.Format("Monitoring folder {0}.", FileBinder.Folder));
            LogToEventLog(string.Format("Monitoring folder {0}.", FileBinder.Folder));

            if (BeforeFolderWatcherTimer != null)
            {
                BeforeFolderWatcherTimer.Enabled = false;
                BeforeFolderWatcherTimer.Dispose();
            }
            if (AfterFolderWatcherTimer != null)
            {
                AfterFolderWatcherTimer.Enabled = false;
                AfterFolderWatcherTimer.Dispose();
            }

            BeforeFolderWatcherTimer = new Timer();
            BeforeFolderWatcherTimer.Elapsed += BeforeFolderWatcherTimer_Elapsed;
            BeforeFolderWatcherTimer.Interval = Interval;

            AfterFolderWatcherTimer = new Timer();
            AfterFolderWatcherTimer.Elapsed += AfterFolderWatcherTimer_Elapsed;
            AfterFolderWatcherTimer.Interval = Interval;


            if (_FolderWatcher != null)
            {
                _FolderWatcher.EnableRaisingEvents = false;
                _FolderWatcher.Dispose();
                _FolderWatcher = null;
            }

            if (!Directory.Exists(FileBinder.Folder))
            {
                LogFormatToEventLog(R.FolderNotFound_f, FileBinder.Folder);
                BeforeFolderWatcherTimer.Enabled = true;
            }
            else
            {
                _FolderWatcher = new FileSystemWatcher();
                _FolderWatcher.NotifyFilter = 0;
                _FolderWatcher.Error += _Watcher_Error;
                _FolderWatcher.InternalBufferSize = 32896;

                _FolderWatcher.IncludeSubdirectories = FileBinder.SubFolders;
                _FolderWatcher.Path = FileBinder.Folder;

                if (FileBinder.FolderAdded || FileBinder.FolderModified)
                {
                    _FolderWatcher.NotifyFilter = _FolderWatcher.NotifyFilter | NotifyFilters.DirectoryName;
                    _FolderWatcher.Created += OnFolderAdded;
                }
                if (FileBinder.FolderRemoved || FileBinder.FolderModified)
                {
                    _FolderWatcher.NotifyFilter = _FolderWatcher.NotifyFilter | NotifyFilters.DirectoryName;
                    _FolderWatcher.Deleted += OnFolderDeleted;
                }
                if (FileBinder.FolderRenamed || FileBinder.FolderModified)
                {
                    _FolderWatcher.NotifyFilter = _FolderWatcher.NotifyFilter | NotifyFilters.DirectoryName;
                    _FolderWatcher.Renamed += OnFolderRenamed;
                }
                if (FileBinder.FolderModified)
                {
                    // Attributes and Security let attribute or permission changes on a subfolder
                    // reach OnFolderChanged. File-level changes come through the file watcher,
                    // which FolderModified also builds.
                    _FolderWatcher.NotifyFilter = _FolderWatcher.NotifyFilter | NotifyFilters.DirectoryName | NotifyFilters.Attributes
                                                  | NotifyFilters.Security;
                    _FolderWatcher.Changed += OnFolderChanged;
                }
                if (FileBinder.FolderCount > 0)
                {
                    _FolderWatcher.NotifyFilter = _FolderWatcher.NotifyFilter | NotifyFilters.DirectoryName;
                    if (!FileBinder.FolderAdded)
                        _FolderWatcher.Created += OnFolderCount;
                    if (!string.IsNullOrWhiteSpace(FileBinder.Include) ||
                        !string.IsNullOrWhiteSpace(FileBinder.Exclude))
                    {
                        _FolderWatcher.Renamed += OnFolderCount;
                    }
                }

                _FolderWatcher.EnableRaisingEvents = true;
                AfterFolderWatcherTimer.Enabled = true;
            }
        }

        #endregion


        /// <summary>
        /// Runs the scan behind Enabled's check of conditions that already hold, as the binder's
        /// account outside Runtime mode. Any triggers are fired from inside CheckFiles.
        /// </summary>
        private void InitCheckFiles()
        {
            if (FileBinder.UserMode == FileUserMode.Runtime)
            {
                CheckFiles();
            }
            else
            {
                using (new Impersonator(FileBinder.Username, FileBinder.Domain, FileBinder.Password))
                {
                    CheckFiles();
                }
            }
        }

        /// <summary>
        /// Fires TOO MANY FILES when the total number of matching files exceeds FileCount. Example:
        /// with FileCount 3, a fourth matching file gives NbFiles and Count "4". A path that fails
        /// the filter skips the scan entirely.
        /// </summary>
        private void InitCheckFilesCount(string fullPath)
        {
            long totalFiles = 0;
            bool checkOk = false;
            if ((_IncludeMatcher == null || _IncludeMatcher.IsMatch(fullPath)) &&
                (_ExcludeMatcher == null || !_ExcludeMatcher.IsMatch(fullPath)))
            {
                if (FileBinder.UserMode == FileUserMode.Runtime)
                {
                    checkOk = CheckFilesCount(out totalFiles);
                }
                else
                {
                    using (new Impersonator(FileBinder.Username, FileBinder.Domain, FileBinder.Password))
                    {
                        checkOk = CheckFilesCount(out totalFiles);
                    }
                }

                if (checkOk)
                {
                    var p = new FiringParameters();
                    p.Add("Action","TOO MANY FILES");
                    p.Add("Filename",string.Empty);
                    p.Add("OldFilename",string.Empty);
                    p.Add("Foldername",string.Empty);
                    p.Add("OldFoldername",string.Empty);
                    // checkOk is true only when totalFiles exceeds a positive FileCount, so in
                    // this branch the count is always at least FileCount + 1.
                    p.Add("NbFiles", totalFiles > 0 ? totalFiles.ToString() : string.Empty);
                    p.Add("Count", totalFiles > 0 ? totalFiles.ToString() : string.Empty);
                    p.Add("Size", string.Empty);

                    FireTrigger(p);
                }
            }
        }

        /// <summary>
        /// Same pattern for subfolders, firing TOO MANY FOLDERS. An empty fullPath, as Enabled
        /// passes, bypasses the filter, while a path from OnFolderCount must pass it.
        /// </summary>
        private void InitCheckFoldersCount(string fullPath)
        {
            long totalFolders = 0;
            bool checkOk = false;
            if (string.IsNullOrEmpty(fullPath) ||
                ((_IncludeMatcher == null || _IncludeMatcher.IsMatch(fullPath)) &&
                (_ExcludeMatcher == null || !_ExcludeMatcher.IsMatch(fullPath))))
            {
                if (FileBinder.UserMode == FileUserMode.Runtime)
                {
                    checkOk = CheckFoldersCount(out totalFolders);
                }
                else
                {
                    using (new Impersonator(FileBinder.Username, FileBinder.Domain, FileBinder.Password))
                    {
                        checkOk = CheckFoldersCount(out totalFolders);
                    }
                }

                if (checkOk)
                {
                    var p = new FiringParameters();
                    p.Add("Action","TOO MANY FOLDERS");
                    p.Add("Filename",string.Empty);
                    p.Add("OldFilename",string.Empty);
                    p.Add("Foldername",string.Empty);
                    p.Add("OldFoldername",string.Empty);
                    p.Add("NbFiles",string.Empty);
                    p.Add("Count", totalFolders > 0 ? totalFolders.ToString() : string.Empty);
                    p.Add("Size", string.Empty);

                    FireTrigger(p);
                }
            }
        }

        /// <summary>
        /// Filters the path and then runs the size check as the binder's account. Runs on a task
        /// started by OnFileSize.
        /// </summary>
        private void InitCheckFilesSize(string fullPath)
        {
            if ((_IncludeMatcher == null || _IncludeMatcher.IsMatch(fullPath)) &&
                (_ExcludeMatcher == null || !_ExcludeMatcher.IsMatch(fullPath)))
            {
                if (FileBinder.UserMode == FileUserMode.Runtime)
                {
                    FireTriggerFileSize(fullPath);
                }
                else
                {
                    using (new Impersonator(FileBinder.Username, FileBinder.Domain, FileBinder.Password))
                    {
                        FireTriggerFileSize(fullPath);
                    }
                }
            }
        }
        /// <summary>
        /// Filters the path and then sums the folder as the binder's account. Runs on a task
        /// started by OnFolderSize.
        /// </summary>
        private void InitCheckFolderSize(string fullPath)
        {
            if ((_IncludeMatcher == null || _IncludeMatcher.IsMatch(fullPath)) &&
                (_ExcludeMatcher == null || !_ExcludeMatcher.IsMatch(fullPath)))
            {
                if (FileBinder.UserMode == FileUserMode.Runtime)
                {
                    FireTriggerFolderSize(fullPath);
                }
                else
                {
                    using (new Impersonator(FileBinder.Username, FileBinder.Domain, FileBinder.Password))
                    {
                        FireTriggerFolderSize(fullPath);
                    }
                }
            }
        }


        /// <summary>
        /// Runs on a task. With FileCount above zero, the add fires only once the matching-file
        /// total exceeds the limit, and Count carries that total. With FileCount zero or less the
        /// count is skipped, totalFiles stays 0 and Count is empty. WaitForAccess delays the firing
        /// until the file can be opened.
        /// </summary>
        private void FireTriggerFileAdded(string fullPath)
        {
            long totalFiles = 0;
            if ((_IncludeMatcher == null || _IncludeMatcher.IsMatch(fullPath)) &&
                (_ExcludeMatcher == null || !_ExcludeMatcher.IsMatch(fullPath)) &&
                (FileBinder.FileCount <= 0 || AsAccount(() => CheckFilesCount(out totalFiles))))
            {
                if (FileBinder.WaitForAccess)
                {
                    WaitUntilFileIsAccessible(fullPath);
                }

                var p = new FiringParameters();
                p.Add("Action", "FILE ADDED");
                p.Add("Filename", fullPath);
                p.Add("OldFilename", string.Empty);
                p.Add("Foldername", string.Empty);
                p.Add("OldFoldername", string.Empty);
                p.Add("NbFiles", string.Empty);
                p.Add("Count", totalFiles > 0 ? totalFiles.ToString() : string.Empty);
                p.Add("Size", string.Empty);

                FireTrigger(p);
            }
        }

        private void FireTriggerFileDeleted(string fullPath)
        {
            if ((_IncludeMatcher == null || _IncludeMatcher.IsMatch(fullPath)) &&
                (_ExcludeMatcher == null || !_ExcludeMatcher.IsMatch(fullPath)))
            {
                var p = new FiringParameters();
                p.Add("Action","FILE DELETED");
                p.Add("Filename",fullPath);
                p.Add("OldFilename",string.Empty);
                p.Add("Foldername",string.Empty);
                p.Add("OldFoldername",string.Empty);
                p.Add("NbFiles",string.Empty);
                p.Add("Count",string.Empty);
                p.Add("Size", string.Empty);

                FireTrigger(p);
            }
        }

        /// <summary>
        /// The old path is passed through only as OldFilename; it plays no part in the filter.
        /// </summary>
        private void FireTriggerFileRenamed(string oldFullPath, string fullPath)
        {
            if ((_IncludeMatcher == null || _IncludeMatcher.IsMatch(fullPath)) &&
                (_ExcludeMatcher == null || !_ExcludeMatcher.IsMatch(fullPath)))
            {
                var p = new FiringParameters();
                p.Add("Action","FILE RENAMED");
                p.Add("Filename",fullPath);
                p.Add("OldFilename",oldFullPath);
                p.Add("Foldername",string.Empty);
                p.Add("OldFoldername",string.Empty);
                p.Add("NbFiles",string.Empty);
                p.Add("Count",string.Empty);
                p.Add("Size", string.Empty);

                FireTrigger(p);
            }
        }

        /// <summary>
        /// A file (or its folder) deleted before this runs makes GetAttributes throw
        /// FileNotFoundException (DirectoryNotFoundException), which ends the handler without firing.
        /// </summary>
        private void FireTriggerFileChanged(object source, FileSystemEventArgs e)
        {
            try
            {
                FileAttributes attributes = File.GetAttributes(e.FullPath);
                // Changes to a subfolder also arrive here; only files are reported as FILE
                // MODIFIED.
                if (attributes.HasFlag(FileAttributes.Directory))
                {
                    return;
                }
                // A Changed that follows a Created for the same path within 1.5 s is dropped,
                // because OnFileAdded or FileWatcherCreated already recorded that path.
                if (!IsChanged(e.FullPath))
                    return;

                if ((_IncludeMatcher == null || _IncludeMatcher.IsMatch(e.FullPath)) &&
                    (_ExcludeMatcher == null || !_ExcludeMatcher.IsMatch(e.FullPath)))
                {
                    var p = new FiringParameters();
                    p.Add("Action", "FILE MODIFIED");
                    p.Add("Filename", e.FullPath);
                    p.Add("OldFilename", string.Empty);
                    p.Add("Foldername", string.Empty);
                    p.Add("OldFoldername", string.Empty);
                    p.Add("NbFiles", string.Empty);
                    p.Add("Count", string.Empty);
                    p.Add("Size", string.Empty);

                    if (FileBinder.WaitForAccess)
                    {
                        // The wait, which has no limit, runs on a task as FILE ADDED's does, so the
                        // watcher's thread goes on with the next events.
                        Task.Factory.StartNew(() => { WaitUntilFileIsAccessible(e.FullPath); FireTrigger(p); });
                        return;
                    }

                    FireTrigger(p);
                }
            }
            catch (FileNotFoundException)
            {
                return;
            }
            catch (DirectoryNotFoundException)
            {
                return;
            }
        }


        /// <summary>
        /// Compares the file's length in kilobytes, as a float, against FileSize, and fires with
        /// Size in bytes. Example: 2,100 bytes is about 2.05 KB, which exceeds a FileSize of 2 and
        /// fires with Size 2100. An empty file never fires.
        /// </summary>
        private void FireTriggerFileSize(string fullPath)
        {
            if (FileBinder.WaitForAccess)
            {
                WaitUntilFileIsAccessible(fullPath);
            }

            var fileInfo = new FileInfo(fullPath);
            if (fileInfo.Length > 0)
            {
                var fileSize = (float)((fileInfo.Length) / 1024.0);
                if (fileSize > FileBinder.FileSize)
                {
                    if (fileSize > FileBinder.FileSize)
                    {
                        //trigger file size exist
                        var p = new FiringParameters();
                        p.Add("Action","ONE FILE TOO BIG");
                        p.Add("Filename",fullPath);
                        p.Add("OldFilename",string.Empty);
                        p.Add("Foldername",string.Empty);
                        p.Add("OldFoldername",string.Empty);
                        p.Add("NbFiles",string.Empty);
                        p.Add("Count",string.Empty);
                        p.Add("Size",fileInfo.Length);

                        FireTrigger(p);
                    }
                }
            }
        }

        /// <summary>
        /// The return value is ignored. The call only records the path and time, so a Changed for
        /// this new file within 1.5 s is dropped by FireTriggerFileChanged.
        /// </summary>
        private void FileWatcherCreated(object sender, FileSystemEventArgs e)
        {
            //check if file modified already added 
            IsChanged(e.FullPath);
        }

        /// <summary>
        /// State for IsChanged, shared by every file and folder handler on this instance. It is
        /// only read or written inside onChangedLock.
        /// </summary>
        private int LastFileChangedTickCount { get; set; }
        private string LastFileChangedFullPath { get; set; }

        private object onChangedLock = new object();
        /// <summary>
        /// Returns false for a repeat of the last seen path within 1500 ms. The stored time moves
        /// forward on every call, so the window slides. Example: path A at tick 1000 returns true,
        /// A at 1800 (800 later) returns false, and A at 3200 (1400 after 1800) returns false
        /// again. Any other path in between resets the comparison.
        /// </summary>
        private bool IsChanged(string fullPath)
        {
            var returnValue = true;
            try
            {
                lock (onChangedLock)
                {
                    var tickCount = Environment.TickCount;
                    // A stored tick of exactly 0 is read as "nothing recorded", so the first call,
                    // or one recorded at tick 0, always returns true.
                    if (!string.IsNullOrWhiteSpace(LastFileChangedFullPath) && LastFileChangedTickCount != 0)
                    {
                        // Environment.TickCount wraps from int.MaxValue to int.MinValue after
                        // about 24.9 days; the subtraction still yields the right small difference
                        // across the wrap because int arithmetic is unchecked. For example
                        // (int.MinValue + 5) - (int.MaxValue - 4) gives 10.
                        if (tickCount - LastFileChangedTickCount < 1500)
                        {
                            if (LastFileChangedFullPath.Equals(fullPath))
                                returnValue = false;
                        }
                    }

                    LastFileChangedTickCount = tickCount;
                    LastFileChangedFullPath = fullPath;
                }
            }
            catch (Exception ex)
            {
                // Any failure counts as "not changed", so the event is dropped rather than fired.
                Debug.WriteLine(ex.Message + " --- " + ex.StackTrace);
                returnValue = false;
            }

            return returnValue;
        }


        /// <summary>
        /// WaitForAccess waits on the changed file before the folder is summed. A changed file of
        /// length 0 skips the rescan.
        /// </summary>
        private void FireTriggerFolderSize(string fullPath)
        {
            if (FileBinder.WaitForAccess)
            {
                WaitUntilFileIsAccessible(fullPath);
            }

            var fileInfo = new FileInfo(fullPath);
            if (fileInfo.Length > 0)
            {
                CheckFolderSize();
            }
        }

        /// <summary>
        /// Detaches from the base events first, so that no new Initialized or Enabled can rebuild
        /// watchers during teardown. Removing a freshly created delegate works because delegate
        /// equality compares target and method. Watchers are stopped before they are disposed, and
        /// timers are disposed whether or not a watcher existed.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            Initialized -= new InstanceInitializedHandler(FileInstance_Initialized);
            Evaluating -= new EvaluateConditionHandler(FileInstance_Evaluating);
            Poll -= new PollHandler(FileInstance_Poll);
            Enabled -= new InstanceEnabledHandler(FileInstance_Enabled);
            Disabled -= new InstanceDisabledHandler(FileInstance_Disabled);

            if (_FileWatcher != null)
            {
                _FileWatcher.EnableRaisingEvents = false;
                _FileWatcher.Dispose();
                _FileWatcher = null;

                BeforeFileWatcherTimer.Enabled = false;
                AfterFileWatcherTimer.Enabled = false;
            }

            if (fileIFSWatcher != null)
            {
                fileIFSWatcher.EnableRaisingEvents = false;
                fileIFSWatcher.Dispose();
                fileIFSWatcher = null;

                BeforeFileWatcherTimer.Enabled = false;
                AfterFileWatcherTimer.Enabled = false;
            }

            // Reached even when no watcher exists, for example while a missing folder is being
            // polled, so the Before timer is released as well.
            if (BeforeFileWatcherTimer != null)
                BeforeFileWatcherTimer.Dispose();
            if (AfterFileWatcherTimer != null)
                AfterFileWatcherTimer.Dispose();

            if (_FolderWatcher != null)
            {
                _FolderWatcher.EnableRaisingEvents = false;
                _FolderWatcher.Dispose();
                _FolderWatcher = null;

                BeforeFolderWatcherTimer.Enabled = false;
                AfterFolderWatcherTimer.Enabled = false;
            }

            if (folderIFSWatcher != null)
            {
                folderIFSWatcher.EnableRaisingEvents = false;
                folderIFSWatcher.Dispose();
                folderIFSWatcher = null;

                BeforeFolderWatcherTimer.Enabled = false;
                AfterFolderWatcherTimer.Enabled = false;
            }

            if (BeforeFolderWatcherTimer != null)
                BeforeFolderWatcherTimer.Dispose();
            if (AfterFolderWatcherTimer != null)
                AfterFolderWatcherTimer.Dispose();
        }

        #region Init checks helpers

        /// <summary>
        /// Scans the folder once and may fire up to three triggers: the first file over FileSize
        /// (ONE FILE TOO BIG), then TOO MANY FILES, then FOLDER TOO BIG. It returns true if any of
        /// them fired. A missing folder returns false without scanning.
        /// </summary>
        public bool CheckFiles()
        {
            bool returnBool = false;
            bool checkOk = false;

            if (!Directory.Exists(FileBinder.Folder))
                return returnBool;

            var searchOption = SearchOption.TopDirectoryOnly;
            if (FileBinder.SubFolders)
                searchOption = SearchOption.AllDirectories;
            string[] files = Directory.GetFiles(FileBinder.Folder, "*", searchOption);

            long totalFiles = 0;
            long totalFolderSize = 0;

            foreach (string s in files)
            {
                FileInfo fileInfo = new FileInfo(s);

                if ((_IncludeMatcher == null || _IncludeMatcher.IsMatch(fileInfo.FullName)) &&
                    (_ExcludeMatcher == null || !_ExcludeMatcher.IsMatch(fileInfo.FullName)))
                {
                    if (FileBinder.FileSize > 0)
                    {
                        // checkOk limits the per-file size trigger to the first oversized file
                        // found, however many exceed the limit.
                        if (!checkOk)
                        {
                            if (fileInfo.Length > 0)
                            {
                                // The kilobyte value is truncated to an int before the comparison.
                                // Example: 3,000 bytes gives 2 and does not exceed a FileSize of
                                // 2, while 3,072 bytes gives 3 and does.
                                int fileSize = (int)((fileInfo.Length) / 1024.0);
                                if (fileSize > FileBinder.FileSize)
                                {
                                    checkOk = true;
                                    returnBool = true;

                                    var p = new FiringParameters();
                                    p.Add("Action","ONE FILE TOO BIG");
                                    p.Add("Filename",fileInfo.FullName);
                                    p.Add("OldFilename",string.Empty);
                                    p.Add("Foldername",string.Empty);
                                    p.Add("OldFoldername", string.Empty);
                                    p.Add("NbFiles",string.Empty);
                                    p.Add("Count", string.Empty);
                                    p.Add("Size", fileInfo.Length);

                                    FireTrigger(p);

                                }
                            }
                        }
                    }
                    if (FileBinder.FileCount > 0)
                    {
                        totalFiles++;
                    }
                    if (FileBinder.FolderSize > 0)
                    {
                        totalFolderSize = totalFolderSize + fileInfo.Length;
                    }
                }
            }

            // Only files that passed the filter were counted. Example: with FileCount 10, eleven
            // matching files fire with NbFiles and Count 11.
            if (FileBinder.FileCount > 0)
            {
                if (totalFiles > FileBinder.FileCount)
                {
                    returnBool = true;
                    var p = new FiringParameters();
                    p.Add("Action","TOO MANY FILES");
                    p.Add("Filename",string.Empty);
                    p.Add("OldFilename",string.Empty);
                    p.Add("Foldername",string.Empty);
                    p.Add("OldFoldername",string.Empty);
                    p.Add("NbFiles",totalFiles);
                    p.Add("Count",totalFiles);
                    p.Add("Size",string.Empty);

                    FireTrigger(p);
                }
            }

            if (FileBinder.FolderSize > 0)
            {
                if (totalFolderSize > 0)
                {
                    // Truncated like the per-file size. Example: 10,300 bytes gives 10 and does
                    // not exceed a FolderSize of 10.
                    int folderSize = (int)((totalFolderSize) / 1024.0);
                    if (folderSize > FileBinder.FolderSize)
                    {
                        returnBool = true;
                        //trigger folder size exist
                        var p = new FiringParameters();
                        p.Add("Action", "FOLDER TOO BIG");
                        p.Add("Filename", string.Empty);
                        p.Add("OldFilename", string.Empty);
                        p.Add("Foldername", string.Empty);
                        p.Add("OldFoldername", string.Empty);
                        p.Add("NbFiles", string.Empty);
                        p.Add("Count", string.Empty);
                        p.Add("Size", totalFolderSize);

                        FireTrigger(p);
                    }
                }
            }

            return returnBool;
        }

        /// <summary>
        /// Runs a count as the trigger's account, as InitCheckFilesCount and InitCheckFoldersCount do.
        /// OnFolderAdded calls it on the watcher's thread, so a failed logon is logged and counts as
        /// no limit passed instead of throwing there.
        /// </summary>
        private bool AsAccount(Func<bool> count)
        {
            if (FileBinder.UserMode == FileUserMode.Runtime)
                return count();
            try
            {
                using (new Impersonator(FileBinder.Username, FileBinder.Domain, FileBinder.Password))
                    return count();
            }
            catch (Win32Exception ex)
            {
                LogFormat(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Counts files that pass include/exclude, across subfolders when SubFolders is set.
        /// totalFiles is 0 whenever the limit is zero or less or the folder is missing, and the
        /// method returns false then.
        /// </summary>
        private bool CheckFilesCount(out long totalFiles)
        {
            totalFiles = 0;
            if (FileBinder.FileCount <= 0 || !Directory.Exists(FileBinder.Folder))
                return false;

            var searchOption = SearchOption.TopDirectoryOnly;
            if (FileBinder.SubFolders)
                searchOption = SearchOption.AllDirectories;
            var files = Directory.GetFiles(FileBinder.Folder, "*", searchOption);

            foreach (var s in files)
            {
                if ((_IncludeMatcher == null || _IncludeMatcher.IsMatch(s)) &&
                    (_ExcludeMatcher == null || !_ExcludeMatcher.IsMatch(s)))
                {
                    totalFiles++;
                }
            }

            // The comparison is strictly greater: a count equal to FileCount does not trigger.
            return totalFiles > FileBinder.FileCount;
        }

        /// <summary>
        /// Subfolder counterpart of CheckFilesCount. Folder paths are matched against the same
        /// include/exclude patterns as file paths.
        /// </summary>
        private bool CheckFoldersCount(out long totalFolders)
        {
            totalFolders = 0;
            if (FileBinder.FolderCount <= 0 || !Directory.Exists(FileBinder.Folder))
                return false;

            var searchOption = SearchOption.TopDirectoryOnly;
            if (FileBinder.SubFolders)
                searchOption = SearchOption.AllDirectories;
            var subFolders = Directory.GetDirectories(FileBinder.Folder, "*", searchOption);

            foreach (var subFolder in subFolders)
            {
                if ((_IncludeMatcher == null || _IncludeMatcher.IsMatch(subFolder)) &&
                    (_ExcludeMatcher == null || !_ExcludeMatcher.IsMatch(subFolder)))
                {
                    totalFolders++;
                }
            }

            return totalFolders > FileBinder.FolderCount;
        }

        /// <summary>
        /// Sums the lengths of all matching files and fires FOLDER TOO BIG when the total in
        /// kilobytes exceeds FolderSize. It does not check FolderSize itself; its caller is
        /// subscribed only when FolderSize is above zero.
        /// </summary>
        public void CheckFolderSize()
        {
            if (!Directory.Exists(FileBinder.Folder))
                return;

            var searchOption = SearchOption.TopDirectoryOnly;
            if (FileBinder.SubFolders)
                searchOption = SearchOption.AllDirectories;
            string[] files = Directory.GetFiles(FileBinder.Folder, "*", searchOption);

            long totalFolderSize = 0;

            foreach (string s in files)
            {
                FileInfo fileInfo = new FileInfo(s);

                if ((_IncludeMatcher == null || _IncludeMatcher.IsMatch(fileInfo.FullName)) &&
                    (_ExcludeMatcher == null || !_ExcludeMatcher.IsMatch(fileInfo.FullName)))
                {
                    totalFolderSize = totalFolderSize + fileInfo.Length;
                }
            }

            if (totalFolderSize > 0)
            {
                // Kept as a float, so fractions count. Example: 10,300 bytes is about 10.06 KB,
                // which exceeds a FolderSize of 10 and fires with Size 10300.
                var folderSize = (float)((totalFolderSize) / 1024.0);
                if (folderSize > FileBinder.FolderSize)
                {
                    //trigger folder size exist
                    var p = new FiringParameters();
                    p.Add("Action","FOLDER TOO BIG");
                    p.Add("Filename",string.Empty);
                    p.Add("OldFilename",string.Empty);
                    p.Add("Foldername",string.Empty);
                    p.Add("OldFoldername",string.Empty);
                    p.Add("NbFiles",string.Empty);
                    p.Add("Count",string.Empty);
                    p.Add("Size", totalFolderSize);

                    FireTrigger(p);
                }
            }
        }
        #endregion

        /// <summary>
        /// In Runtime mode this is a plain existence check on the timer thread. Other modes go
        /// through the ImpersonationManager with this instance.
        /// </summary>
        private bool IsFolderAvailable()
        {
            bool returnBool = false;

            if (FileBinder.UserMode == FileUserMode.Runtime)
            {
                returnBool = Directory.Exists(FileBinder.Folder);

                return returnBool;
            }

            // Assumes, as elsewhere, that InstanceList is a FileInstanceChain.
            var impersonationManager = (InstanceList as FileInstanceChain).ImpersonationManager;

            bool isNetworkShareAvailable = impersonationManager.IsNetworkShareAvailable(FileBinder, this);

            return isNetworkShareAvailable;
        }

        /// <summary>
        /// Bounds the existence check to one second, because Directory.Exists on an unreachable
        /// share can block far longer. A check still running after 1000 ms counts as unavailable.
        /// </summary>
        public bool IsNetworkShareAvailable()
        {
            var folderAvailableCheck = new Task<bool>(() =>
            {
                return Directory.Exists(FileBinder.Folder);
            });
            folderAvailableCheck.Start();

            // Wait returns false on timeout, and the && then skips Result. The task keeps running
            // to the end on its own. After a true Wait the task has completed, so Result does not
            // block.
            return folderAvailableCheck.Wait(1000) && folderAvailableCheck.Result;
        }

        /// <summary>
        /// Method to determine if a file is accessible, and therefore not thought to be in use.
        /// </summary>
        /// <param name="file">The file to test accessibility for.</param>
        /// <returns>True if file is accessible (not currently being used), false otherwise.</returns>
        public static bool IsFileAccessible(string file)
        {
            bool returnBool = false;
            try
            {
                // FileMode.Open never creates the file. A missing file, or any other failure to
                // open, lands in the empty catch and reads as not accessible.
                using (FileStream fs = new FileStream(file, FileMode.Open))
                {
                    returnBool = true;
                }
            }
            catch { }

            return returnBool;
        }

        /// <summary>
        /// Blocks the calling thread, polling every 500 ms, until the file can be opened
        /// exclusively. There is no timeout: a file that exists but stays locked or unreadable
        /// keeps this loop running indefinitely. A file that does not exist when called, or is gone
        /// while it waits (saved under another name, or deleted), returns at once.
        /// </summary>
        public static void WaitUntilFileIsAccessible(String fileName)
        {
            bool isAccessible = false;

            FileInfo fi = new FileInfo(fileName);
            if (fi.Exists)
            {
                while (!isAccessible && File.Exists(fileName))
                {
                    isAccessible = IsFileAccessible(fileName);
                    if (!isAccessible)
                        Thread.Sleep(500);
                }
            }
        }


        /// <summary>
        /// Turns a simple regex expression into a <see cref="Regex"/> expression.
        /// </summary>
        /// <param name="expr">The simple regex expression</param>
        /// <returns>A <see cref="Regex"/> equivalent for <paramref name="expr"/>.</returns>
        /// <remarks>
        /// This function is meant to allow users to type in
        /// more intuitive expressions native to Windows.  For example,
        /// the path "*_*" would match any file with an
        /// underscore in the name.
        /// </remarks>
        private static Regex GetRegexFromPiped(string expr, string basePath, bool includeSubfolders)
        {
            // Callers pass only non-blank lists. Each piped alternative becomes one or two
            // anchored, case-insensitive patterns, and a path matches if it matches any of them.
            if (expr == null)
                return null;

            List<string> exprs = new List<string>();
            string[] parts = expr.Split('|');
            foreach (string part in parts)
            {
                bool anySubfolder = includeSubfolders;
                string fullpath = part;
                // A part with no backslash is taken as relative to basePath. A part with a
                // backslash is taken as written and gets no subfolder variant, even when
                // includeSubfolders is set.
                if (part.IndexOf('\\') < 0)
                {
                    fullpath = Path.Combine(basePath, part);
                }
                else
                {
                    anySubfolder = false;
                }

                // Escape regex characters
                string rx = Regex.Escape(fullpath);

                // Unescape characters we support
                rx = rx.Replace(@"\*", @"[^\\]*").Replace(@"\?", ".");

                // Example: part "*.txt" under "C:\in" becomes ^C:\\in\\[^\\]*\.txt$. The * cannot
                // cross a backslash, so only direct children match here, while ? becomes "." and
                // matches any single character.
                exprs.Add("^" + rx + "$");

                // The second pattern puts the literal segment held in wildcardSubfolder between
                // basePath and part. Letters pass through Regex.Escape unchanged, so the segment
                // can still be found and swapped for ".*" afterwards.
                if (anySubfolder)
                {
                    string wildcardSubfolder = "Thequickbrownfoxjumpsoverthelazydog";

                    if (part.IndexOf(@"\") < 0) fullpath = Path.Combine(basePath, wildcardSubfolder, part);

                    // Escape regex characters
                    string rxs = Regex.Escape(fullpath);

                    // Unescape characters we support
                    rxs = rxs.Replace(@"\*", @"[^\\]*").Replace(@"\?", ".");
                    // Example: ^C:\\in\\.*\\[^\\]*\.txt$, which matches "C:\in\a\b\x.txt" at any
                    // depth below the top folder. Direct children are left to the first pattern.
                    rxs = rxs.Replace(wildcardSubfolder, ".*");

                    exprs.Add("^" + rxs + "$");
                }
            }

            // IgnoreCase makes "C:\IN\A.TXT" match "*.txt" under "C:\in".
            return new Regex(string.Join("|", exprs.ToArray()), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        /// <summary>
        /// Same scan as CheckFiles, but it reports through args.Parameters instead of firing, and
        /// it returns at the first condition found. The order is: any match when all four limits
        /// are -1, then an oversized file, then too many files, then a folder that is too big.
        /// </summary>
        public bool EvaluateFiles(EvaluateConditionEventArgs args)
        {
            bool returnBool = false;
            bool checkOk = false;

            if (!Directory.Exists(FileBinder.Folder))
                return returnBool;

            var searchOption = SearchOption.TopDirectoryOnly;
            if (FileBinder.SubFolders)
                searchOption = SearchOption.AllDirectories;
            string[] files = Directory.GetFiles(FileBinder.Folder, "*", searchOption);

            long totalFiles = 0;
            long totalFolderSize = 0;

            foreach (string s in files)
            {
                FileInfo fileInfo = new FileInfo(s);

                if ((_IncludeMatcher == null || _IncludeMatcher.IsMatch(fileInfo.FullName)) &&
                    (_ExcludeMatcher == null || !_ExcludeMatcher.IsMatch(fileInfo.FullName)))
                {
                    // With every limit at -1, only the include/exclude filter matters, and the
                    // first matching file ends the scan. totalFiles is still 0 then, so NbFiles
                    // and Count are 0.
                    if (FileBinder.FileCount == -1 && FileBinder.FolderCount == -1 && FileBinder.FileSize == -1 && FileBinder.FolderSize == -1)
                    {
                        returnBool = true;

                        args.Parameters = new EvaluationParameters
                        {
                            { "Action","FILE MATCH FOUND" },
                            { "Filename",string.Empty },
                            { "OldFilename",string.Empty },
                            { "Foldername",string.Empty },
                            { "OldFoldername",string.Empty },
                            { "NbFiles",totalFiles },
                            { "Count",totalFiles },
                            { "Size",string.Empty }
                        };

                        return returnBool;
                    }

                    if (FileBinder.FileSize > 0)
                    {
                        // Uses the same int truncation as CheckFiles, so 3,000 bytes (2 KB) does
                        // not exceed a FileSize of 2.
                        if (!checkOk && fileInfo.Length > 0)
                        {
                            int fileSize = (int)((fileInfo.Length) / 1024.0);
                            if (fileSize > FileBinder.FileSize)
                            {
                                checkOk = true;
                                returnBool = true;

                                args.Parameters = new EvaluationParameters
                                {
                                    { "Action","ONE FILE TOO BIG" },
                                    { "Filename",fileInfo.FullName },
                                    { "OldFilename",string.Empty },
                                    { "Foldername",string.Empty },
                                    { "OldFoldername",string.Empty },
                                    { "NbFiles",string.Empty },
                                    { "Count",string.Empty },
                                    { "Size",fileInfo.Length }
                                };

                                return returnBool;
                            }
                        }
                    }

                    if (FileBinder.FileCount > 0)
                    {
                        totalFiles++;
                    }

                    if (FileBinder.FolderSize > 0)
                    {
                        totalFolderSize = totalFolderSize + fileInfo.Length;
                    }
                }
            }

            // Reached only when no file was oversized, because that case returns early.
            if (FileBinder.FileCount > 0)
            {
                if (totalFiles > FileBinder.FileCount)
                {
                    returnBool = true;

                    args.Parameters = new EvaluationParameters
                    {
                        { "Action","TOO MANY FILES" },
                        { "Filename",string.Empty },
                        { "OldFilename",string.Empty },
                        { "Foldername",string.Empty },
                        { "OldFoldername",string.Empty },
                        { "NbFiles",totalFiles },
                        { "Count",totalFiles },
                        { "Size",string.Empty }
                    };

                    return returnBool;
                }
            }

            if (FileBinder.FolderSize > 0)
            {
                if (totalFolderSize > 0)
                {
                    int folderSize = (int)((totalFolderSize) / 1024.0);
                    if (folderSize > FileBinder.FolderSize)
                    {
                        returnBool = true;

                        //trigger folder size exist
                        args.Parameters = new EvaluationParameters
                        {
                            { "Action","FOLDER TOO BIG" },
                            { "Filename",string.Empty },
                            { "OldFilename",string.Empty },
                            { "Foldername",string.Empty },
                            { "OldFoldername",string.Empty },
                            { "NbFiles",string.Empty },
                            { "Count",string.Empty },
                            { "Size", totalFolderSize }
                        };

                        return returnBool;
                    }
                }
            }

            return returnBool;
        }

        /// <summary>
        /// Wraps CheckFoldersCount for Evaluating. Parameters are set only when the count exceeds
        /// FolderCount, and a missing folder or a limit of zero or less returns false.
        /// </summary>
        public bool EvaluateFoldersCount(EvaluateConditionEventArgs args)
        {
            long totalFolders = 0;

            bool returnBool = CheckFoldersCount(out totalFolders);
            if (returnBool)
            {
                args.Parameters = new EvaluationParameters
                    {
                        { "Action","TOO MANY FOLDERS" },
                        { "Filename",string.Empty },
                        { "OldFilename",string.Empty },
                        { "Foldername",string.Empty },
                        { "OldFoldername",string.Empty },
                        { "NbFiles",string.Empty },
                        { "Count",totalFolders },
                        { "Size",string.Empty }
                    };
            }

            return returnBool;
        }
    }
}
