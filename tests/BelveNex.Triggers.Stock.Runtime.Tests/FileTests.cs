using System;
using System.IO;
using System.Linq;
using System.Threading;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Binders;
using Xunit;

namespace BelveNex.Triggers.Stock.Runtime.Tests
{
    /// <summary>The File trigger on a temporary folder whose name holds braces, with either watcher and each user mode.</summary>
    public class FileTests : IDisposable
    {
        private readonly string _Folder = Path.Combine(Path.GetTempPath(), "file{" + Guid.NewGuid().ToString("N") + "}");
        private readonly ChainHost<FileInstanceChain> _Host = new ChainHost<FileInstanceChain>();

        public FileTests() { Directory.CreateDirectory(_Folder); }

        public void Dispose()
        {
            _Host.Dispose();
            if (Directory.Exists(_Folder)) Directory.Delete(_Folder, true);
        }

        private bool _Stepped;

        private string In(string name) => Path.Combine(_Folder, name);

        /// <summary>Does the step, then polls until one more firing arrives; gives back the firings' actions.</summary>
        private string[] Step(Action step, bool fires = true)
        {
            // The first step gives the watcher that the trigger has just started time to start
            // watching, as a user's first change comes a while after the trigger is on.
            if (!_Stepped) Thread.Sleep(500);
            _Stepped = true;
            int before = _Host.Firings.Count;
            step();
            _Host.PollUntil(() => _Host.Firings.Count > before, fires ? 6 : 0.5);
            Thread.Sleep(300);
            _Host.Chain.DoPoll();
            lock (_Host.Firings) return _Host.Firings.Select(f => (string)f["Action"]).ToArray();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FilesAddedModifiedRenamedAndDeletedFireOnceEachAndOtherNamesNothing(bool integrated)
        {
            _Host.Add(new FileBinder { Folder = _Folder, FileAdded = true, FileRemoved = true, FileRenamed = true, FileModified = true, Include = "*.txt", IsIntegratedFileSystem = integrated });
            // An empty file: Mono's watcher hands each event on in a task of its own, so a write's
            // Created and Changed can come in either order, and the trigger fires only the first.
            Step(() => File.Create(In("a.txt")).Dispose());
            Thread.Sleep(1600);
            // Under Mono a file's creation time follows its last change, so the integrated watcher sees a write as a delete and an add.
            if (!integrated) Step(() => File.AppendAllText(In("a.txt"), "b"));
            // mv, as a user renames: Mono's File.Move links and unlinks, which a watcher sees as an add and a delete.
            Step(() => System.Diagnostics.Process.Start("mv", $"'{In("a.txt")}' '{In("c.txt")}'").WaitForExit());
            Step(() => File.Delete(In("c.txt")));
            string[] actions = Step(() => File.WriteAllText(In("b.log"), "b"), false);

            Assert.Equal(integrated ? new[] { "FILE ADDED", "FILE RENAMED", "FILE DELETED" } : new[] { "FILE ADDED", "FILE MODIFIED", "FILE RENAMED", "FILE DELETED" }, actions);
            Assert.Equal(In("a.txt"), _Host.Firings[0]["Filename"]);
            FiringParameters renamed = _Host.Firings.Single(f => (string)f["Action"] == "FILE RENAMED");
            Assert.Equal(In("c.txt"), renamed["Filename"]);
            Assert.Equal(In("a.txt"), renamed["OldFilename"]);
            Assert.Equal(In("c.txt"), _Host.Firings.Last()["Filename"]);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FoldersAddedRenamedAndDeletedFireWithTheirPaths(bool integrated)
        {
            _Host.Add(new FileBinder { Folder = _Folder, FolderAdded = true, FolderRemoved = true, FolderRenamed = true, IsIntegratedFileSystem = integrated });
            Step(() => Directory.CreateDirectory(In("A")));
            Step(() => Directory.Move(In("A"), In("B")));
            Assert.Equal(new[] { "FOLDER ADDED", "FOLDER RENAMED", "FOLDER DELETED" }, Step(() => Directory.Delete(In("B"))));
            Assert.Equal(new[] { In("A"), In("B"), In("B") }, _Host.Firings.Select(f => f["Foldername"]));
            Assert.Equal(In("A"), _Host.Firings[1]["OldFoldername"]);
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void ALimitAloneFiresWhenAnAddedFileOrFolderPassesIt(bool folders, bool integrated)
        {
            _Host.Add(new FileBinder { Folder = _Folder, FileCount = folders ? -1 : 2, FolderCount = folders ? 2 : -1, IsIntegratedFileSystem = integrated });
            Action<string> add = name => { if (folders) Directory.CreateDirectory(In(name)); else File.WriteAllText(In(name), name); };
            Step(() => { add("1"); add("2"); }, false);
            Assert.Empty(_Host.Firings);
            Assert.Equal(new[] { folders ? "TOO MANY FOLDERS" : "TOO MANY FILES" }, Step(() => add("3")));
            Assert.Equal("3", _Host.Firings[0]["Count"]);
        }

        [Fact]
        public void EvaluateIsTrueWithItsParametersWhileALimitHoldsAndFalseOtherwise()
        {
            foreach (string name in new[] { "1.txt", "2.txt", "3.txt" }) File.WriteAllText(In(name), name);
            _Host.Add(new FileBinder { Folder = _Folder, FileCount = 2 }, "over");
            _Host.Add(new FileBinder { Folder = _Folder, FileCount = 3 }, "under");

            EvaluateConditionEventArgs over = _Host.Chain.Evaluate("over");
            Assert.Equal(EvaluationResult.True, over.Status);
            Assert.Equal("TOO MANY FILES", over.Parameters["Action"]);
            Assert.Equal(3L, over.Parameters["Count"]);
            Assert.Equal(EvaluationResult.False, _Host.Chain.Evaluate("under").Status);
        }

        [Theory]
        [InlineData(FileUserMode.Immersation, false)]
        [InlineData(FileUserMode.Agent, false)]
        [InlineData(FileUserMode.Agent, true)]
        public void AnotherAccountFiresAsTheProcessDoes(FileUserMode mode, bool integrated)
        {
            // The process's own account: any other one needs rights this test may not have.
            _Host.Chain.Callback.DefaultUserName = Environment.UserName;
            _Host.Add(new FileBinder { Folder = _Folder, FileAdded = true, UserMode = mode, Username = mode == FileUserMode.Immersation ? @".\" + Environment.UserName : null, IsIntegratedFileSystem = integrated });
            Assert.Equal(new[] { "FILE ADDED" }, Step(() => File.WriteAllText(In("a.txt"), "a")));
            Assert.DoesNotContain(_Host.Log, l => l.Contains("LogonUser"));
        }

        [Theory]
        [InlineData(FileUserMode.Immersation)]
        [InlineData(FileUserMode.Agent)]
        public void AnUnknownAccountIsLoggedAndFiresNothing(FileUserMode mode)
        {
            _Host.Chain.Callback.DefaultUserName = "nosuchuser";
            _Host.Add(new FileBinder { Folder = _Folder, FileAdded = true, Include = "*.txt", UserMode = mode, Username = "nosuchuser" });
            Assert.Empty(Step(() => File.WriteAllText(In("a.txt"), "a"), false));
            Assert.Contains("LogonUser failed for 'nosuchuser'.", _Host.Log);
            Assert.Throws<System.ComponentModel.Win32Exception>(() => _Host.Chain.Evaluate("1"));
        }

        [Fact]
        public void AnAccountWhoseUserAndDomainJoinToAnothersNameDoesNotRunAsIt()
        {
            // The process's account, then an unknown one: its user less the last letter, in a domain of that letter.
            string user = Environment.UserName;
            _Host.Add(new FileBinder { Folder = _Folder, FileAdded = true, UserMode = FileUserMode.Immersation, Username = user }, "1");
            _Host.Add(new FileBinder { Folder = _Folder, FileAdded = true, UserMode = FileUserMode.Immersation, Username = user.Substring(0, user.Length - 1), Domain = user.Substring(user.Length - 1) }, "2");
            Assert.Equal(new[] { "FILE ADDED" }, Step(() => File.WriteAllText(In("a.txt"), "a")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AFolderMissingWhenTheTriggerIsEnabledAgainIsWatchedOnceItIsBack(bool integrated)
        {
            _Host.Add(new FileBinder { Folder = _Folder, FileAdded = true, FolderAdded = true, IsIntegratedFileSystem = integrated });
            _Host.Chain.IsEnabled = false;
            Directory.Delete(_Folder);
            _Host.Chain.IsEnabled = true;
            Directory.CreateDirectory(_Folder);
            Assert.True(_Host.PollUntil(() => _Host.Log.Any(l => l.StartsWith("BeforeFolderWatcherTimer_Elapsed")), 7));
            Assert.Contains("FOLDER ADDED", Step(() => Directory.CreateDirectory(In("A"))));
        }

        [Fact]
        public void AFolderThatDoesNotExistYetFiresOnceItIsCreatedWhileTheTriggerIsEnabled()
        {
            string later = In("later");
            _Host.Add(new FileBinder { Folder = later, FileAdded = true });
            _Host.Chain.IsEnabled = false;
            Directory.CreateDirectory(later);
            // Disabled, the trigger neither looks for the folder (every 5 s) nor fires.
            Assert.False(_Host.PollUntil(() => _Host.Log.Any(l => l.Contains("is accessible")), 6));
            File.WriteAllText(Path.Combine(later, "b.txt"), "b");
            _Host.Chain.IsEnabled = true;
            Assert.True(_Host.PollUntil(() => _Host.Log.Any(l => l.Contains("is accessible")), 7));
            Assert.Equal(new[] { "FILE ADDED" }, Step(() => File.WriteAllText(Path.Combine(later, "a.txt"), "a")));
            Assert.Equal(Path.Combine(later, "a.txt"), _Host.Firings[0]["Filename"]);
        }

        [Fact]
        public void ADisabledTriggerFiresOnlyOnceEnabled()
        {
            FileBinder binder = new FileBinder { Folder = _Folder, FileAdded = true, IsEnabled = false };
            _Host.Add(binder);
            Assert.Empty(Step(() => File.WriteAllText(In("a.txt"), "a"), false));
            binder.IsEnabled = true;
            _Host.Chain.IsEnabled = false;
            _Host.Chain.IsEnabled = true;
            Thread.Sleep(500); // as before the first step, for the watcher that Enabled has just made
            Assert.Equal(new[] { "FILE ADDED" }, Step(() => File.WriteAllText(In("b.txt"), "b")));
        }

        /// <summary>With WaitForAccess a new file held open fires nothing; deleted while held, it ends the wait and fires.</summary>
        [Fact]
        public void WaitingForAccessEndsWhenTheFileIsGone()
        {
            _Host.Add(new FileBinder { Folder = _Folder, FileAdded = true, WaitForAccess = true });
            FileStream held = null;
            Assert.Empty(Step(() => held = new FileStream(In("a.txt"), FileMode.CreateNew, FileAccess.Write, FileShare.None), false));
            Assert.Equal(new[] { "FILE ADDED" }, Step(() => { File.Delete(In("a.txt")); held.Dispose(); }));
        }
    }
}
