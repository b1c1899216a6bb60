using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Binders;
using BelveNex.Triggers.Stock.Runtime.Instances.Process;

namespace BelveNex.Triggers.Stock.Runtime.Instances
{
  /* The class that has the actual code to evaluate, poll and event-fire.
   * Methods on this class will run on a background thread every few seconds (configurable).
   */
  public class ProcessInstance : TriggerInstance
  {
    #region Property Members

    /// <summary>
    /// Cast assumes the binder attached to this instance is always a ProcessBinder; any other
    /// binder type throws InvalidCastException on first use.
    /// </summary>
    private ProcessBinder ProcessBinder
    {
      get { return (ProcessBinder)Binder; }
    }

    /// <summary>
    /// Same assumption for the instance list: it must be a ProcessInstanceChain, whose Processes is
    /// the snapshot each poll walks.
    /// </summary>
    private ProcessInstanceChain ProcessList
    {
      get { return (ProcessInstanceChain)InstanceList; }
    }

    #endregion

    // A regular expression that might be generated from _Binder.ProcName expression (which may contain ? and * wildcards)
    private Regex _ProcessNamePattern;

    // Remember who we saw last time, before we compare with what we see this time
    private List<ProcessInfo> _ProcessesLastLive;
    /// <summary>
    /// Holds only processes that matched and were hung on the previous poll, so a process still
    /// hung on the next poll does not fire again.
    /// </summary>
    private List<ProcessInfo> _ProcessesLastPhrozen;

    // Private subroutine that returns true if the given ProcessInfo matches this binder
    private bool IsMatching(ProcessInfo procInfo)
    {
      // Can't match if regex wasn't compiled, which happens at Initialize
      if (_ProcessNamePattern == null) return false;

      // We'll never match if there's no process name information
      return
        (procInfo.Name != null && _ProcessNamePattern.IsMatch(procInfo.Name)) ||
        (procInfo.Executable != null && _ProcessNamePattern.IsMatch(procInfo.Executable)) ||
        (procInfo.FilePath != null && _ProcessNamePattern.IsMatch(procInfo.FilePath));
    }

    // Using a internal API call to determine specifically if a process has been phrozen (not responding)
    private bool IsProcessPhrozen(ProcessInfo procInfo)
    {
      // Processes without a window, such as services or console tools, yield IntPtr.Zero and are
      // never reported as not responding.
      IntPtr windowHandle = procInfo.GetWindowHandle();
      if (windowHandle == IntPtr.Zero) return false;

      return ProcessApi.IsHungAppWindow(windowHandle);
    }

    // Private subroutine to fire the trigger when appropriate
    private void FireTrigger(ProcessInfo procInfo)
    {
      FiringParameters fp = new FiringParameters();
      // The action name is upper-cased here and in every Evaluating branch so listeners see one
      // spelling.
      fp.Add("Action", ProcessBinder.Action.GetParameter().ToUpper());
      // A null procInfo falls back to the binder's pattern and a process id of 0, matching the
      // placeholder values Evaluating sends when no process exists.
      fp.Add("FileName", procInfo == null ? ProcessBinder.ProcessName : procInfo.FilePath);
      fp.Add("ExeName", procInfo == null ? null : procInfo.Name);
      fp.Add("ProcessId", procInfo == null ? 0 : procInfo.ProcessId);

      FireTrigger(fp);
    }

    // Private subroutine to poll for phrozen processes
    // Key differences are that we don't cache the list of phrozen processes, necessarily, and event firing must be delayed
    private void PollPhrozenProcesses(PollEventArgs args)
    {
      // Remember the set of processes we'll see as phrozen this time
      List<ProcessInfo> PhrozenThisTime = new List<ProcessInfo>();

      foreach (ProcessInfo procInfoCurr in ProcessList.Processes)
      {
        // Top portion here is a copy from #2, PollLiveProcesses
        // Ignore processes that don't match
        if (IsMatching(procInfoCurr) && IsProcessPhrozen(procInfoCurr))
        {
          // An icky bug bug bug - in actual practice, BelveNex processes always appear to be phrozen.
          // This might be a problem with polling a process we've just killed on the main thread, or it might be something else.
          // Best stop gap is to pump the message loop after a successful positive kil, but we'll ignore exceptions thrown.
          try
          {
            // Pumps the message queue after each positive hit; DoEvents can throw when no message
            // loop suits this thread, so any exception is swallowed.
            System.Windows.Forms.Application.DoEvents();
          }
          catch
          {
            // Ignore, our control isn't properly setup to handle the message
        }

          // We saw the process this time, and it is phrozen
          PhrozenThisTime.Add(procInfoCurr);

          // If we did not see the process last time, we have a candidate for event firing
          if(!_ProcessesLastPhrozen.Contains(procInfoCurr))
          {
            // Fire the trigger unless ignore existing was set and this is the first time we're polling
            // Bottom portion is a copy from #3, PollDeadProcesses
            // Ignore existing state.  We don't really need to use args.isFirstPoll but there's a slight chance the process could be stopped then immediately restarted
            // in our intial polling hasn't caught up yet, so that was retained as a safegaurd on a short-lived, transient process
            if (!(ProcessBinder.IgnoreExistingCondition && args.IsFirstPoll))
              FireTrigger(procInfoCurr);
          }      
        }
      }

      // Remember what we've seen this time for next time
      _ProcessesLastPhrozen.Clear();
      // Replacing the list each poll means a process that recovers and hangs again later fires
      // again.
      _ProcessesLastPhrozen.AddRange(PhrozenThisTime);
    }

    // Private subroutine to poll for live processes
    private void PollLiveProcesses(PollEventArgs args)
    {


      // Remember who we run across this time that we might have seen last time
      List<ProcessInfo> MightBeDeadNow = new List<ProcessInfo>();
      // Seeds the candidate list with everything seen last poll; any of those that is seen again
      // this poll is removed below, so what is left has disappeared.
      if (ProcessBinder.Action == ProcessState.ServiceStoppped)
        MightBeDeadNow.AddRange(_ProcessesLastLive);

      // First, see if it already existed as of the last time we polled
      bool FoundItLastTime = false;
      // True if any process matched the pattern last poll, not necessarily the one examined below.
      foreach (ProcessInfo lastProc in _ProcessesLastLive)
      {
        if (IsMatching(lastProc))
        {
          FoundItLastTime = true;
          break;
        }
      }

      // Second, look at what we see this time around
      foreach (ProcessInfo procInfoCurr in ProcessList.Processes)
      {
        // Ignore processes that don't match
        if (IsMatching(procInfoCurr))
        {
          // Contains relies on ProcessInfo equality; if it were reference equality, every process
          // would look new on each poll.
          if (FoundItLastTime && _ProcessesLastLive.Contains(procInfoCurr))
          {
            // We already saw it last time, thus this is not the transition time frame that matters
            // Remove the assumption that we killed and restarted it, though
            if (ProcessBinder.Action == ProcessState.ServiceStoppped)
            {
              MightBeDeadNow.Remove(procInfoCurr);
            }
          }
          else
          {
            // This is the transition time frame we care about
            if (ProcessBinder.Action == ProcessState.ServiceStarted &&
                !(ProcessBinder.IgnoreExistingCondition && args.IsFirstPoll) &&
                (!FoundItLastTime || !ProcessBinder.TriggerOnce))
            {
              FireTrigger(procInfoCurr);
              // With TriggerOnce set, only the first new match in a poll fires. Without it, every
              // new match fires.
              FoundItLastTime = true;   // If more than one new process is found to match, only fire original trigger
            }
          }
        }
      }

      // Third, see if any service is no longer running, if that's what we care about
      if (ProcessBinder.Action == ProcessState.ServiceStoppped)
      {
        // Counts matching processes still running, so the once-only branch fires only after the
        // last instance is gone.
        int CurrentlyLive = 0;
        foreach (ProcessInfo procInfoCurr in ProcessList.Processes)
          if (IsMatching(procInfoCurr))
            CurrentlyLive++;
        //If Not lastlive = 0, which means we found some existing processes
        //when we try it the first time, these processes may belong Windows
        //system service or something else.
        if (!ProcessBinder.Started)
        {
          // When the binder is not marked Started, this arms firing on each stop poll. Otherwise
          // the flag is armed once at Initialize and cleared after the first fire.
          alreadyStartedService = true;
        }

         foreach (ProcessInfo procInfoMightBeDead in MightBeDeadNow)
        {
          if (IsMatching(procInfoMightBeDead))
          {
            // Fires for each vanished process; a binder marked Started is disarmed after its first fire.
            if (!ProcessBinder.TriggerOnce && alreadyStartedService)  //only fire once.
            {
              FireTrigger(procInfoMightBeDead);
              alreadyStartedService = !ProcessBinder.Started;

            }
            //only fire once, or minimized-fire-once.
            else if (CurrentlyLive < 1 && alreadyStartedService)
            {
              // Alert the listeners
              FireTrigger(procInfoMightBeDead);
              // Once no instance is left, one fire is enough for this poll even if several
              // matching processes vanished together.
              break;
            }
          }
        }
      }
    }

    /* 
      # setup event helper methods and registration for clarity's sake
      # these are all fast little methods with or without some quick and inexpensive calculations
    */

    private bool alreadyStartedService = false;
    /// <summary>
    /// Both history lists start empty, so the first poll treats every running match as new unless
    /// the binder's ignore-existing setting suppresses it.
    /// </summary>
    public ProcessInstance()
    {
      // Initialize local variables
      _ProcessNamePattern = null;
      _ProcessesLastLive = new List<ProcessInfo>();
      _ProcessesLastPhrozen = new List<ProcessInfo>();
      alreadyStartedService = false;

      // Hook up event helper methods
      Initialized += new InstanceInitializedHandler(ProcessInstance_Initialized);
      Evaluating += new EvaluateConditionHandler(ProcessInstance_Evaluating);
      Poll += new PollHandler(ProcessInstance_Poll);
    }

    private void ProcessInstance_Initialized(object sender, InstanceInitializedEventArgs args)
    {
      // An empty name becomes "*", which matches every process. The binder itself is changed, not
      // a local copy.
      if (string.IsNullOrEmpty(ProcessBinder.ProcessName))
      {
        ProcessBinder.ProcessName = "*";
      }
      _ProcessNamePattern = GetRegexFromExpression(ProcessBinder.ProcessName);
      // Set here as well as in polling so a binder marked Started can fire for a stop on its first
      // poll.
      if (ProcessBinder.Started)
      {
        alreadyStartedService = true;
      }
    }

    private void ProcessInstance_Evaluating(object sender, EvaluateConditionEventArgs args)
    {
      // By default, we don't know what we're evaluating for.  Shouldn't reach this, but just in case.
      args.Status = EvaluationResult.NoCondition;
      // Because Initialize substitutes "*", this return only happens if Evaluating runs before
      // Initialize.
      if (string.IsNullOrEmpty(ProcessBinder.ProcessName)) return;

        // First, go out to the operating system and get all running
        // processes.
        ProcessInfo procInfoMatching = null;
        List<ProcessInfo> processes = new List<ProcessInfo>();
        // Takes a fresh snapshot from the operating system rather than the shared poll list, so
        // evaluation does not depend on poll timing.
        ProcessInfo.PopulateProcesses(processes);

        // Next, go through them one at a time to discover which process
        // matches the profile for this binding.
        foreach (ProcessInfo processInfo in processes)
        {
          // Only the first match is kept. For Phrozen, other hung instances behind a responsive
          // first match are not seen.
          if (IsMatching(processInfo))
          {
            procInfoMatching = processInfo;
            break;
          }
        }

        // If we're supposed to be stopped, we can bind to the condition if
        // we can't find a process which matches our criteria
        if (ProcessBinder.Action == ProcessState.ServiceStoppped && procInfoMatching == null)
        {

          // We'll affirm the condition now
          args.Status = EvaluationResult.ConditionValid;

          // Shoot off fake parameter information so bindings will still fire at the very least
          args.Parameters = new EvaluationParameters();
          // No process exists, so placeholder values keep the parameter set the same shape as a
          // real match: an empty exe name and id 0.
          args.Parameters.Add("Action", ProcessBinder.Action.GetParameter().ToUpper());
          args.Parameters.Add("FileName", ProcessBinder.ProcessName);
          args.Parameters.Add("ExeName", string.Empty);
          args.Parameters.Add("ProcessId", 0);

        }
        // Otherwise, we found a process that matches whatever our criteria is
        //  - ServiceStarted - status changes to ConditionValid
        //  - Phrozen        - status changes to ConditionValid and parameters are stuffed with the necessary values

        // ...and publish the information we got back to the side that
        // requested it...
        else if (ProcessBinder.Action == ProcessState.ServiceStarted && procInfoMatching != null)
        {

          // We'll affirm the condition now
          args.Status = EvaluationResult.ConditionValid;

          // Caller cares about actual process info, populate it as well
          args.Parameters = new EvaluationParameters();
          args.Parameters.Add("Action", ProcessBinder.Action.GetParameter().ToUpper());
          args.Parameters.Add("FileName", procInfoMatching.FilePath);
          args.Parameters.Add("ExeName", procInfoMatching.Name);
          args.Parameters.Add("ProcessId", procInfoMatching.ProcessId);

        }
        else if (ProcessBinder.Action == ProcessState.Phrozen && procInfoMatching != null)
        {
          if (IsProcessPhrozen(procInfoMatching))
          {
            // We'll affirm the condition now
            args.Status = EvaluationResult.ConditionValid;

            // Caller cares about actual process info, populate it as well
            args.Parameters = new EvaluationParameters();
            args.Parameters.Add("Action", ProcessBinder.Action.GetParameter().ToUpper());
            args.Parameters.Add("FileName", procInfoMatching.FilePath);
            args.Parameters.Add("ExeName", procInfoMatching.Name);
            args.Parameters.Add("ProcessId", procInfoMatching.ProcessId);

          }
        }
    }

    /// <summary>
    /// The live history is refreshed after every poll whatever the action. The stop logic relies on
    /// it holding the previous snapshot.
    /// </summary>
    private void ProcessInstance_Poll(object sender, PollEventArgs args)
    {

      // Check for processes we can trigger off of, route accordingly
      if (ProcessBinder.Action == ProcessState.ServiceStarted || ProcessBinder.Action == ProcessState.ServiceStoppped)
      {
        PollLiveProcesses(args);
      }
      else if (ProcessBinder.Action == ProcessState.Phrozen)
      {
        // Hung detection is skipped when running as a service.
        if ( ! IsRunningAsService) PollPhrozenProcesses(args);
      }

      // Remember who was alive this time for next time
      _ProcessesLastLive.Clear();
      _ProcessesLastLive.AddRange(ProcessList.Processes);
    } // ProcessInstance_Poll

    // Clean-up event helper methods for safety's sake
    public override void Dispose()
    {
      // Unhook event helper methods for bind, poll, fire
      // (Dispose is rarely if ever called, but absortion of completeness of design...)
      base.Dispose();
      // Unhooks after the base cleanup. Each new delegate compares equal to the one added, so
      // removal works.
      Poll -= new PollHandler(ProcessInstance_Poll);
      Initialized -= new InstanceInitializedHandler(ProcessInstance_Initialized);
      Evaluating -= new EvaluateConditionHandler(ProcessInstance_Evaluating);
    }

  }
}
