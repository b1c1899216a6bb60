using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;

using BelveNex.Triggers.Stock.Binders; 
using BelveNex.Triggers.Stock.Runtime.Instances;

namespace BelveNex.Triggers.Stock.Runtime
{
    /// <summary>
    /// Shared termination flag and report-file buffering for the impersonation classes.
    /// </summary>
    public abstract class CommonBase
    {
        protected bool m_Terminated = false;
        protected StringBuilder m_Report1 = new StringBuilder();
        protected uint m_UncommittedReport1Entries = 0;
        protected StringBuilder m_Report2 = new StringBuilder();
        protected uint m_UncommittedReport2Entries = 0;
        protected string m_EventLogSource = "Impersonation Testbed";
        /// <summary>
        /// While false, StartStopwatch returns null and StopStopWatch writes nothing.
        /// </summary>
        protected bool PROFILE = false;

        protected string GetGuid()
        {
            return System.Guid.NewGuid().ToString();
        }

        protected Stopwatch StartStopwatch()
        {
            Stopwatch theStopwatch = null;
            if (PROFILE)
            {
                theStopwatch = new Stopwatch();
                theStopwatch.Start();
            }
            return theStopwatch;
        }

        protected void StopStopWatch(Stopwatch theStopwatch, string WorkflowInstanceID, string MethodInstanceID, string MethodName)
        {
            if (theStopwatch != null)
            {
                theStopwatch.Stop();
                WriteToReport(String.Format("{0} | [{1}] | [{2}] | {3} | {4:D4} ms", DateTime.Now, WorkflowInstanceID, MethodInstanceID, MethodName, theStopwatch.ElapsedMilliseconds));
            }
        }

        protected void WriteToReport(string entry)
        {
            string Path = System.IO.Path.Combine("", "[BPAS_EXEC.exe - Variable Engine profile].txt");
            WriteToReport(entry, m_Report1, ref m_UncommittedReport1Entries, Path);
        }

        protected void WriteToReport2(string entry)
        {
            string Path = System.IO.Path.Combine("", "[BPAS_EXEC.exe - loop timings].txt");
            WriteToReport(entry, m_Report2, ref m_UncommittedReport2Entries, Path);
        }

        protected void WriteToReport(string entry, StringBuilder theReport, ref uint EntryCount, string Path)
        {
            int iTrigger = 1;
            // The lock on the buffer covers both the append and the flush, so entries from
            // different threads are not interleaved or lost.
            lock (theReport)
            {
                theReport.AppendLine(entry);
                EntryCount += 1;

                // With iTrigger at 1 the buffer is written once it holds two entries.
                if (EntryCount > iTrigger)
                {
                    bool bTryAgain = true;
                    // Retries every 10 ms until the append succeeds, holding the lock the whole
                    // time, so a file that can never be written blocks every writer.
                    while (bTryAgain)
                    {
                        try
                        {
                            File.AppendAllText(Path, theReport.ToString());
                            bTryAgain = false;
                        }
                        catch (Exception)
                        {
                            Thread.Sleep(10);
                        }
                    }
                    // The buffer and count are cleared only after a successful write.
                    theReport.Clear();
                    EntryCount = 0;
                }
            }
        }  
    }



    /// <summary>
    /// Routes file-watching work to one long-lived thread per user and domain, so the work runs
    /// under that account's credentials.
    /// </summary>
    public class ImpersonationManager : CommonBase
    {
        public enum ImpersonationMessageType
        {
            IsNetworkShareAvailable = 0,
            SetIntegratedFileSystemWatcher,
            SetIntegratedFolderWatcher,
            SetFileWatcher,
            SetFolderWatcher,
            CheckIFSWatcher
        }

        /// <summary>
        /// Carries a request to an impersonating thread and its results back; the ID pairs the
        /// reply with the waiting caller.
        /// </summary>
        public class ImpersonationMessage
        {
            public ImpersonationMessageType MessageType;
            public string ID = Guid.NewGuid().ToString();
            public object[] Parameters = null;
            public object[] Results = null;
            public Exception Error = null;

            public void CleanUp()
            {
                ID = null;
                Parameters = null;
                Results = null;
                Error = null;
            }
        }

        /// <summary>
        /// Base of a worker thread that runs file operations while impersonating Username in
        /// Domain.
        /// </summary>
        abstract class ImpersonationThread : CommonBase 
        {
            public string ID = Guid.NewGuid().ToString();

            protected abstract void MessageLoop();

            public abstract ImpersonationMessage ProcessMessage(ImpersonationMessage thePendingMessage);
            
            Thread m_Thread = null;
            public bool Initialized = false;
            public string Username = string.Empty;
            protected string m_Password = string.Empty; public string Password { set { m_Password = value; } }
            public string Domain = string.Empty;

            public ImpersonationThread()
            {
            }

            public void StartProcessing()
            {
                m_Thread = new Thread(new ThreadStart(() => MessageLoop()));
                m_Thread.Name = "Impersonation Manager Thread";
                m_Thread.Start();
            }

            public void StopProcessing()
            {
                // Only sets the flag; the loop ends after its current pass and waiters see it on
                // their next check.
                m_Terminated = true;
            }

            /// <summary>
            /// Unknown message types give null results.
            /// </summary>
            protected object[] ProcessMessage_OnThread(ImpersonationMessageType MessageType, object[] Parameters)
            {
                object[] Results = null;

                switch (MessageType)
                {
                    case ImpersonationMessageType.IsNetworkShareAvailable:
                        Results = IsNetworkShareAvailable_OnThread(Parameters);
                        break;
                    case ImpersonationMessageType.CheckIFSWatcher:
                        Results = CheckIFSWatcher_OnThread(Parameters);
                        break;
                    case ImpersonationMessageType.SetIntegratedFileSystemWatcher:
                        Results = SetIntegratedFileSystemWatcher_OnThread(Parameters);
                        break;
                    case ImpersonationMessageType.SetIntegratedFolderWatcher:
                        Results = SetIntegratedFolderWatcher_OnThread(Parameters);
                        break;
                    case ImpersonationMessageType.SetFileWatcher:
                        Results = SetFileWatcher_OnThread(Parameters);
                        break;
                    case ImpersonationMessageType.SetFolderWatcher:
                        Results = SetFolderWatcher_OnThread(Parameters);
                        break;
                }
                return Results;
            }

            public object[] IsNetworkShareAvailable_OnThread(object[] Parameters)
            {
                object[] Results;
                string MethodName = "IsNetworkShareAvailable_OnThread";
                string MethodInstanceID = GetGuid();
                string MethodDebug;

                MethodDebug = String.Format("Entering method {0}()[{1}].", MethodName, MethodInstanceID);

                // Parameters[0] must be a FileInstance or the cast throws.
                FileInstance theFileInstance = (FileInstance)Parameters[0];
                bool IsNetworkShareAvailable = theFileInstance.IsNetworkShareAvailable();

                Results = new object[1];
                Results[0] = IsNetworkShareAvailable;

                MethodDebug = String.Format("Leaving method {0}()[{1}].", MethodName, MethodInstanceID);

                return Results;
            }
            public object[] CheckIFSWatcher_OnThread(object[] Parameters)
            {
                object[] Results;
                string MethodName = "CheckIFSWatcher_OnThread";
                string MethodInstanceID = GetGuid();
                string MethodDebug;

                MethodDebug = String.Format("Entering method {0}()[{1}].", MethodName, MethodInstanceID);

                FileInstance theFileInstance = (FileInstance)Parameters[0];
                theFileInstance.CheckIFSWatcher();

                Results = new object[0];

                MethodDebug = String.Format("Leaving method {0}()[{1}].", MethodName, MethodInstanceID);

                return Results;
            }

            object[] SetIntegratedFileSystemWatcher_OnThread(object[] Parameters)
            {
                object[] Results;
                string MethodName = "SetIntegratedFileSystemWatcher_OnThread";
                string MethodInstanceID = GetGuid();
                string MethodDebug;

                MethodDebug = String.Format("Entering method {0}()[{1}].", MethodName, MethodInstanceID);

                FileInstance theFileInstance = (FileInstance)Parameters[0];
                theFileInstance.SetIntegratedFileSystemWatcher();

                // A one-element array with a null entry, so the caller still receives non-null
                // results.
                Results = new object[1];

                MethodDebug = String.Format("Leaving method {0}()[{1}].", MethodName, MethodInstanceID);

                return Results;
            }

            object[] SetIntegratedFolderWatcher_OnThread(object[] Parameters)
            {
                object[] Results;
                string MethodName = "SetIntegratedFolderWatcher_OnThread";
                string MethodInstanceID = GetGuid();
                string MethodDebug;

                MethodDebug = String.Format("Entering method {0}()[{1}].", MethodName, MethodInstanceID);

                FileInstance theFileInstance = (FileInstance)Parameters[0];
                theFileInstance.SetIntegratedFolderWatcher();

                Results = new object[1];

                MethodDebug = String.Format("Leaving method {0}()[{1}].", MethodName, MethodInstanceID);

                return Results;
            }

            object[] SetFileWatcher_OnThread(object[] Parameters)
            {
                object[] Results;
                string MethodName = "SetFileWatcher_OnThread";
                string MethodInstanceID = GetGuid();
                string MethodDebug;

                MethodDebug = String.Format("Entering method {0}()[{1}].", MethodName, MethodInstanceID);

                FileInstance theFileInstance = (FileInstance)Parameters[0];
                theFileInstance.SetFileWatcher();

                Results = new object[1];

                MethodDebug = String.Format("Leaving method {0}()[{1}].", MethodName, MethodInstanceID);

                return Results;
            }

            object[] SetFolderWatcher_OnThread(object[] Parameters)
            {
                object[] Results;
                string MethodName = "SetFolderWatcher_OnThread";
                string MethodInstanceID = GetGuid();
                string MethodDebug;

                MethodDebug = String.Format("Entering method {0}()[{1}].", MethodName, MethodInstanceID);

                FileInstance theFileInstance = (FileInstance)Parameters[0];
                theFileInstance.SetFolderWatcher();

                Results = new object[1];

                MethodDebug = String.Format("Leaving method {0}()[{1}].", MethodName, MethodInstanceID);

                return Results;
            }
        }

        /// <summary>
        /// Callers queue messages in PendingMessages; the worker moves each finished message to
        /// ProcessedMessages.
        /// </summary>
        class ImpersonationThread1 : ImpersonationThread 
        {
            public List<ImpersonationMessage> PendingMessages = null;
            public List<ImpersonationMessage> ProcessedMessages = null;

            public ImpersonationThread1()
            {
                PendingMessages = new List<ImpersonationMessage>();
                ProcessedMessages = new List<ImpersonationMessage>();
            }

            public override ImpersonationMessage ProcessMessage(ImpersonationMessage thePendingMessage)
            {
                string MessageID = thePendingMessage.ID;
                lock (PendingMessages)
                {
                    PendingMessages.Add(thePendingMessage);
                }

                ImpersonationMessage theProcessedMessage = null;
                // Polls every millisecond for the reply; returns null if the thread is stopped
                // before the reply appears.
                while (!m_Terminated)
                {
                    lock (ProcessedMessages)
                    {
                        for (int i = 0; i < ProcessedMessages.Count; i++)
                        {
                            if (ProcessedMessages[i].ID == MessageID)
                            {
                                theProcessedMessage = ProcessedMessages[i];
                                ProcessedMessages.RemoveAt(i);
                                break;
                            }
                        }
                    }
                    if (theProcessedMessage != null)
                    {
                        break;
                    }
                    else
                    {
                        Thread.Sleep(1);
                    }
                }

                return theProcessedMessage;
            }
            protected override void MessageLoop()
            {
                Random theRandom = new Random();
                while (!m_Terminated)
                {
                    DateTime theCreateDate = DateTime.Now;
                    // Each impersonation lasts 50 to 59 seconds before a fresh Impersonator is
                    // made, so threads for different users do not all renew at once.
                    int iTimeout = theRandom.Next(50, 60);
                    Impersonator impersonator = null;
                    try
                    {
                        impersonator = new Impersonator(Username, Domain, m_Password);
                    }
                    catch (Exception ex0)
                    {
                        // A failed logon is tried again at the next renewal; until then messages
                        // are answered with null results rather than run as the process's user.
                        Debug.WriteLine(ex0.ToString());
                    }
                    using (impersonator)
                    {
                        while (!m_Terminated)
                        {
                            try
                            {
                                // Count is read outside the lock; only this thread removes items,
                                // so a non-zero count still means an item is there when the lock
                                // is taken.
                                if (PendingMessages != null && PendingMessages.Count > 0)
                                {
                                    ImpersonationMessage message = null;
                                    lock (PendingMessages)
                                    {
                                        message = PendingMessages[0];
                                        PendingMessages.Remove(message);
                                    }

                                    try
                                    {
                                        try
                                        {
                                            // A failing operation leaves Results null but the
                                            // message is still returned, with its Error, so the
                                            // waiting caller is released.
                                            if (impersonator != null)
                                                message.Results = ProcessMessage_OnThread(message.MessageType, message.Parameters);
                                        }
                                        catch (Exception ex1)
                                        {
                                            Debug.WriteLine(ex1.ToString());
                                            message.Error = ex1;
                                        }
                                    }
                                    finally
                                    {
                                        // Done in finally so the caller never waits forever on a
                                        // message that threw.
                                        lock (ProcessedMessages)
                                        {
                                            ProcessedMessages.Add(message);
                                        }
                                    }
                                }
                                else
                                {
                                    Thread.Sleep(1);
                                }
                            }
                            catch (Exception ex2)
                            {
                                Debug.WriteLine(ex2.ToString());
                            }

                            if ((DateTime.Now - theCreateDate).TotalSeconds > iTimeout)
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }

        string m_ProcessName = string.Empty;
        List<ImpersonationThread> m_ThreadPool = null;
        Dictionary<string, ImpersonationThread> m_UsernameToThread = null;

        public ImpersonationManager()
        {
        }

        public void Start()
        {
            Process currentProcess = Process.GetCurrentProcess();
            m_ProcessName = currentProcess.ProcessName;
            currentProcess.Dispose();

            m_ThreadPool = new List<ImpersonationThread>();
            m_UsernameToThread = new Dictionary<string, ImpersonationThread>();
        }

        public void Stop()
        {
            lock (m_ThreadPool)
            {
                foreach (ImpersonationThread t in m_ThreadPool)
                    t.StopProcessing();
            }
        }

        object[] ProcessMessage_Sync(string Username, string Password, string Domain, ImpersonationMessageType MessageType, object[] Parameters)
        {
            object[] Results = null;

            ImpersonationThread theImpersonationThread = null;
            bool bUsernameFound = false;

            // DOMAIN\user: a user name holds no backslash (Initialized splits one off), so two
            // accounts never share a key.
            string KeyValue = Domain + "\\" + Username;

            // One lock covers checking, adding and reading, so two callers for a new user get one
            // thread.
            lock (m_UsernameToThread)
            {
                bUsernameFound = m_UsernameToThread.ContainsKey(KeyValue);

                if (!bUsernameFound)
                {
                    string strDebug = string.Format("Adding thread to Impersonation Manager for '{0}'.", KeyValue);
                    Debug.WriteLine(strDebug);

                    theImpersonationThread = new ImpersonationThread1();
                    theImpersonationThread.Username = Username;
                    theImpersonationThread.Password = Password;
                    theImpersonationThread.Domain = Domain;

                    theImpersonationThread.StartProcessing();

                    lock (m_ThreadPool)
                    {
                        m_ThreadPool.Add(theImpersonationThread);
                    }

                    m_UsernameToThread.Add(KeyValue, theImpersonationThread);
                }
                else
                {
                    theImpersonationThread = m_UsernameToThread[KeyValue];
                    // A password changed since the thread was made (corrected, or renewed) is used
                    // from its next logon, within a minute.
                    theImpersonationThread.Password = Password;
                }
            }

            ImpersonationMessage PendingMessage = new ImpersonationMessage();

            PendingMessage.MessageType = MessageType;
            PendingMessage.Parameters = Parameters;

            ImpersonationMessage theProcessedMessage = theImpersonationThread.ProcessMessage(PendingMessage);
            Exception theError = null;
            if (theProcessedMessage != null)
            {
                if (theProcessedMessage.Results != null)
                {
                    // The results are copied before CleanUp clears the message's fields.
                    Results = theProcessedMessage.Results.Clone() as object[];
                }
                theError = theProcessedMessage.Error;
                theProcessedMessage.CleanUp();
            }

            // The operation's exception reaches the caller, as when the caller runs it itself.
            if (theError != null)
                ExceptionDispatchInfo.Capture(theError).Throw();

            return Results;
        }

        public bool IsNetworkShareAvailable(FileBinder theFileBinder, FileInstance theFileInstance)
        {
            bool Results;

            string MethodName = "IsNetworkShareAvailable";
            string MethodInstanceID = GetGuid();
            string MethodDebug;

            MethodDebug = String.Format("Entering method {0}()[{1}].", MethodName, MethodInstanceID);

            ImpersonationMessageType MessageType = ImpersonationMessageType.IsNetworkShareAvailable;
            string MessageID = System.Guid.NewGuid().ToString();

            object[] Parameters = new object[] { theFileInstance };

            object[] MethodResults = ProcessMessage_Sync(theFileBinder.Username, theFileBinder.Password, theFileBinder.Domain, MessageType, Parameters);

            // Null results (the account's logon failed, or its thread was stopped) mean the share
            // could not be reached.
            Results = MethodResults != null && (bool)MethodResults[0];

            MethodDebug = String.Format("Leaving method {0}()[{1}].", MethodName, MethodInstanceID);

            return Results;
        }

        public void CheckIFSWatcher(FileBinder theFileBinder, FileInstance theFileInstance)
        {
            string MethodName = "CheckIFSWatcher";
            string MethodInstanceID = GetGuid();
            string MethodDebug;

            MethodDebug = String.Format("Entering method {0}()[{1}].", MethodName, MethodInstanceID);

            ImpersonationMessageType MessageType = ImpersonationMessageType.CheckIFSWatcher;
            string MessageID = System.Guid.NewGuid().ToString();

            object[] Parameters = new object[] { theFileInstance };

            object[] MethodResults = ProcessMessage_Sync(theFileBinder.Username, theFileBinder.Password, theFileBinder.Domain, MessageType, Parameters);

            MethodDebug = String.Format("Leaving method {0}()[{1}].", MethodName, MethodInstanceID);
        }

        public void SetIntegratedFileSystemWatcher(FileBinder theFileBinder, FileInstance theFileInstance)
        {
            string MethodName = "SetIntegratedFileSystemWatcher";
            string MethodInstanceID = GetGuid();
            string MethodDebug;

            MethodDebug = String.Format("Entering method {0}()[{1}].", MethodName, MethodInstanceID);

            ImpersonationMessageType MessageType = ImpersonationMessageType.SetIntegratedFileSystemWatcher;
            string MessageID = System.Guid.NewGuid().ToString();

            object[] Parameters = new object[] { theFileInstance };

            object[] MethodResults = ProcessMessage_Sync(theFileBinder.Username, theFileBinder.Password, theFileBinder.Domain, MessageType, Parameters);

            MethodDebug = String.Format("Leaving method {0}()[{1}].", MethodName, MethodInstanceID);
        }

        public void SetIntegratedFolderWatcher(FileBinder theFileBinder, FileInstance theFileInstance)
        {
            string MethodName = "SetIntegratedFolderWatcher";
            string MethodInstanceID = GetGuid();
            string MethodDebug;

            MethodDebug = String.Format("Entering method {0}()[{1}].", MethodName, MethodInstanceID);

            ImpersonationMessageType MessageType = ImpersonationMessageType.SetIntegratedFolderWatcher;
            string MessageID = System.Guid.NewGuid().ToString();

            object[] Parameters = new object[] { theFileInstance };

            object[] MethodResults = ProcessMessage_Sync(theFileBinder.Username, theFileBinder.Password, theFileBinder.Domain, MessageType, Parameters);

            MethodDebug = String.Format("Leaving method {0}()[{1}].", MethodName, MethodInstanceID);
        }

        public void SetFileWatcher(FileBinder theFileBinder, FileInstance theFileInstance)
        {
            string MethodName = "SetFileWatcher";
            string MethodInstanceID = GetGuid();
            string MethodDebug;

            MethodDebug = String.Format("Entering method {0}()[{1}].", MethodName, MethodInstanceID);

            ImpersonationMessageType MessageType = ImpersonationMessageType.SetFileWatcher;
            string MessageID = System.Guid.NewGuid().ToString();

            object[] Parameters = new object[] { theFileInstance };

            object[] MethodResults = ProcessMessage_Sync(theFileBinder.Username, theFileBinder.Password, theFileBinder.Domain, MessageType, Parameters);

            MethodDebug = String.Format("Leaving method {0}()[{1}].", MethodName, MethodInstanceID);
        }

        public void SetFolderWatcher(FileBinder theFileBinder, FileInstance theFileInstance)
        {
            string MethodName = "SetFolderWatcher";
            string MethodInstanceID = GetGuid();
            string MethodDebug;

            MethodDebug = String.Format("Entering method {0}()[{1}].", MethodName, MethodInstanceID);

            ImpersonationMessageType MessageType = ImpersonationMessageType.SetFolderWatcher;
            string MessageID = System.Guid.NewGuid().ToString();

            object[] Parameters = new object[] { theFileInstance };

            object[] MethodResults = ProcessMessage_Sync(theFileBinder.Username, theFileBinder.Password, theFileBinder.Domain, MessageType, Parameters);

            MethodDebug = String.Format("Leaving method {0}()[{1}].", MethodName, MethodInstanceID);
        }
    }
}
