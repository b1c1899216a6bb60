using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Binders;

namespace BelveNex.Triggers.Stock.Runtime.Instances
{
	/// <summary>
	/// Listens to one event log while enabled, and fires each entry written there whose source
	/// matches the binder's wildcard and whose type is the binder's, if it names one.
	/// </summary>
	public class EventLogInstance : TriggerInstance
	{
		#region Fields (2) 

		private EventLog _EventLog;
		private Regex _Source;

		#endregion Fields 

		#region Constructors (1) 

		public EventLogInstance()
		{
			Initialized += EventLogInstance_Initialized;
			Enabled += EventLogInstance_Enabled;
			Disabled += EventLogInstance_Disabled;
		}

		#endregion Constructors 

		#region Properties (1) 

		private EventLogBinder EventLogBinder
		{
			get { return (EventLogBinder)Binder; }
		}

		#endregion Properties 

		#region Methods (5) 

		private void EventLogInstance_Initialized(object sender, InstanceInitializedEventArgs args)
		{
			_Source = string.IsNullOrEmpty(EventLogBinder.Source) ? null : TriggerInstanceChain.GetRegexFromExpression(EventLogBinder.Source);
		}

		private void EventLogInstance_Enabled(object sender, InstanceEnabledEventArgs args)
		{
			_EventLog = new EventLog(EventLogBinder.LogName);
			_EventLog.EntryWritten += EventLog_EntryWritten;
			_EventLog.EnableRaisingEvents = true;
		}

		private void EventLogInstance_Disabled(object sender, InstanceDisabledEventArgs args)
		{
			// An event log left raising events crashes Mono at exit.
			if (_EventLog != null)
			{
				_EventLog.EntryWritten -= EventLog_EntryWritten;
				_EventLog.Dispose();
				_EventLog = null;
			}
		}

		private void EventLog_EntryWritten(object sender, EntryWrittenEventArgs args)
		{
			EventLogEntry entry = args.Entry;

			if (_Source != null && !_Source.IsMatch(entry.Source))
				return;
			if (EventLogBinder.EntryType.HasValue && EventLogBinder.EntryType.Value != entry.EntryType)
				return;

			FireTrigger(new FiringParameters()
			{
				{ "Log", EventLogBinder.LogName },
				{ "Source", entry.Source },
				{ "EntryType", entry.EntryType },
				{ "EventID", entry.InstanceId },
				{ "Message", entry.Message },
				{ "TimeWritten", entry.TimeWritten },
			});
		}

		public override void Dispose()
		{
			base.Dispose();

			Initialized -= EventLogInstance_Initialized;
			Enabled -= EventLogInstance_Enabled;
			Disabled -= EventLogInstance_Disabled;
		}

		#endregion Methods
	}
}
