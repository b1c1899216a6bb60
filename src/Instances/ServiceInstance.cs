/*
 * Watches Windows services whose display name matches the binder's pattern and fires or satisfies
 * the trigger for the configured action. That action is a start, stop, pause, resume, install or
 * uninstall transition, or, for CrashStop, a service stuck in a pending state. The constructor
 * hooks four lifecycle events, and Initialized must run first because it builds the name pattern;
 * until then IsMatching rejects every service. Poll compares the chain's current and previous
 * service snapshots, while Enabled and Evaluating take a fresh snapshot through
 * ServiceInfo.PopulateServices. For CrashStop, _PendingList and _PhreezingServices carry
 * per-service counters and already-reported services from one poll to the next.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Binders;
using BelveNex.Triggers.Stock.Runtime.Instances.Service;
using ServiceState = BelveNex.Triggers.Stock.Binders.ServiceState;

namespace BelveNex.Triggers.Stock.Runtime.Instances
{
	public class ServiceInstance : TriggerInstance
	{
		#region Fields (12) 

		/// <summary>
		/// Time counted per Poll call: multiplied by a service's count of unchanged polls, it
		/// estimates how long the service has been stuck.
		/// </summary>
		private const uint PollingDelayInMs = 250;
		/// <summary>
		/// Pause between checks in the blocking wait loops that run on Enabled and Evaluating.
		/// </summary>
		private const int SleepTimeMs = 250;
		/// <summary>
		/// State codes compared with dwCurrentState of a service status; the four pending codes (2,
		/// 3, 5, 6) are the ones hang detection tracks.
		/// </summary>
		private const uint ServiceStopped = 1;
		private const uint ServiceStartPending = 2;
		private const uint ServiceStopPending = 3;
		private const uint ServiceRunning = 4;
		private const uint ServiceContinuePending = 5;
		private const uint ServicePausePending = 6;
		private const uint ServicePaused = 7;
		/// <summary>
		/// Built from the binder's ServiceName in ServiceInstance_Initialized; while null,
		/// IsMatching rejects every service.
		/// </summary>
		private Regex _ServiceNamePattern;
		/// <summary>
		/// Copies of matching services seen in a pending state on the previous poll, each Counter
		/// holding how many polls in a row its check point stayed unchanged.
		/// </summary>
		private List<ServiceInfo> _PendingList;
		/// <summary>
		/// Services already reported as hung on the previous poll, so a service that stays hung
		/// fires only once until it drops out of this list.
		/// </summary>
		private List<ServiceInfo> _PhreezingServices;

		#endregion Fields 

		#region Constructors (1) 

		public ServiceInstance()
		{
			_ServiceNamePattern = null;
			_PendingList = new List<ServiceInfo>();
			_PhreezingServices = new List<ServiceInfo>();

			Initialized += ServiceInstance_Initialized;
			Enabled += ServiceInstance_Enabled;
			Evaluating += ServiceInstance_Evaluating;
			Poll += ServiceInstance_Poll;
		}

		#endregion Constructors 

		#region Properties (2) 

		/// <summary>
		/// Typed views of the base Binder and InstanceList; an object of another type makes these
		/// casts throw InvalidCastException.
		/// </summary>
		private ServiceBinder ServiceBinder
		{
			get { return (ServiceBinder)Binder; }
		}

		private ServiceInstanceChain ServiceChain
		{
			get { return (ServiceInstanceChain)InstanceList; }
		}

		#endregion Properties 

		#region Methods (13) 

		// Private Methods (13) 

		private bool IsMatching(ServiceInfo serviceInfo)
		{
			if (_ServiceNamePattern == null)
				return false;

			// A null display name never matches, so such services are ignored by every check.
			return serviceInfo.DisplayName != null && _ServiceNamePattern.IsMatch(serviceInfo.DisplayName);
		}

		/// <summary>
		/// Action is the binder's action mapped to a fixed word (CrashStop gives "HUNG") and stays
		/// null for any other action. A null service yields an empty parameter set, which the
		/// Uninstall case uses when no matching service remains.
		/// </summary>
		private EvaluationParameters CreateParameters(ServiceInfo serviceInfo)
		{
			if (serviceInfo == null)
				return new EvaluationParameters();

			String action = null;

			switch (ServiceBinder.Action)
			{
				case ServiceState.Start:
					action = "START";
					break;
				case ServiceState.Stop:
					action = "STOP";
					break;
				case ServiceState.Resume:
					action = "RESUME";
					break;
				case ServiceState.Pause:
					action = "PAUSE";
					break;
				case ServiceState.CrashStop:
					action = "HUNG";
					break;
				case ServiceState.Install:
					action = "INSTALLED";
					break;
				case ServiceState.Uninstall:
					action = "REMOVED";
					break;
			}

			return new EvaluationParameters()
			{
				{"Action", action},
				{"ServiceDisplayName", serviceInfo.DisplayName},
				{"ServiceName", serviceInfo.Name},
				{"FileName", serviceInfo.GetExecutablePath()}
			};
		}

		/// <summary>
		/// Fires with the same four values CreateParameters builds, as FiringParameters; a null
		/// service fires with no parameters.
		/// </summary>
		private void FireTrigger(ServiceInfo serviceInfo)
		{
			if (serviceInfo == null)
			{
				FireTrigger();
			}
			else
			{
				string action = null;

				switch (ServiceBinder.Action)
				{
					case ServiceState.Start:
						action = "START";
						break;
					case ServiceState.Stop:
						action = "STOP";
						break;
					case ServiceState.Resume:
						action = "RESUME";
						break;
					case ServiceState.Pause:
						action = "PAUSE";
						break;
					case ServiceState.CrashStop:
						action = "HUNG";
						break;
					case ServiceState.Install:
						action = "INSTALLED";
						break;
					case ServiceState.Uninstall:
						action = "REMOVED";
						break;
				}

				FireTrigger(new FiringParameters()
				{
					{"Action", action},
					{"ServiceDisplayName", serviceInfo.DisplayName},
					{"ServiceName", serviceInfo.Name},
					{"FileName", serviceInfo.GetExecutablePath()}
				});
			}
		}

		/// <summary>
		/// Rebuilds the pending list on each poll from the chain's current snapshot. A matching
		/// pending service keeps counting only while both its state and check point equal the
		/// previous poll's copy; otherwise its counter restarts at zero.
		/// </summary>
		private void PollPhrozenServices()
		{
			List<ServiceInfo> newPendingList = new List<ServiceInfo>();
			List<ServiceInfo> newPhreezingServices = new List<ServiceInfo>();

			foreach (ServiceInfo serviceInfo in ServiceChain.Services)
			{
				if (!IsMatching(serviceInfo))
					continue;

				// Ignore those not under the request state
				if (!(serviceInfo.IsOfState(ServiceContinuePending)
					|| serviceInfo.IsOfState(ServicePausePending)
					|| serviceInfo.IsOfState(ServiceStartPending)
					|| serviceInfo.IsOfState(ServiceStopPending)))
					continue;

				// This may be the service in pending phrozen state to be added to the pending list
				int counter = 0;

				int index = 0;
				// The previous poll's copy is found through List.IndexOf, that is, through
				// ServiceInfo.Equals.
				if ((index = _PendingList.IndexOf(serviceInfo)) >= 0)
				{
					ServiceInfo pendingServiceInfo = _PendingList[index];

					// If still in pending state after the wait hint expired, we can either fire the event immediately
					// or put the service on wait for the next polling round
					if (pendingServiceInfo.Status.dwCurrentState == serviceInfo.Status.dwCurrentState)
					{
						if (pendingServiceInfo.Status.dwCheckPoint == serviceInfo.Status.dwCheckPoint)
						{
							// A pending service counts as hung once its check point has not
							// advanced across polls for longer than its wait hint. With a 3000 ms
							// hint and the chain's 250 ms poll, the 12th unchanged poll
							// (250 * 12 = 3000) is not yet over it; the 13th (3250) is.
							if (TimeSpan.FromMilliseconds(PollingDelayInMs * (pendingServiceInfo.Counter + 1))
									> serviceInfo.WaitHint)
							{
								// The service is re-added to the hung set on every poll where it
								// is still over the hint, but the trigger fires only if it was not
								// already in _PhreezingServices.
								newPhreezingServices.Add(new ServiceInfo()
								{
									Name = serviceInfo.Name,
									DisplayName = serviceInfo.DisplayName,
									Status = serviceInfo.Status
								});

								if (!_PhreezingServices.Contains(serviceInfo))
									FireTrigger(serviceInfo);
							}

							// Keeps rising even after the hint is passed, so the service stays
							// hung on later polls until its state or check point changes.
							counter = pendingServiceInfo.Counter + 1;
						}
					}
				}

				// Every matching pending service is carried over, with counter zero when it is new
				// or has made progress.
				newPendingList.Add(new ServiceInfo()
				{
					DisplayName = serviceInfo.DisplayName,
					Name = serviceInfo.Name,
					Status = serviceInfo.Status,
					Counter = counter
				});
			}

			// Both lists are replaced only after the loop, so every comparison above sees the
			// previous poll's data; services no longer pending drop out of both.
			_PendingList.Clear();
			_PendingList.AddRange(newPendingList);
			_PhreezingServices.Clear();
			_PhreezingServices.AddRange(newPhreezingServices);
		}

		/// <summary>
		/// Detects transitions by comparing each matching service in the current snapshot with its
		/// copy in PreviousServices. With Action Stop, for example, a service now Stopped that was
		/// Running, StopPending or Paused fires.
		/// </summary>
		private void PollUnphrozenServices()
		{
			// A private copy, because the Uninstall case removes every service still present;
			// whatever remains afterwards has disappeared since the last snapshot.
			List<ServiceInfo> previousServices = new List<ServiceInfo>();

			foreach (ServiceInfo serviceInfo in ServiceChain.PreviousServices)
				previousServices.Add(serviceInfo);

			foreach (ServiceInfo serviceInfo in ServiceChain.Services)
			{
				if (!IsMatching(serviceInfo))
					continue;

				int index;

				if ((index = previousServices.IndexOf(serviceInfo)) >= 0)
				{
					ServiceInfo previousServiceInfo = previousServices[index];

					switch (ServiceBinder.Action)
					{
						case ServiceState.Start:
							if (serviceInfo.IsOfState(ServiceRunning) &&
								(previousServiceInfo.IsOfState(ServiceStopped) ||
								previousServiceInfo.IsOfState(ServiceStartPending)))
							{
								FireTrigger(serviceInfo);
							}

							break;
						case ServiceState.Stop:
							if (serviceInfo.IsOfState(ServiceStopped) &&
								(previousServiceInfo.IsOfState(ServiceRunning) ||
								previousServiceInfo.IsOfState(ServiceStopPending) ||
								previousServiceInfo.IsOfState(ServicePaused)))
							{
								FireTrigger(serviceInfo);
							}

							break;
						case ServiceState.Resume:
							if (serviceInfo.IsOfState(ServiceRunning) &&
								(previousServiceInfo.IsOfState(ServicePaused) ||
								previousServiceInfo.IsOfState(ServiceContinuePending)))
							{
								FireTrigger(serviceInfo);
							}

							break;
						case ServiceState.Pause:
							if (serviceInfo.IsOfState(ServicePaused) &&
								(previousServiceInfo.IsOfState(ServiceRunning) ||
								previousServiceInfo.IsOfState(ServicePausePending)))
							{
								FireTrigger(serviceInfo);
							}

							break;
						case ServiceState.Uninstall:
							previousServices.Remove(serviceInfo);
							break;
					}
				}
				else
				{
					// A service absent from the previous snapshot is new: Install fires for it,
					// and Start, Stop and Pause fire if it already shows the target state; Resume
					// never fires here.
					switch (ServiceBinder.Action)
					{
						case ServiceState.Start:
							if (serviceInfo.IsOfState(ServiceRunning))
								FireTrigger(serviceInfo);
							break;
						case ServiceState.Stop:
							if (serviceInfo.IsOfState(ServiceStopped))
								FireTrigger(serviceInfo);
							break;
						case ServiceState.Pause:
							if (serviceInfo.IsOfState(ServicePaused))
								FireTrigger(serviceInfo);
							break;
						case ServiceState.Install:
							FireTrigger(serviceInfo);
							break;
					}
				}
			}

			// Each matching service left in the copy existed before but not now, so each fires
			// once.
			if (ServiceBinder.Action == ServiceState.Uninstall)
			{
				foreach (ServiceInfo serviceInfo in previousServices)
				{
					if (IsMatching(serviceInfo))
						FireTrigger(serviceInfo);
				}
			}
		}

		/// <summary>
		/// Blocks the caller to test whether a matching pending service is hung right now. It
		/// watches the first pending service every SleepTimeMs, re-reading its live status, and
		/// drops it once its state or check point changes or no status is returned. The condition
		/// is satisfied with that service's parameters once its check point stays unchanged past
		/// its current wait hint.
		/// </summary>
		private void EvaluatePhrozenServices(List<ServiceInfo> services, EvaluateConditionEventArgs args)
		{
			List<ServiceInfo> pendingList = new List<ServiceInfo>();

			// Build the list of pending services
			foreach (ServiceInfo serviceInfo in services)
			{
				if (!IsMatching(serviceInfo))
					continue;

				// Ignore those not under the request state
				if (!(serviceInfo.IsOfState(ServiceContinuePending)
					|| serviceInfo.IsOfState(ServicePausePending)
					|| serviceInfo.IsOfState(ServiceStartPending)
					|| serviceInfo.IsOfState(ServiceStopPending)))
					continue;


				pendingList.Add(new ServiceInfo()
				{
					DisplayName = serviceInfo.DisplayName,
					Name = serviceInfo.Name,
					Status = serviceInfo.Status,
					Counter = 0
				});
			}

			ServiceInfo phrozenServiceInfo = null;
			bool doTrigger = false;

			while (pendingList.Count > 0 && !doTrigger)
			{
				// Sleep a moment to see if the service can be completed
				Thread.Sleep(SleepTimeMs);
				// Lets queued window messages be processed while this loop blocks the thread.
				Application.DoEvents();

				// Check pending list and see if they have been cleared
				bool removeFirst = false;

				phrozenServiceInfo = pendingList[0];

				var status = phrozenServiceInfo.GetCurrentStatus();

				if (status != null && phrozenServiceInfo.IsOfState(status.Value.dwCurrentState))
				{
					// With a 1000 ms hint, checks at 250, 500, 750 and 1000 are not over it, so
					// Counter rises to 4; the fifth unchanged check (1250) sets doTrigger. A zero
					// hint triggers on the first check.
					if (status.Value.dwCheckPoint == phrozenServiceInfo.Status.dwCheckPoint)
					{
						// Check if we exceed the wait hint, then we should fire an event
						if (SleepTimeMs * (phrozenServiceInfo.Counter + 1) > (int)status.Value.dwWaitHint)
							doTrigger = true;
						else
							phrozenServiceInfo.Counter++;
					}
					else
					{
						removeFirst = true;
					}
				}
				else
				{
					removeFirst = true;
				}

				if (removeFirst)
					pendingList.RemoveAt(0);
			}

			// Holds the service that passed its hint, because the loop stops as soon as doTrigger
			// is set.
			if (doTrigger && phrozenServiceInfo != null)
			{
				args.Parameters = CreateParameters(phrozenServiceInfo);
				args.Status = EvaluationResult.Satisfied;
			}
		}

		/// <summary>
		/// The first matching service already in the target state satisfies the condition. Install
		/// is satisfied by any matching service, Resume by any Running one, and Uninstall only when
		/// no service matches, with empty parameters.
		/// </summary>
		private void EvaluateUnphrozenServices(List<ServiceInfo> services, EvaluateConditionEventArgs args)
		{
			bool serviceFound = false;

			foreach (ServiceInfo serviceInfo in services)
			{
				if (!IsMatching(serviceInfo))
					continue;

				serviceFound = true;

				if (ServiceBinder.Action == ServiceState.Install)
				{
					args.Parameters = CreateParameters(serviceInfo);
					args.Status = EvaluationResult.Satisfied;
					break;
				}
				else if (ServiceBinder.Action == ServiceState.Uninstall)
				{
					// Skip
					break;
				}
				else if (ServiceBinder.Action == ServiceState.Start)
				{
					if (serviceInfo.Status.dwCurrentState == ServiceRunning)
					{
						args.Parameters = CreateParameters(serviceInfo);
						args.Status = EvaluationResult.Satisfied;
						break;
					}
				}
				else if (ServiceBinder.Action == ServiceState.Resume)
				{
					if (serviceInfo.Status.dwCurrentState == ServiceRunning)
					{
						args.Parameters = CreateParameters(serviceInfo);
						args.Status = EvaluationResult.Satisfied;
						break;
					}
				}
				else if (ServiceBinder.Action == ServiceState.Stop)
				{
					if (serviceInfo.Status.dwCurrentState == ServiceStopped)
					{
						args.Parameters = CreateParameters(serviceInfo);
						args.Status = EvaluationResult.Satisfied;
						break;
					}
				}
				else if (ServiceBinder.Action == ServiceState.Pause)
				{
					if (serviceInfo.Status.dwCurrentState == ServicePaused)
					{
						args.Parameters = CreateParameters(serviceInfo);
						args.Status = EvaluationResult.Satisfied;
						break;
					}
				}
			}

			if (ServiceBinder.Action == ServiceState.Uninstall)
			{
				if (!serviceFound)
				{
					args.Parameters = CreateParameters(null);
					args.Status = EvaluationResult.Satisfied;
				}
			}
		}

		/// <summary>
		/// Every name check depends on this pattern, so it is rebuilt whenever the instance is
		/// initialized.
		/// </summary>
		private void ServiceInstance_Initialized(object sender, InstanceInitializedEventArgs args)
		{
			_ServiceNamePattern = GetRegexFromExpression(ServiceBinder.ServiceName);
		}

		private void ServiceInstance_Evaluating(object sender, EvaluateConditionEventArgs args)
		{
			// Starts unsatisfied; the helpers only ever set Satisfied.
			args.Status = EvaluationResult.Unsatisfied;
			List<ServiceInfo> services = new List<ServiceInfo>();
			ServiceInfo.PopulateServices(services, true);

			if (ServiceBinder.Action == ServiceState.CrashStop)
				EvaluatePhrozenServices(services, args);
			else
				EvaluateUnphrozenServices(services, args);
		}

		private void ServiceInstance_Poll(object sender, PollEventArgs args)
		{
			if (ServiceBinder.Action == ServiceState.CrashStop)
				PollPhrozenServices();
			else
				PollUnphrozenServices();
		}

		private void ServiceInstance_Enabled(object sender, InstanceEnabledEventArgs args)
		{
			// Unless existing conditions are ignored, a service that already meets the action when
			// the instance is enabled fires at once instead of waiting for a transition.
			if (!Binder.IgnoreExistingCondition)
			{
				List<ServiceInfo> services = new List<ServiceInfo>();
				ServiceInfo.PopulateServices(services, true);

				if (ServiceBinder.Action == ServiceState.CrashStop)
					InitCheckPhrozenServices(services);
				else
					InitCheckUnphrozenServices(services);
			}
		}

		/// <summary>
		/// Runs the same blocking hung-service wait as EvaluatePhrozenServices, but fires the
		/// trigger for the first hung service instead of setting a result.
		/// </summary>
		private void InitCheckPhrozenServices(List<ServiceInfo> services)
		{
			List<ServiceInfo> pendingList = new List<ServiceInfo>();

			// Build the list of pending services
			foreach (ServiceInfo serviceInfo in services)
			{
				if (!IsMatching(serviceInfo))
					continue;

				// Ignore those not under the request state
				if (!(serviceInfo.IsOfState(ServiceContinuePending)
					|| serviceInfo.IsOfState(ServicePausePending)
					|| serviceInfo.IsOfState(ServiceStartPending)
					|| serviceInfo.IsOfState(ServiceStopPending)))
					continue;


				pendingList.Add(new ServiceInfo()
				{
					DisplayName = serviceInfo.DisplayName,
					Name = serviceInfo.Name,
					Status = serviceInfo.Status,
					Counter = 0
				});
			}

			ServiceInfo phrozenServiceInfo = null;
			bool doTrigger = false;

			while (pendingList.Count > 0 && !doTrigger)
			{
				// Sleep a moment to see if the service can be completed
				Thread.Sleep(SleepTimeMs);
				Application.DoEvents();

				// Check pending list and see if they have been cleared
				bool removeFirst = false;

				phrozenServiceInfo = pendingList[0];

				var status = phrozenServiceInfo.GetCurrentStatus();

				if (status != null && phrozenServiceInfo.IsOfState(status.Value.dwCurrentState))
				{
					if (status.Value.dwCheckPoint == phrozenServiceInfo.Status.dwCheckPoint)
					{
						// Check if we exceed the wait hint, then we should fire an event
						if (SleepTimeMs * (phrozenServiceInfo.Counter + 1) > (int)status.Value.dwWaitHint)
							doTrigger = true;
						else
							phrozenServiceInfo.Counter++;
					}
					else
					{
						removeFirst = true;
					}
				}
				else
				{
					removeFirst = true;
				}

				if (removeFirst)
					pendingList.RemoveAt(0);
			}

			if (doTrigger && phrozenServiceInfo != null)
			{
				FireTrigger(phrozenServiceInfo);
			}
		}

		/// <summary>
		/// Unlike the evaluate path, fires for every matching service in the target state rather
		/// than stopping at the first. Stop and Pause are skipped when the binder's MustBeRunning
		/// is set, and Uninstall fires once with no parameters when no service matches.
		/// </summary>
		private void InitCheckUnphrozenServices(List<ServiceInfo> services)
		{
			bool serviceFound = false;

			foreach (ServiceInfo serviceInfo in services)
			{
				if (!IsMatching(serviceInfo))
					continue;

				serviceFound = true;

				if (ServiceBinder.Action == ServiceState.Install)
				{
					FireTrigger(serviceInfo);
				}
				else if (ServiceBinder.Action == ServiceState.Uninstall)
				{
					// Skip
					continue;
				}
				else if (ServiceBinder.Action == ServiceState.Start)
				{
					if (serviceInfo.Status.dwCurrentState == ServiceRunning)
					{
						FireTrigger(serviceInfo);
					}
				}
				else if (ServiceBinder.Action == ServiceState.Resume)
				{
					if (serviceInfo.Status.dwCurrentState == ServiceRunning)
					{
						FireTrigger(serviceInfo);
					}
				}
				else if (ServiceBinder.Action == ServiceState.Stop && !ServiceBinder.MustBeRunning)
				{
					if (serviceInfo.Status.dwCurrentState == ServiceStopped)
					{
						FireTrigger(serviceInfo);
					}
				}
				else if (ServiceBinder.Action == ServiceState.Pause && !ServiceBinder.MustBeRunning)
				{
					if (serviceInfo.Status.dwCurrentState == ServicePaused)
					{
						FireTrigger(serviceInfo);
					}
				}
			}

			if (ServiceBinder.Action == ServiceState.Uninstall)
			{
				if (!serviceFound)
				{
					FireTrigger(null);
				}
			}
		}

		/// <summary>
		/// Detaches the handlers attached in the constructor.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();
			Initialized -= ServiceInstance_Initialized;
			Evaluating -= ServiceInstance_Evaluating;
			Enabled -= ServiceInstance_Enabled;
			Poll -= ServiceInstance_Poll;
		}

		#endregion Methods
	}
}
