using System;
using System.Management;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Binders;

namespace BelveNex.Triggers.Stock.Runtime.Instances
{
	/// <summary>
	/// Runs the binder's WQL query on every poll. It fires when the query starts returning objects,
	/// with their count and the first object's properties, and not again until it has returned none.
	/// </summary>
	public class WMIInstance : TriggerInstance
	{
		#region Fields (1) 

		private bool _AlreadyFired;

		#endregion Fields 

		#region Constructors (1) 

		public WMIInstance()
		{
			Initialized += WMIInstance_Initialized;
			Evaluating += WMIInstance_Evaluating;
			Poll += WMIInstance_Poll;
		}

		#endregion Constructors 

		#region Properties (1) 

		private WMIBinder WMIBinder
		{
			get { return (WMIBinder)Binder; }
		}

		#endregion Properties 

		#region Methods (5) 

		/// <summary>The count and the first object's properties; null when the query returns nothing.</summary>
		private FiringParameters RunQuery(FiringParameters parameters)
		{
			using (var searcher = new ManagementObjectSearcher(new ObjectQuery(WMIBinder.Query)))
			using (var results = searcher.Get())
			{
				if (results.Count == 0)
					return null;

				parameters.Add("Count", results.Count);
				foreach (ManagementObject result in results)
				{
					foreach (PropertyData property in result.Properties)
						parameters[property.Name] = property.Value;
					break;
				}
				return parameters;
			}
		}

		private void WMIInstance_Initialized(object sender, InstanceInitializedEventArgs args)
		{
			_AlreadyFired = false;

			// A query WMI refuses is reported once, at start, instead of on every poll.
			try
			{
				RunQuery(new FiringParameters());
			}
			catch (ManagementException exp)
			{
				throw new TriggerInitializationException(exp.Message);
			}
		}

		private void WMIInstance_Poll(object sender, PollEventArgs args)
		{
			FiringParameters parameters = RunQuery(new FiringParameters());

			if (parameters == null)
				_AlreadyFired = false;
			else if (!_AlreadyFired)
			{
				_AlreadyFired = true;
				FireTrigger(parameters);
			}
		}

		private void WMIInstance_Evaluating(object sender, EvaluateConditionEventArgs args)
		{
			FiringParameters parameters = RunQuery(new EvaluationParameters());

			args.Status = parameters == null ? EvaluationResult.Unsatisfied : EvaluationResult.Satisfied;
			args.Parameters = parameters;
		}

		public override void Dispose()
		{
			base.Dispose();

			Initialized -= WMIInstance_Initialized;
			Evaluating -= WMIInstance_Evaluating;
			Poll -= WMIInstance_Poll;
		}

		#endregion Methods
	}
}
