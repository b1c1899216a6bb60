// Stand-in for the host trigger engine's runtime library (BelveNex.Triggers.Runtime), which is
// not part of this repository. It does the engine's part plainly: it creates a chain from its
// TriggerRuntime attribute, holds the chain's instances, raises their events and hands their
// firings, updates, errors and log entries on to whoever drives it (the example host, the tests).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelveNex.Triggers
{
    /// <summary>A trigger instance's settings.</summary>
    public interface IBinder
    {
        bool IsEnabled { get; set; }
        /// <summary>True: only changes fire; false: a condition that already holds fires at enable.</summary>
        bool IgnoreExistingCondition { get; set; }
    }
}

namespace BelveNex.Triggers.Runtime
{
    public enum HostProcess { Service, BelveNexEnterprise, UserProcess }

    public enum EvaluationResult { NoCondition, ConditionValid, Satisfied, Unsatisfied, True, False, FalseForever, REMOVE }

    public enum LogLevel { StatusOnly, Error, Warning, Information, Debug }

    [AttributeUsage(AttributeTargets.Class)]
    public class TriggerRuntimeAttribute : Attribute
    {
        public TriggerRuntimeAttribute(Type triggerType) { TriggerType = triggerType; }
        public Type TriggerType { get; }
        public Type RuntimeInstance { get; set; }
        public int PollIntervalMs { get; set; }
        public HostProcess Host { get; set; }
    }

    /// <summary>The product suite the host belongs to.</summary>
    public enum HostSuite { BelveNex, BelveNexEnterprise }

    /// <summary>What every runtime library tells of its host.</summary>
    public class TriggerLibrary
    {
        public HostSuite Suite { get; set; }
    }

    /// <summary>The trigger runtime library that the host loads, with the host's configuration folder.</summary>
    public class TriggerRuntimeLibrary : TriggerLibrary, IDisposable
    {
        public string ConfigurationPath { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>The host runs as a service, before any user logs in.</summary>
        public bool IsRunningAsService { get; set; }
        public virtual void Dispose() { }
    }

    /// <summary>The host's services that a chain calls back.</summary>
    public class TriggerCallback
    {
        public event Action<string, string, LogLevel> LogWritten;
        public void WriteToLogEvent(string triggerId, string message, LogLevel level) => LogWritten?.Invoke(triggerId, message, level);

        /// <summary>The UDP port the host receives SNMP traps on.</summary>
        public int SNMPTrapPort { get; set; } = 162;
        public int GetSNMPTrapPort() => SNMPTrapPort;
        /// <summary>The agent's default account (the host's setting); the password as the host stores it, encrypted.</summary>
        public string DefaultUserName { get; set; }
        public string DefaultDomain { get; set; }
        public string DefaultPassword { get; set; }
        public string GetDefaultUserName() => DefaultUserName;
        public string GetDefaultDomain() => DefaultDomain;
        public string GetDefaultPassword() => DefaultPassword;
    }

    public class FiringParameters : Dictionary<string, object>
    {
        public override string ToString() => string.Join("; ", this.Select(p => p.Key + "=" + p.Value));
    }

    /// <summary>The values an evaluation hands the host, like a firing's.</summary>
    public class EvaluationParameters : FiringParameters { }

    /// <summary>A trigger's own failure; the host reports its message and goes on.</summary>
    public class TriggerException : Exception
    {
        public TriggerException(string message) : base(message) { }
    }

    /// <summary>Thrown by an instance that cannot start; the host leaves the trigger out.</summary>
    public class TriggerInitializationException : TriggerException
    {
        public TriggerInitializationException(string message) : base(message) { }
    }

    /// <summary>Thrown by an evaluation that cannot tell whether its condition holds.</summary>
    public class ResultUndefinedException : TriggerException
    {
        public ResultUndefinedException() : base("The condition's result is undefined.") { }
    }

    public interface ILaunchDateReporter
    {
        System.Collections.ArrayList GetFutureLaunchDates(string triggerId, DateTime StartPeriod, DateTime EndPeriod, DateTime MaxTimeout);
        System.Collections.ArrayList GetAllFutureLaunchDates(DateTime StartPeriod, DateTime EndPeriod, DateTime MaxTimeout, bool includeDisabled);
    }

    #region event arguments and handlers
    public class TriggerErrorEventArgs : EventArgs
    {
        public IBinder Binder { get; set; }
        public string ErrorMessage { get; set; }
    }
    public class InstanceInitializedEventArgs : EventArgs
    {
        public IBinder Binder { get; set; }
        /// <summary>True when the host makes the instance only to evaluate it at once; this host never does.</summary>
        public bool IsInImmediateMode { get; set; }
    }
    public class InstanceEnabledEventArgs : EventArgs { }
    public class InstanceDisabledEventArgs : EventArgs { }
    public class InstanceListInitializedEventArgs : EventArgs { }
    public class InstanceListEnabledEventArgs : EventArgs { }
    public class InstanceListDisabledEventArgs : EventArgs { }
    public class PreparePollEventArgs : EventArgs { }
    public class PollEventArgs : EventArgs
    {
        public IBinder Binder { get; set; }
        public bool IsFirstPoll { get; set; }
    }
    public class EvaluateConditionEventArgs : EventArgs
    {
        public IBinder Binder { get; set; }
        public EvaluationResult Status { get; set; } = EvaluationResult.NoCondition;
        public FiringParameters Parameters { get; set; }
    }
    public class TriggerEventArgs : EventArgs
    {
        public TriggerEventArgs(TriggerInstance instance, FiringParameters parameters, string message) { Instance = instance; Parameters = parameters; Message = message; }
        public TriggerInstance Instance { get; }
        public FiringParameters Parameters { get; }
        public string Message { get; }
    }

    public delegate void InstanceInitializedHandler(object sender, InstanceInitializedEventArgs args);
    public delegate void InstanceEnabledHandler(object sender, InstanceEnabledEventArgs args);
    public delegate void InstanceDisabledHandler(object sender, InstanceDisabledEventArgs args);
    public delegate void InstanceListInitializedHandler(object sender, InstanceListInitializedEventArgs args);
    public delegate void InstanceListEnabledHandler(object sender, InstanceListEnabledEventArgs args);
    public delegate void InstanceListDisabledHandler(object sender, InstanceListDisabledEventArgs args);
    public delegate void PreparePollHandler(object sender, PreparePollEventArgs args);
    public delegate void PollHandler(object sender, PollEventArgs args);
    public delegate void EvaluateConditionHandler(object sender, EvaluateConditionEventArgs args);
    #endregion

    /// <summary>One trigger: its binder, and the events the host raises on it.</summary>
    public abstract class TriggerInstance : IDisposable
    {
        public string Id { get; set; }
        public IBinder Binder { get; set; }
        public TriggerInstanceChain InstanceList { get; set; }
        public TriggerRuntimeLibrary RuntimeLibrary => InstanceList?.RuntimeLibrary;
        public bool IsEnabled { get; private set; }
        public bool IsInImmediateMode => InstanceList != null && InstanceList.IsInImmediateMode;
        public bool IsRunningAsService => RuntimeLibrary != null && RuntimeLibrary.IsRunningAsService;
        private bool _Polled;

        public event InstanceInitializedHandler Initialized;
        public event InstanceEnabledHandler Enabled;
        public event InstanceDisabledHandler Disabled;
        public event PollHandler Poll;
        public event EvaluateConditionHandler Evaluating;

        protected void FireTrigger(FiringParameters parameters) => InstanceList.OnFired(this, parameters ?? new FiringParameters());
        protected void FireTrigger() => FireTrigger(new FiringParameters());
        protected void RaiseTriggerUpdate() => InstanceList?.OnUpdated(this);
        protected void RaiseTriggerError(string message) => InstanceList?.OnError(this, message);
        protected void RaiseTriggerError(TriggerErrorEventArgs args) => RaiseTriggerError(args.ErrorMessage);
        /// <summary>An information entry in the host's log; the text is formatted only when args are given.</summary>
        protected void LogFormat(string format, params object[] args) =>
            InstanceList?.Callback?.WriteToLogEvent(Id, args.Length == 0 ? format : string.Format(format, args), LogLevel.Information);
        protected void Log(string message) => LogFormat(message);
        protected static Regex GetRegexFromExpression(string expression) => TriggerInstanceChain.GetRegexFromExpression(expression);

        internal void RaiseInitialized() => Guarded(() => Initialized?.Invoke(this, new InstanceInitializedEventArgs { Binder = Binder, IsInImmediateMode = IsInImmediateMode }));
        internal void RaiseEnabled(bool enabled)
        {
            IsEnabled = enabled;
            _Polled = false;
            if (enabled) Guarded(() => Enabled?.Invoke(this, new InstanceEnabledEventArgs()));
            else Guarded(() => Disabled?.Invoke(this, new InstanceDisabledEventArgs()));
        }
        /// <summary>As the host does, an exception of the instance's handler is logged as an error, not
        /// thrown on; a TriggerException goes on to the chain, which reports it.</summary>
        private void Guarded(Action handler)
        {
            try { handler(); }
            catch (Exception e) when (!(e is TriggerException)) { InstanceList?.Callback?.WriteToLogEvent(Id, e.Message, LogLevel.Error); }
        }
        internal void RaisePoll()
        {
            bool first = !_Polled;
            _Polled = true;
            Poll?.Invoke(this, new PollEventArgs { Binder = Binder, IsFirstPoll = first });
        }
        internal EvaluateConditionEventArgs RaiseEvaluating()
        {
            EvaluateConditionEventArgs args = new EvaluateConditionEventArgs { Binder = Binder };
            Evaluating?.Invoke(this, args);
            return args;
        }

        public virtual void Dispose() { }
    }

    /// <summary>All instances of one trigger type, as the host drives them.</summary>
    public abstract class TriggerInstanceChain : IDisposable
    {
        private readonly List<TriggerInstance> _Instances = new List<TriggerInstance>();
        private bool _IsEnabled;

        public TriggerRuntimeAttribute Runtime => (TriggerRuntimeAttribute)Attribute.GetCustomAttribute(GetType(), typeof(TriggerRuntimeAttribute));
        public TriggerRuntimeLibrary RuntimeLibrary { get; set; }
        public TriggerCallback Callback { get; set; }
        /// <summary>The host only evaluates conditions; the triggers do not run.</summary>
        public bool IsInImmediateMode { get; set; }

        public event InstanceListInitializedHandler Initialized;
        public event InstanceListEnabledHandler Enabled;
        public event InstanceListDisabledHandler Disabled;
        public event PreparePollHandler PreparePoll;

        /// <summary>Firings, updates and errors of the instances, for the host.</summary>
        public event EventHandler<TriggerEventArgs> TriggerFired, TriggerUpdated, TriggerError;

        /// <summary>Creates the chain the way the host does: library, callback, then Initialized.</summary>
        public static TriggerInstanceChain Create(Type chainType, TriggerRuntimeLibrary library, TriggerCallback callback)
        {
            TriggerInstanceChain chain = (TriggerInstanceChain)Activator.CreateInstance(chainType);
            chain.RuntimeLibrary = library;
            chain.Callback = callback;
            chain.Initialized?.Invoke(chain, new InstanceListInitializedEventArgs());
            return chain;
        }

        protected virtual TriggerInstance CreateInstance(IBinder binder) => (TriggerInstance)Activator.CreateInstance(Runtime.RuntimeInstance);

        /// <summary>Adds a trigger; null when the chain makes no instance for the binder or the instance refuses to start.</summary>
        public TriggerInstance AddBinder(string id, IBinder binder)
        {
            TriggerInstance instance = CreateInstance(binder);
            if (instance == null) return null;
            instance.Id = id;
            instance.Binder = binder;
            instance.InstanceList = this;
            lock (_Instances) _Instances.Add(instance);
            try { instance.RaiseInitialized(); }
            catch (TriggerException e)
            {
                lock (_Instances) _Instances.Remove(instance);
                OnError(instance, e.Message);
                instance.Dispose();
                return null;
            }
            if (_IsEnabled && binder.IsEnabled) instance.RaiseEnabled(true);
            return instance;
        }

        public void RemoveBinder(string id)
        {
            TriggerInstance instance = GetInstance(id);
            if (instance == null) return;
            if (instance.IsEnabled) instance.RaiseEnabled(false);
            lock (_Instances) _Instances.Remove(instance);
            instance.Dispose();
        }

        public bool HasInstances { get { lock (_Instances) return _Instances.Count > 0; } }

        public TriggerInstance GetInstance(string id)
        {
            lock (_Instances) return _Instances.FirstOrDefault(i => i.Id == id);
        }

        public bool IsEnabled
        {
            get => _IsEnabled;
            set
            {
                if (value == _IsEnabled) return;
                _IsEnabled = value;
                if (value)
                {
                    Enabled?.Invoke(this, new InstanceListEnabledEventArgs());
                    ForEachInstance(i => { if (i.Binder.IsEnabled) i.RaiseEnabled(true); }, true);
                }
                else
                {
                    ForEachInstance(i => i.RaiseEnabled(false), false);
                    Disabled?.Invoke(this, new InstanceListDisabledEventArgs());
                }
            }
        }

        /// <summary>One poll: PreparePoll on the chain, then Poll on each enabled instance.</summary>
        public void DoPoll()
        {
            PreparePoll?.Invoke(this, new PreparePollEventArgs());
            ForEachInstance(i => i.RaisePoll(), false);
        }

        public EvaluateConditionEventArgs Evaluate(string id) => GetInstance(id)?.RaiseEvaluating();

        public void ForEachInstance(Action<TriggerInstance> action) => ForEachInstance(action, false);

        public void ForEachInstance(Action<TriggerInstance> action, bool includeDisabled)
        {
            TriggerInstance[] instances;
            lock (_Instances) instances = _Instances.ToArray();
            foreach (TriggerInstance instance in instances)
                if (includeDisabled || instance.IsEnabled) action(instance);
        }

        /// <summary>Whether any instance (enabled, or any at all) answers the predicate.</summary>
        public bool AnyInstance(Func<TriggerInstance, bool> predicate, bool includeDisabled)
        {
            lock (_Instances) return _Instances.Any(i => (includeDisabled || i.IsEnabled) && predicate(i));
        }

        /// <summary>The product's wildcards: * any run of characters, ? one character; the whole text must match.</summary>
        public static Regex GetRegexFromExpression(string expression)
        {
            return new Regex("^" + Regex.Escape(expression ?? string.Empty).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
        }

        internal void OnFired(TriggerInstance instance, FiringParameters parameters) => TriggerFired?.Invoke(this, new TriggerEventArgs(instance, parameters, null));
        internal void OnUpdated(TriggerInstance instance) => TriggerUpdated?.Invoke(this, new TriggerEventArgs(instance, null, null));
        internal void OnError(TriggerInstance instance, string message) => TriggerError?.Invoke(this, new TriggerEventArgs(instance, null, message));

        public virtual void Dispose()
        {
            IsEnabled = false;
            ForEachInstance(i => i.Dispose(), true);
        }
    }
}
