using System;

using System.Diagnostics;
using System.Collections.Generic;

using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Binders;

using BelveNex.Resources.Triggers;
using R = BelveNex.Resources.Triggers.Performance.R;

namespace BelveNex.Triggers.Stock.Runtime.Instances
{
    public class PerformanceInstance : BelveNex.Triggers.Runtime.TriggerInstance
    {
        #region Constants

        //Defines the number of multi-instance counters we can process at a time.
        //Doing more than one at a time greatly impacts performance.  For default
        //(mutli instance applications), processing only instances 0 and 1 appears
        //to provide no accuracy errors.
        private const int MAXCOUNTER_PROCESSED = 1;

        #endregion

        #region Variables
        #region Global
        //This list holds all the PIDs that have been caught in the current interval
        //evaluation window - when an interval loop finishes the list is cleared so
        //when the loop starts again we are recording a new set of PIDs.  Each index
        //in the list corresponds with a PID caught in the interval - we store the
        //PID so that it's easy to remove a PID from the list once we know the PID
        //is no longer running.
        private SortedList<uint, object> _ProcessesDuringInterval;

        //This list holds all the PIDs that have been fired - when an interval
        //evaluation window is complete, the interval list will be cleared, however,
        //there still may be some PIDs that have a performance value larger than the
        //threshold set.  This list holds the PIDs that have been fired, which allows
        //the interval list to be cleared, therefore increasing performance, while
        //not allowing the same PID to be evaluated or fired more than once.  Each
        //index in the list corresponds to a PID caught in the interval period. We
        //store the PID so that it's easy to remove a PID from the list once
        //we know the PID is no longer running.
        private SortedList<uint, uint> _FiredProcesses;

        //This list holds all the instances of multi-instance counters that will be
        //processed while the application is running.
        private List<PerformanceCounter> _Counters;

        #region MultiThread
        //This variable holds the dynamic value for the thread number of the current
        //multi-thread counter for a thread.
        private int _ThreadIndex;
        #endregion
        #region MultiProcess
        //This variable holds the dynamic value for the instance number of the
        //current multi-instance counter for a process.  When multi-instance
        //counters fire this number will be updated to reflect the next available
        //instance.
        private int _InstanceIndex;
        //This variable holds the dynamic instance number if we're dealing with a
        //process that has instance numbers > 0.  It's needed to do single counter
        //comparisions for thread versions
        private int _ProcessInstanceNumber;
        #endregion
        #endregion

        #endregion Variables

        #region Constructor

        public PerformanceInstance() : base()
        {
            _Counters = new List<PerformanceCounter>();

            this.Initialized += new InstanceInitializedHandler(PerformanceInstance_Initialized);
            this.Evaluating += new EvaluateConditionHandler(PerformanceInstance_Evaluating);
            this.Poll += new PollHandler(PerformanceInstance_Poll);
        }

        #endregion Constructor

        #region Properties
        private PerformanceBinder PerformanceBinder
        {
            get
            {
                return (PerformanceBinder)Binder;
            }
        }
        private bool IsTimePeriodSet
        {
            get
            {
                return _TimePeriod != TimeSpan.MinValue;
            }
        }
        #endregion

        #region Variables
        #region Global
        //This variable indicates the PID related to the last triggering event.  Is only used for
        //watch/watch/fire intervals.
        private uint _LastPid;

        //This variable indicates whether the counters being processed return calculated
        //(rather than raw) values.
        private bool _IsValueCalculated;

        //This variable indicates whether the current counter type is a single instance counter
        private bool _IsSingleInstance;

        //This variable indicates whether the current counter type is a process counter (vs. a
        //thread counter)
        private bool _IsProcessCounter;

        //This variable indicates when the counter is ready
        private bool _IsCounterReady;

        //This variable indicates the name of the application's instance for which we'll be
        //processing counters.
        private string _ApplicationName;

        //This variable indicates whether the performance counter being watched is available
        //on a different machine.  If so, this specifies the machine's name.
        private string _MachineName;
        //This variable indicates the amount of time that must pass before we'll fire the
        //trigger.
        private TimeSpan _TimePeriod;
        //This variable represents the current counter to being monitored.
        private PerformanceCounter _Counter;
        //This variable indicates the current time that must pass before the trigger will be fired.
        private DateTimeOffset _TriggeringTime;

        //This enum represents the current watching state of the application during polls
        private enum WatchingState
        {
            //The application is watching the current value, firing the trigger when the value changes
            Watching,

            //The application is currently waiting for the required time before firing the trigger
            IntervalPeriod,

            //The application has fired the trigger and is now waiting for the value to change before firing trigger
            //again
            AfterTriggering
        };

        //This variable indicates the application's current watching state.
        private WatchingState _CurrentState;
        //Whether to not fire the trigger - typically used to suppress a trigger fire on a IgnoreExistingCondition poll;
        //still needs to run through all the trigger's intricacies and calculations, however.
        bool _SuppressTriggerFire;
        #endregion

        #region Interval Variables
        //This value holds both the date and the process ID of the process claimed (used for MultiThread Processes)
        public struct ProcessDate
        {
            public uint ProcessId;
            public DateTimeOffset TriggerDate;
        }
        #endregion
        #endregion Variables

        #region Functions

        #region Utility Functions
        /// <summary>
        /// The result is the bare application name. The "#n" duplicate suffix is dropped first,
        /// then a "/thread" part, so "app/4#2" gives "app".
        /// </summary>
        private static string GetApplicationNameFromInstance(string instanceName)
        {
            string applicationName = instanceName;
            int index = 0;

            if ((index = instanceName.IndexOf("#")) >= 0)
                applicationName = instanceName.Substring(0, index);
            if ((index = applicationName.IndexOf("/")) >= 0)
                applicationName = applicationName.Substring(0, index);

            return applicationName;
        }

        /// <summary>
        /// With the flag set, every raw instance name is returned. Otherwise the names are reduced
        /// to distinct application names, in first-seen order.
        /// </summary>
        private static List<string> GetInstances(string categoryName, string machineName, bool multiInstancesPerThreadOrProcess)
        {
            List<string> instanceArray = new List<string>();
            PerformanceCounterCategory pcc;
            string[] instances;

            // "." is the local machine for PerformanceCounterCategory.
            if (string.IsNullOrEmpty(machineName))
                machineName = ".";

            pcc = new PerformanceCounterCategory(categoryName, machineName);

            instances = pcc.GetInstanceNames();

            foreach (string instance in instances)
            {
                if (multiInstancesPerThreadOrProcess)
                {
                    instanceArray.Add(instance);
                }
                else
                {
                    string instanceName = PerformanceInstance.GetApplicationNameFromInstance(instance);
                    if (instanceArray.IndexOf(instanceName) < 0)
                        instanceArray.Add(instanceName);
                }
            }

            return instanceArray;
        }

        /// <summary>
        /// An exact instance match is tried first. If there is none, the first instance that starts
        /// with the name, ignoring case, is taken, so "note" can match "notepad#1". It returns
        /// false when nothing matches, and instanceName then still holds the input.
        /// </summary>
        private static bool GetInstanceFromApplicationName(string applicationName, string categoryName, string machineName, ref string instanceName)
        {
            List<string> instanceArray;
            int i;

            // If we've called this with an empty application name then this means we're monitoring the
            // special "Total" instance or the PerfMon
            if (string.IsNullOrEmpty(applicationName))
            {
                instanceName = string.Empty;
                return true;
            }

            instanceName = applicationName;
            instanceArray = GetInstances(categoryName, machineName, true);

            if (instanceArray.IndexOf(applicationName) >= 0)
                return true;

            for (i = 0; i < instanceArray.Count; i++)
            {
                if (instanceArray[i].ToLower().IndexOf(applicationName.ToLower()) == 0)
                {
                    instanceName = instanceArray[i];
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The "ID Process" counter of that instance is read, in the Process category or, for the
        /// owner of a thread instance, in the Thread category. It returns 0 when the name is empty
        /// or the read fails, and callers treat 0 as "not a process instance".
        /// </summary>
        private static uint GetProcessId(string instanceName, string machineName, string categoryName = "Process")
        {
            PerformanceCounter currentCounter = new PerformanceCounter();

            if (string.IsNullOrEmpty(instanceName))
                return 0;

            currentCounter.CategoryName = categoryName;
            currentCounter.CounterName = "ID Process";
            currentCounter.InstanceName = instanceName;
            currentCounter.MachineName = machineName;

            try
            {
                return (uint)currentCounter.NextValue();
            }
            catch
            {
                return 0;
            }
            finally
            {
                currentCounter.Dispose();
            }
        }

        /// <summary>
        /// The comparison is strict, so a value equal to the threshold never satisfies either
        /// operator.
        /// </summary>
        private static bool IsConditionSatisfied(PerformanceBinder ptc, float value)
        {
            if (((value > ptc.ThresholdValue) && (ptc.ThresholdOperator == ThresholdOperator.GreaterThan)) ||
                ((value < ptc.ThresholdValue) && (ptc.ThresholdOperator == ThresholdOperator.LessThan)))
                return true;

            return false;
        }

        /// <summary>
        /// Process.GetProcessById throws when no such process exists, and that is the "dead" signal
        /// here. This checks the local machine only.
        /// </summary>
        private static bool IsProcessAlive(uint processId)
        {
            try
            {
                System.Diagnostics.Process p = System.Diagnostics.Process.GetProcessById((int)processId);
                return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// A thread is alive only if its ID still appears among the threads of the given process,
        /// so a reused thread ID under another process counts as dead.
        /// </summary>
        private static bool IsThreadAlive(uint processId, uint threadId)
        {
            try
            {
                System.Diagnostics.Process p = System.Diagnostics.Process.GetProcessById((int)processId);
                ProcessThreadCollection pc = p.Threads;

                for (int i = 0; i < pc.Count; i++)
                    if (pc[i].Id == threadId)
                        return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// The "ID Thread" counter is used in the same way, and 0 means not a thread instance or a
        /// failed lookup.
        /// </summary>
        private static uint GetThreadId(string instanceName, string machineName)
        {
            PerformanceCounter currentCounter = new PerformanceCounter();

            if (string.IsNullOrEmpty(instanceName))
                return 0;

            currentCounter.CategoryName = "Thread";
            currentCounter.CounterName = "ID Thread";
            currentCounter.InstanceName = instanceName;
            currentCounter.MachineName = machineName;

            try
            {
                return (uint)currentCounter.NextValue();
            }
            catch
            {
                return 0;
            }
            finally
            {
                currentCounter.Dispose();
            }
        }

        /// <summary>
        /// An instance counts as a process instance only if the Process category can give it a
        /// non-zero PID. The category argument is not used.
        /// </summary>
        private static bool IsCounterMultiProcess(string instanceName, string categoryName, string machineName)
        {
            if (string.IsNullOrEmpty(machineName))
                machineName = ".";

            return PerformanceInstance.GetProcessId(instanceName, machineName) != 0;
        }

        private static bool IsCounterMultiThread(string instanceName, string categoryName, string machineName)
        {
            if (string.IsNullOrEmpty(machineName))
                machineName = ".";

            return PerformanceInstance.GetThreadId(instanceName, machineName) != 0;
        }

        /// <summary>
        /// Only the NumberOfItems types are plain snapshots read through RawValue. Every other type
        /// is treated as one that needs two samples through NextValue.
        /// </summary>
        private static bool DoesCounterReturnCalculatedData(PerformanceCounter currentCounter)
        {
            if (currentCounter.CounterType == PerformanceCounterType.NumberOfItems32 ||
                currentCounter.CounterType == PerformanceCounterType.NumberOfItems64 ||
                currentCounter.CounterType == PerformanceCounterType.NumberOfItemsHEX32 ||
                currentCounter.CounterType == PerformanceCounterType.NumberOfItemsHEX64)
                return false;

            return true;
        }

        private uint GetProcessId(string instanceName)
        {
            return GetProcessId(instanceName, this._MachineName);
        }

        private uint GetThreadId(string instanceName)
        {
            return GetThreadId(instanceName, this._MachineName);
        }

        /// <summary>
        /// Mono's PerformanceCounterCategory.InstanceExists answers false for every instance of its
        /// own categories, so the name is looked up among the category's instance names.
        /// </summary>
        private static bool InstanceExists(string instanceName, string categoryName, string machineName)
        {
            return Array.Exists(new PerformanceCounterCategory(categoryName, machineName).GetInstanceNames(), n => string.Equals(n, instanceName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// It returns false while the configured instance cannot be resolved, so callers retry on
        /// later polls and evaluations. The order sets the kind: process first, then thread, and
        /// single instance only when it is neither.
        /// </summary>
        private bool EstablishCounterType(string instanceName, string categoryName, string machineName)
        {
            string realName = string.Empty;

            if (GetInstanceFromApplicationName(instanceName, categoryName, machineName, ref realName))
            {
                // Establish type of counter.  Is it a single instance?  Is it multi-instance
                // and process or thread type?
                _IsProcessCounter = PerformanceInstance.IsCounterMultiProcess(realName, categoryName, machineName);
                _IsSingleInstance = !_IsProcessCounter && (!PerformanceInstance.IsCounterMultiThread(realName, categoryName, machineName));

                return true;
            }

            return false;
        }

        /// <summary>
        /// It returns false when the configured instance no longer exists or the read throws. value
        /// is then left as it was.
        /// </summary>
        private bool GetCounterValue(ref float value)
        {
            PerformanceBinder ptc = PerformanceBinder;
            PerformanceCounterType currentCounterType = _Counter.CounterType;

            // If we have an instance name specified make sure it exists.  Otherwise
            // it would have been never purged and we have to realize it's no longer
            // there
            if (string.IsNullOrEmpty(ptc.Instance) ||
                InstanceExists(ptc.Instance, ptc.Category, _MachineName))
            {
                try
                {
                    // If NumberOfItems32, HEX32, HEX64 or 64 then the value returned is the raw value,
                    // other calculated one
                    if (DoesCounterReturnCalculatedData(_Counter))
                    {
                        // Calculated counter types need two samples. This first read only sets the
                        // baseline. The second read, one second later, gives the rate or
                        // percentage.
                        value = _Counter.NextValue();

                        // Counter needs 1 second after creation to return any calculated data
                        // but we can't stop the thread: if it's a timer trigger and we block
                        // the thread we'll impact all calendar times and notifications that
                        // show - place thread in back-off delay
                        DelayEvaluation();

                        // Retrieve value
                        value = _Counter.NextValue();
                    }
                    else
                        value = _Counter.RawValue;

                    return true;
                }
                catch
                {
                }
            }

            return false;
        }

        private bool IsConditionSatisfied(float value)
        {
            PerformanceBinder ptc = PerformanceBinder;

            if (((value > ptc.ThresholdValue) && (ptc.ThresholdOperator == ThresholdOperator.GreaterThan)) ||
                ((value < ptc.ThresholdValue) && (ptc.ThresholdOperator == ThresholdOperator.LessThan)))
                return true;

            return false;
        }
        #endregion
        #region Helper Functions

        private int FindIdInIntervalList(uint id, ref DateTimeOffset nextTriggerDate, ref uint processId)
        {
            int index;

            processId = id;
            // When the id is not found, the return is -1, nextTriggerDate is MinValue and
            // processId echoes the id.
            nextTriggerDate = DateTimeOffset.MinValue;
            index = _ProcessesDuringInterval.IndexOfKey(id);

            if (index >= 0)
            {
                if (_IsProcessCounter)
                {
                    // The value type in this list depends on the counter kind: a boxed
                    // DateTimeOffset for process counters, and a ProcessDate (owner PID plus
                    // deadline) for thread counters. The cast must match _IsProcessCounter.
                    nextTriggerDate = (DateTimeOffset)_ProcessesDuringInterval.Values[index];
                }
                else
                {
                    ProcessDate pd = (ProcessDate)_ProcessesDuringInterval.Values[index];

                    nextTriggerDate = pd.TriggerDate;
                    processId = pd.ProcessId;
                }
            }

            return index;
        }

        private void AddToIntervalList(uint id, uint pid, DateTimeOffset nextTriggerDate)
        {
            if (_IsProcessCounter)
            {
                _ProcessesDuringInterval.Add(id, nextTriggerDate);
            }
            else
            {
                ProcessDate pd;

                pd.ProcessId = pid;
                pd.TriggerDate = nextTriggerDate;

                _ProcessesDuringInterval.Add(id, pd);
            }
        }

        private void GetItemInIntervalList(int index, ref uint processId, ref uint threadId)
        {
            processId = 0;
            threadId = 0;

            if (_IsProcessCounter)
            {
                processId = _ProcessesDuringInterval.Keys[index];
            }
            else
            {
                threadId = _ProcessesDuringInterval.Keys[index];

                ProcessDate pd = (ProcessDate)_ProcessesDuringInterval.Values[index];
                processId = pd.ProcessId;
            }
        }

        private void GetItemInFiredProcessList(int index, ref uint processId, ref uint threadId)
        {
            if (_IsProcessCounter)
            {
                threadId = 0;
                processId = _FiredProcesses.Keys[index];
            }
            else
            {
                threadId = _FiredProcesses.Keys[index];
                processId = _FiredProcesses.Values[index];
            }
        }

        #endregion
        #region Processing Functions

        // Rather than halting the thread we place it in a back-off delay state
        private void DelayEvaluation()
        {
            System.Threading.Thread.Sleep(1000);
        }

        private BelveNex.Triggers.Runtime.EvaluationParameters CreateParameters(ulong value, uint processId, uint threadId)
        {
            EvaluationParameters p = new EvaluationParameters();

            p.Add("Value", value);
            p.Add("ProcessID", processId);
            p.Add("ThreadID", threadId);

            return p;
        }

        /// <summary>
        /// When firing is suppressed, callers still update their state and lists as if it had
        /// fired.
        /// </summary>
        private void FireTrigger(ulong value, uint pid, uint threadId)
        {
            BelveNex.Triggers.Runtime.FiringParameters p;

            if (_SuppressTriggerFire)
                return;

            p = new FiringParameters();

            p.Add("Value", value);
            p.Add("ProcessID", pid);
            p.Add("ThreadID", threadId);

            this.FireTrigger(p);
        }

        private void ProcessSingleInstanceCounter()
        {
            PerformanceBinder ptc = PerformanceBinder;

            float value = 0;
            bool condition = false;
            uint currentPID = 0;

            if (GetCounterValue(ref value))
            {
                condition = IsConditionSatisfied(ptc, value);
                currentPID = GetProcessId(ptc.Instance);

                // If there was a trigger with an interval and trigger hasn't fired yet, if the PID has changed we have to go back to the
                // Watching state and rewatch
                if (_LastPid > 0 && currentPID != _LastPid)
                {
                    // Double-check the counter value
                    GetCounterValue(ref value);

                    // This reset happens before the state switch below, so a new process that
                    // already meets the condition starts a fresh interval or fires at once.
                    _CurrentState = WatchingState.Watching;
                    condition = IsConditionSatisfied(ptc, value);
                }
                _LastPid = currentPID;

                // Base behavior on current state
                if (_CurrentState == WatchingState.Watching)
                {
                    if (condition)
                    {
                        if (IsTimePeriodSet)
                        {
                            _TriggeringTime = DateTimeOffset.Now + _TimePeriod;
                            _CurrentState = WatchingState.IntervalPeriod;
                        }
                        else
                        {
                            _CurrentState = WatchingState.AfterTriggering;
                            FireTrigger((ulong)value, currentPID, this.GetThreadId(ptc.Instance));
                        }
                    }
                }
                else if (_CurrentState == WatchingState.IntervalPeriod)
                {
                    // The deadline is checked before the condition. If it has passed, the trigger
                    // fires even when this poll's value is back inside the threshold.
                    if (DateTimeOffset.Now >= _TriggeringTime)
                    {
                        _CurrentState = WatchingState.AfterTriggering;
                        FireTrigger((ulong)value, currentPID, this.GetThreadId(ptc.Instance));
                    }
                    else
                    {
                        if (!condition)
                            _CurrentState = WatchingState.Watching;
                    }
                }
                else if (_CurrentState == WatchingState.AfterTriggering)
                {
                    if (!condition)
                        _CurrentState = WatchingState.Watching;
                }
            }
        }

        void ProcessMultiProcessCounter()
        {
            PerformanceBinder ptc = PerformanceBinder;
            bool bDone = false;
            string sInstance = string.Empty;
            int instancePos = 0;

            PerformanceCounter pCounter = null;

            foreach (PerformanceCounter currentCounter in _Counters)
                currentCounter.Dispose();
            _Counters.Clear();

            // With MAXCOUNTER_PROCESSED at 1, each poll samples one instance only. _InstanceIndex
            // persists across polls, so successive polls visit app, app#1, app#2 and so on in
            // turn, then wrap to 0 at the first missing instance.
            while (!bDone && (instancePos < MAXCOUNTER_PROCESSED))
            {
                // Instance 0 has no suffix. Later instances are named with "#n", for example
                // "notepad#2".
                if (_InstanceIndex == 0)
                    sInstance = _ApplicationName;
                else
                    sInstance = _ApplicationName + "#" + _InstanceIndex.ToString();

                if (!InstanceExists(sInstance, ptc.Category, _MachineName))
                {
                    bDone = true;
                }
                else
                {
                    // Create counter - must be recreated each time to reflect app's new PID
                    pCounter = new PerformanceCounter();

                    pCounter.MachineName = _MachineName;
                    pCounter.CategoryName = ptc.Category;
                    pCounter.CounterName = ptc.Counter;
                    pCounter.InstanceName = sInstance;

                    // The counter type is decided only on instance 0 and reused for the later
                    // instances of the same name.
                    if (_InstanceIndex == 0)
                        _IsValueCalculated = PerformanceInstance.DoesCounterReturnCalculatedData(pCounter);

                    try
                    {
                        // This is needed to "warm up" the counter
                        if (_IsValueCalculated)
                            pCounter.NextValue();

                        // Add this counter to list so we can process it during Poll() method later
                        _Counters.Add(pCounter);
                        instancePos++;
                    }
                    catch (Exception)
                    {
                        // A failed read ends the scan, and like a missing instance it resets the
                        // index to 0.
                        bDone = true;
                    }
                }

                if (bDone)
                    _InstanceIndex = 0; // purge was called, reset number
                else
                    _InstanceIndex++;
            }

            if (_IsValueCalculated)
                DelayEvaluation();

            foreach (PerformanceCounter currentCounter in _Counters)
                ProcessSpecificInstance(currentCounter);
        }

        void ProcessMultiThreadCounter(bool anyThreadInstanceInApplication)
        {
            int instancePos = 0;
            bool bDone = false;
            bool bProcessExhausted = false;
            string sInstance = string.Empty;
            string sThreadInstance = string.Empty;
            PerformanceCounter pCounter = null;
            PerformanceBinder ptc = PerformanceBinder;

            foreach (PerformanceCounter currentCounter in this._Counters)
                currentCounter.Dispose();
            this._Counters.Clear();

            while (!bProcessExhausted && (instancePos < MAXCOUNTER_PROCESSED))
            {
                // When not scanning every process instance, only the instance number parsed from
                // the configured name is used, and a single pass is made.
                if (!anyThreadInstanceInApplication)
                {
                    sThreadInstance = "#" + _ProcessInstanceNumber.ToString();
                    bProcessExhausted = true;
                }
                else if (_InstanceIndex > 0)
                    sThreadInstance = "#" + _InstanceIndex.ToString();

                bDone = false;
                while (!bDone && (instancePos < MAXCOUNTER_PROCESSED))
                {
                    // Thread instance names take the form application/threadIndex#processInstance,
                    // for example "app/3#1". For process instance 0 the suffix is left off.
                    sInstance = _ApplicationName + "/" + _ThreadIndex.ToString() + sThreadInstance;
                    if (!InstanceExists(sInstance, ptc.Category, _MachineName))
                    {
                        bDone = true;
                    }
                    else
                    {
                        // Create counter - must be recreated each time to reflect app's new PID
                        pCounter = new PerformanceCounter();

                        pCounter.MachineName = _MachineName;
                        pCounter.CategoryName = ptc.Category;
                        pCounter.CounterName = ptc.Counter;
                        pCounter.InstanceName = sInstance;

                        if (_ThreadIndex == 0)
                        {
                            _IsValueCalculated = PerformanceInstance.DoesCounterReturnCalculatedData(pCounter);
                        }

                        try
                        {
                            // This is needed to "warm up" the counter
                            if (_IsValueCalculated)
                                pCounter.NextValue();

                            // Add this counter to list so we can process it during Poll() method later
                            _Counters.Add(pCounter);
                            instancePos++;
                        }
                        catch (Exception)
                        {
                            bDone = true;
                        }
                    }

                    // A missing thread 0 means the process instance itself is gone, so the walk
                    // over process instances wraps to the first one.
                    if (bDone && _ThreadIndex == 0)
                    {
                        bProcessExhausted = true;
                        _InstanceIndex = 0; // thread purge was called, reset number
                    }

                    if (bDone)
                        _ThreadIndex = 0; // thread purge was called, reset number
                    else
                        _ThreadIndex++;
                }

                // The thread list of this process instance ran out, so the next poll moves on to
                // the next process instance.
                if (bDone && !bProcessExhausted)
                    _InstanceIndex++;
            }

            if (_IsValueCalculated)
                DelayEvaluation();

            foreach (PerformanceCounter currentCounter in _Counters)
                ProcessSpecificInstance(currentCounter);
        }

        void ProcessSpecificInstance(PerformanceCounter currentCounter)
        {
            DateTimeOffset dt = DateTimeOffset.MinValue;
            bool condition = false;
            uint threadId = 0;
            float currentValue = 0;
            uint currentPID = 0;
            uint currentThreadID = 0;
            uint otherId = 0;
            uint intervalProcessId = 0;
            int index;
            bool readFailed = false;

            // Check value - this logic is only applicable when we are not between an interval gap
            try
            {
                // Raw counters are read straight from RawValue. Calculated counters rely on the
                // warm-up sample taken when the counter was built.
                currentValue = PerformanceInstance.DoesCounterReturnCalculatedData(currentCounter) ? currentCounter.NextValue() : currentCounter.RawValue;
            }
            catch (Exception)
            {
                readFailed = true;
            }
            if (!readFailed)
            {
                condition = IsConditionSatisfied(currentValue);

                // Determine threadId or pid
                if (!_IsProcessCounter)
                {
                    currentThreadID = this.GetThreadId(currentCounter.InstanceName);
                    otherId = currentThreadID;
                }
                else
                {
                    currentPID = this.GetProcessId(currentCounter.InstanceName);
                    otherId = currentPID;
                }

                // An id of 0 means the ID lookup failed, for example because the instance
                // vanished. No evaluation is done then, but the pruning below still runs.
                if (otherId != 0)
                {
                    index = FindIdInIntervalList(otherId, ref dt, ref intervalProcessId);

                    // For thread counters the owning PID is fetched only after a hit, to compare
                    // it with the stored owner.
                    if ((index >= 0) && !_IsProcessCounter)
                        currentPID = PerformanceInstance.GetProcessId(currentCounter.InstanceName, _MachineName, "Thread");

                    // For thread counters the key is a thread ID, and thread IDs can be reused by
                    // another process. The stored owner PID must match the current one, or the
                    // entry is treated as not found.
                    if ((index >= 0) && (intervalProcessId == currentPID))
                    {
                        // This means the interval loop has expired
                        if (dt <= DateTime.Now)
                        {
                            // The id moves from the interval list to the fired list. It then stays
                            // out of both evaluation branches until its value drops back, which
                            // stops repeat fires.
                            _ProcessesDuringInterval.Remove(otherId);
                            FireTrigger((ulong)currentValue, currentPID, currentThreadID);

                            _FiredProcesses.Add(otherId, currentPID);
                        }
                        else // this means we're still within the interval loop
                        {
                            // The condition no longer holds within the interval loop so stop
                            // tracking this id
                            if (!condition)
                            {
                                _ProcessesDuringInterval.Remove(otherId);
                            }
                        }
                    }
                    else
                    {
                        // We're not currently within interval time so check the fired process list
                        index = _FiredProcesses.IndexOfKey(otherId);

                        if (index >= 0)
                        {
                            // The PID fired during a past interval loop so remove it from the fired
                            // list so that we won't have to do this if we have to check the value
                            // again in the future
                            if (!condition)
                            {
                                _FiredProcesses.Remove(otherId);
                            }
                        }
                        else // There is nothing in either list
                        {
                            if (condition)
                            {
                                if (!_IsProcessCounter)
                                    currentPID = PerformanceInstance.GetProcessId(currentCounter.InstanceName, _MachineName, "Thread");

                                if (IsTimePeriodSet)
                                {
                                    // The deadline is now plus the time period. For example, with
                                    // a 30 second period a breach at 10:00:00 fires on the first
                                    // poll at or after 10:00:30, if the condition still holds
                                    // then.
                                    AddToIntervalList(otherId, currentPID, DateTime.Now + _TimePeriod);
                                }
                                else
                                {
                                    FireTrigger((ulong)currentValue, currentPID, this.GetThreadId(currentCounter.InstanceName));
                                    _FiredProcesses.Add(otherId, currentPID);
                                }
                            }
                        }
                    }
                }
            }

            // Then perform necessary housecleaning by removing dead PIDs in either the interval or fired list
            int j = 0;

            while (j < _ProcessesDuringInterval.Count)
            {
                // For process counters the key is the PID. For thread counters the first output is
                // the owning PID taken from ProcessDate, and the second is the thread ID. So
                // currentThreadID holds a process ID in this loop.
                GetItemInIntervalList(j, ref currentThreadID, ref threadId);

                // && binds tighter than ||, so each branch applies only to its own counter kind.
                if (_IsProcessCounter && IsProcessAlive(currentThreadID) ||
                   (!_IsProcessCounter && IsThreadAlive(currentThreadID, threadId)))
                    j++;
                else
                    _ProcessesDuringInterval.RemoveAt(j);
            }

            int i = 0;
            while (i < _FiredProcesses.Count)
            {
                // The fired list stores the thread ID as key and the PID as value for thread
                // counters, or the PID as key for process counters.
                GetItemInFiredProcessList(i, ref currentThreadID, ref threadId);

                if (_IsProcessCounter && IsProcessAlive(currentThreadID) ||
                    (!_IsProcessCounter && IsThreadAlive(currentThreadID, threadId)))
                    i++;
                else
                    _FiredProcesses.RemoveAt(i);
            }
        }

        /// <summary>
        /// Used for condition checks. It answers from the current value only, ignoring the time
        /// period and the watching state. A failed read gives an undefined result instead of
        /// unsatisfied.
        /// </summary>
        bool ProcessSingleInstanceCounterIC(EvaluateConditionEventArgs args)
        {
            PerformanceBinder ptc = PerformanceBinder;

            float value = 0;
            bool condition = false;
            uint currentPID = 0;

            if (GetCounterValue(ref value))
            {
                condition = IsConditionSatisfied(ptc, value);
                currentPID = GetProcessId(ptc.Instance);

                if (condition)
                {
                    args.Parameters = CreateParameters((ulong)value, currentPID, this.GetThreadId(ptc.Instance));
                    args.Status = EvaluationResult.Satisfied;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
                throw new ResultUndefinedException();
        }

        /// <summary>
        /// Unlike polling, this scans every instance from 0 up in a single call and stops at the
        /// first missing instance, failed read or satisfied instance.
        /// </summary>
        bool ProcessMultiProcessCounterIC(EvaluateConditionEventArgs args)
        {
            PerformanceBinder ptc = PerformanceBinder;
            bool bDone = false;
            string sInstance = string.Empty;
            int instancePos = 0;
            PerformanceCounter pCounter = null;
            bool IsTriggerIfSatisfied = false;

            while (!bDone && !IsTriggerIfSatisfied)
            {
                if (instancePos == 0)
                    sInstance = _ApplicationName;
                else
                    sInstance = _ApplicationName + "#" + instancePos.ToString();

                if (!InstanceExists(sInstance, ptc.Category, _MachineName))
                {
                    bDone = true;
                }
                else
                {
                    // Create counter - must be recreated each time to reflect app's new PID
                    pCounter = new PerformanceCounter();

                    pCounter.MachineName = _MachineName;
                    pCounter.CategoryName = ptc.Category;
                    pCounter.CounterName = ptc.Counter;
                    pCounter.InstanceName = sInstance;

                    // These counters live only for the check and are disposed after each instance.
                    using (pCounter)
                    {
                        if (instancePos == 0)
                            _IsValueCalculated = PerformanceInstance.DoesCounterReturnCalculatedData(pCounter);

                        try
                        {
                            if (_IsValueCalculated)
                            {
                                // Two forced calls to calculate counter - also note that intermixing Purge
                                // calls between this (as we cycle max count of Process instances is harmless)
                                pCounter.NextValue();
                                // Each calculated instance costs a one-second block, so checking N
                                // instances takes about N seconds.
                                this.DelayEvaluation();
                            }

                            IsTriggerIfSatisfied = ProcessSpecificInstanceIC(args, pCounter);
                        }
                        catch
                        {
                            bDone = true;
                        }
                    }
                }

                if (!bDone)
                    instancePos++;
                // The message pump runs between instances so the Windows Forms UI stays responsive
                // during the long scan.
                System.Windows.Forms.Application.DoEvents();
            }

            return IsTriggerIfSatisfied;
        }

        bool ProcessMultiThreadCounterIC(EvaluateConditionEventArgs args, bool anyThreadInstanceInApplication)
        {
            PerformanceBinder ptc = PerformanceBinder;
            bool bDone = false;
            bool bProcessExhausted = false;
            bool bIsTriggerIfSatisfied = false;
            string sInstance = String.Empty;
            string sThreadInstance = String.Empty;
            int instanceIndex = 0;
            int threadIndex = 0;
            int instancePos = 0;
            PerformanceCounter pCounter = null;

            while (!bProcessExhausted && (!bIsTriggerIfSatisfied))
            {
                if (!anyThreadInstanceInApplication)
                {
                    // Without the any-instance flag, only "#0" is tried for a single pass.
                    sThreadInstance = "#" + instancePos.ToString();
                    bProcessExhausted = true;
                }
                else if (instanceIndex > 0)
                    sThreadInstance = "#" + instanceIndex.ToString();

                bDone = false;
                while (!bDone && !bIsTriggerIfSatisfied)
                {
                    sInstance = _ApplicationName + "/" + threadIndex.ToString() + sThreadInstance;

                    if (!InstanceExists(sInstance, ptc.Category, _MachineName))
                    {
                        bDone = true;
                    }
                    else
                    {
                        // Create counter - must be recreated each time to reflect app's new PID
                        pCounter = new PerformanceCounter();

                        pCounter.MachineName = _MachineName;
                        pCounter.CategoryName = ptc.Category;
                        pCounter.CounterName = ptc.Counter;
                        pCounter.InstanceName = sInstance;

                        using (pCounter)
                        {
                            if (threadIndex == 0)
                            {
                                _IsValueCalculated = PerformanceInstance.DoesCounterReturnCalculatedData(pCounter);
                            }

                            try
                            {
                                if (_IsValueCalculated)
                                {
                                    // The second sample, in ProcessSpecificInstanceIC, comes a second later.
                                    pCounter.NextValue();
                                    this.DelayEvaluation();
                                }

                                bIsTriggerIfSatisfied = ProcessSpecificInstanceIC(args, pCounter);
                            }
                            catch
                            {
                                bDone = true;
                            }
                        }
                    }

                    if (bDone && (threadIndex == 0))
                    {
                        bProcessExhausted = true;
                        instanceIndex = 0;
                    }

                    if (bDone)
                        threadIndex = 0;
                    else
                        threadIndex++;
                    // The message pump runs between threads for the same reason as in the process
                    // scan.
                    System.Windows.Forms.Application.DoEvents();
                }

                if (bDone && !bProcessExhausted)
                    instanceIndex++;
            }

            return bIsTriggerIfSatisfied;
        }

        /// <summary>
        /// The args are written only when the condition holds. Otherwise the status stays as the
        /// caller set it.
        /// </summary>
        bool ProcessSpecificInstanceIC(EvaluateConditionEventArgs args, PerformanceCounter currentCounter)
        {
            uint pid = 0;
            uint threadId = 0;

            // Determine threadId or pid
            if (!_IsProcessCounter)
            {
                threadId = this.GetThreadId(currentCounter.InstanceName);
            }
            else
            {
                pid = this.GetProcessId(currentCounter.InstanceName);
            }

            // Check value
            float currentValue = PerformanceInstance.DoesCounterReturnCalculatedData(currentCounter) ? currentCounter.NextValue() : currentCounter.RawValue;
            bool condition = this.IsConditionSatisfied(currentValue);

            if (condition)
            {
                args.Parameters = CreateParameters((ulong)currentValue, pid, threadId);
                args.Status = EvaluationResult.Satisfied;

                return true;
            }

            return false;
        }
        #endregion Processing Functions
        #endregion Functions

        void PerformanceInstance_Initialized(object sender, InstanceInitializedEventArgs args)
        {
            PerformanceBinder binder = (PerformanceBinder)args.Binder;

            // Create, or re-create, performance counter
            if (_Counter != null) _Counter.Dispose();
            _Counter = null;

            // Initial variable initialization
            _IsCounterReady = false;
            _IsSingleInstance = false;
            _IsProcessCounter = false;
            // MinValue is the "no time period" sentinel tested by IsTimePeriodSet, and the binder
            // value below replaces it.
            _TimePeriod = TimeSpan.MinValue;
            _LastPid = 0;
            _CurrentState = WatchingState.Watching;
            _TriggeringTime = DateTimeOffset.MinValue;
            // A computer is used only when the binder names one. Otherwise "." selects the local
            // machine.
            _MachineName = (binder.ComputerType == ComputerType.Name) ? binder.Computer : ".";
            _ApplicationName = string.Empty;
            _ProcessInstanceNumber = 0;
            _ThreadIndex = 0;
            _InstanceIndex = 0;
            _IsValueCalculated = false;
            // New lists are made on every initialization, so state from an earlier run is not
            // carried over.
            _ProcessesDuringInterval = new SortedList<uint, object>();
            _FiredProcesses = new SortedList<uint, uint>();
            foreach (PerformanceCounter counter in _Counters) counter.Dispose();
            _Counters.Clear();

            _TimePeriod = binder.ThresholdSpan;

            //Make sure category is specified
            if (string.IsNullOrEmpty(binder.Category))
                throw new TriggerInitializationException(R.ErrorMissingCategory);

            //Make sure counter is specified
            if (string.IsNullOrEmpty(binder.Counter))
                throw new TriggerInitializationException(R.ErrorMissingCounter);

            //Validate category exists, notify user if it doesn't
            if (!PerformanceCounterCategory.Exists(binder.Category, this._MachineName))
                throw new TriggerInitializationException(R.ErrorInvalidCategory);

            //Validate counter exists for category and machine name, notify user if it doesn't.
            try
            {
                if (!PerformanceCounterCategory.CounterExists(binder.Counter, binder.Category, this._MachineName))
                    throw new TriggerInitializationException(R.ErrorInvalidCounter);
            }
            catch (TriggerException) { throw; } //Thow same TriggerException thrown above
            catch (Exception exp) { throw new TriggerInitializationException(string.Format(R.ErrorCounterLookupError_f, exp.Message)); }

            //Create and preconfigure counter
            if (!args.IsInImmediateMode)
            {
                _Counter = new PerformanceCounter
                {
                    CategoryName = binder.Category,
                    CounterName = binder.Counter,
                    MachineName = _MachineName,
                };
                if (!String.IsNullOrEmpty(binder.Instance)) _Counter.InstanceName = binder.Instance;
            }

            //See if we can identify counter type on start (won't be able to if we start the flow + test condition)
            _IsCounterReady = EstablishCounterType(binder.Instance, binder.Category, _MachineName);

            //Establish whether we're dealing with multi-instance process and, if so, the name & instance number
            if ((!_IsCounterReady) ||  //if counter not ready immediately update this values, they'll normally will be thrown away in the future
                (!_IsSingleInstance))
            {
                int instanceStart;
                if ((instanceStart = binder.Instance.IndexOf("#")) >= 0)
                {
                    // The "#n" suffix gives the process instance number, so "app#2" gives 2. A
                    // suffix that is not a number leaves it at 0.
                    try { _ProcessInstanceNumber = int.Parse(binder.Instance.Substring(instanceStart + 1, binder.Instance.Length - instanceStart - 1)); }
                    catch (Exception) { }
                }

                //Establish name of application.. this is real instance name
                _ApplicationName = PerformanceInstance.GetApplicationNameFromInstance(binder.Instance);
            }
        }

        void PerformanceInstance_Evaluating(object sender, EvaluateConditionEventArgs args)
        {
            //Assume nothing until counter & value are established
            args.Status = EvaluationResult.Unsatisfied;

            //Cast up the binder because we need to know details on it - don't need to
            //check for null because rest of code won't work unless we have this anyway
            PerformanceBinder binder = (PerformanceBinder)args.Binder;

            //Create and preconfigure counter
            if (_Counter == null)
            {
                _Counter = new PerformanceCounter
                {
                    CategoryName = binder.Category,
                    CounterName = binder.Counter,
                    MachineName = _MachineName,
                };
                if (!String.IsNullOrEmpty(binder.Instance)) _Counter.InstanceName = binder.Instance;
            }

            //See if the counter type's been established - if not create a temporary counter for analysis.
            if (!_IsCounterReady)
                _IsCounterReady = EstablishCounterType(binder.Instance, binder.Category, _MachineName);

            //Now if the counter is ready proceed process it accordingly - it can still not be ready if in
            //immediate mode and the counter can't be refreshed.
            if (_IsCounterReady)
            {
                // The results are written into args, and the return values are not needed here.
                if (_IsSingleInstance) ProcessSingleInstanceCounterIC(args);
                else if (_IsProcessCounter) ProcessMultiProcessCounterIC(args);
                else ProcessMultiThreadCounterIC(args, true);
            }
        }

        void PerformanceInstance_Poll(object sender, PollEventArgs args)
        {
            //Cast up the binder because we need to know details on it - don't need to
            //check for null because rest of code won't work unless we have this anyway
            PerformanceBinder binder = (PerformanceBinder)args.Binder;
            // On the first poll, when existing conditions are to be ignored, firing is muted but
            // the state machine and the interval and fired lists still advance. A value that
            // already breaks the threshold at start-up is then treated as already fired, and it
            // must return to normal before it can fire.
            _SuppressTriggerFire = binder.IgnoreExistingCondition && args.IsFirstPoll;

            //Apply logic to based on interval period and existence of performance counter
            if (!_IsCounterReady)
            {
                _IsCounterReady = EstablishCounterType(binder.Instance, binder.Category, _MachineName);
            }
            else
            {
                if (_IsSingleInstance) ProcessSingleInstanceCounter();
                else if (_IsProcessCounter) ProcessMultiProcessCounter();
                else ProcessMultiThreadCounter(true);
            }
        }

        public override void Dispose()
        {
            base.Dispose();

            //Destroy all counters we have used
            foreach (PerformanceCounter counter in _Counters) counter.Dispose();
            _Counters.Clear();
            // The single-instance counter is disposed separately because it is not kept in
            // _Counters.
            if (_Counter != null) _Counter.Dispose();

            //Unwire events
            this.Initialized -= new InstanceInitializedHandler(PerformanceInstance_Initialized);
            this.Evaluating -= new EvaluateConditionHandler(PerformanceInstance_Evaluating);
            this.Poll -= new PollHandler(PerformanceInstance_Poll);
        }
    }
}
