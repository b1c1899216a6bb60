using System;
using System.Runtime.InteropServices;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Binders;

namespace BelveNex.Triggers.Stock.Runtime.Instances
{
  /* The class that has the actual code to evaluate, poll and event-fire.
   * Methods on this class will run on a background thread every few seconds (configurable).
   */
  public class IdleInstance : TriggerInstance
  {

    // Import user32.dll so we can push button, the water, and coins will continue to flow...
    [DllImport("user32.dll")]
    static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
    /// <summary>
    /// Layout must match the native struct; cbSize is set to its marshaled size (8 bytes) before
    /// the call.
    /// </summary>
    private struct LASTINPUTINFO
    {
      public uint cbSize;
      public uint dwTime;
    }

    // If something goes wrong, we'll have tracking local.
    private DateTimeOffset _LastFiredWhenIdleSince;

    /// <summary>
    /// Idle threshold copied from the binder at Initialize; the condition holds only once idle time
    /// strictly exceeds it.
    /// </summary>
    private TimeSpan _IdleTriggerTime;

    // This approach works on the co-relation between arrow key presses, on my Windows XP pro machine
    // Compared to hitting F12 to get a detailed timestamp with AM7's logs
    // Tough to say how well it will work if the user engages in continous, fast movement (e.g., gaming)
    private static TimeSpan GetIdleTime()
    {
      LASTINPUTINFO lastInput;
      lastInput = new LASTINPUTINFO();
      lastInput.cbSize = (uint)Marshal.SizeOf(lastInput);
      // A failed call reports zero idle time, so the trigger simply doesn't fire.
      if (!GetLastInputInfo(ref lastInput)) return TimeSpan.Zero;
      // Both tick values are 32-bit milliseconds that wrap after about 49.7 days. Unsigned
      // subtraction still gives the right gap: 5 - 4294967291 wraps to 10.
      return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - lastInput.dwTime));
    }

    // Private subroutine to fire the trigger when appropriate
    // Don't call this from a property because it might modify local instance state
    private void FireWhenReady()
    {
      // What time is it now?
      DateTimeOffset timeNow = DateTimeOffset.Now;

      // How long have we been idle?
      TimeSpan timeSinceLastInput = GetIdleTime();

      // Test
      if (timeSinceLastInput > _IdleTriggerTime)
      {
        // From this, let's guess when we went idle (if we didn't calculate, this is the start of the most recent poll timeframe)
        DateTimeOffset idleStarted = timeNow.Subtract(timeSinceLastInput);

        // If this is new information, tell the fire prompts
        if(idleStarted.Subtract(_LastFiredWhenIdleSince).Duration() > TimeSpan.FromMilliseconds(500))
        {
          // Idle start is recomputed each poll and drifts slightly from timing jitter. Within 500
          // ms it counts as the same idle period, so one period fires once. New input moves the
          // start by more and allows the next fire.
          _LastFiredWhenIdleSince = idleStarted;

          FiringParameters fp = new FiringParameters();
          fp.Add("IdleDuration", timeSinceLastInput);
          fp.Add("IdleSince", idleStarted.LocalDateTime.ToString());

          FireTrigger(fp);
        } // if
      } // if
    } // FireWhenReady()

    /* 
      # setup event helper methods and registration for clarity's sake
      # these are all fast little methods with or without some quick and inexpensive calculations
    */

    public IdleInstance()
    {
      Initialized += new InstanceInitializedHandler(IdleInstance_Initialized);
      Evaluating += new EvaluateConditionHandler(IdleInstance_Evaluating);
      Poll += new PollHandler(IdleInstance_Poll);
    }

    private void IdleInstance_Initialized(object sender, InstanceInitializedEventArgs args)
    {
      // MinValue ensures the first idle period always differs by more than 500 ms.
      _LastFiredWhenIdleSince = DateTimeOffset.MinValue;
      _IdleTriggerTime = ((IdleBinder)args.Binder).Delay;
    }

    private void IdleInstance_Poll(object sender, PollEventArgs args)
    {
      FireWhenReady();
    }

    // Check to see if we can affirm/disaffirm a condition when the Event Manager queries us
    // The EventManager must affirm the condition before putting in the instance in the Fireable section of the event tree
    // Condition remains disaffirm in the background, making the Event Manager look for conditions to fire the watchers
    private void IdleInstance_Evaluating(object sender, EvaluateConditionEventArgs args)
    {

      // By default, we don't know what we're evaluating for.  Shouldn't reach this, but just in case.
      args.Status = EvaluationResult.NoCondition;

      // How long have we been idle?
      TimeSpan timeSinceLastInput = GetIdleTime();

      // Test
      if (timeSinceLastInput > _IdleTriggerTime) args.Status = EvaluationResult.ConditionValid;

    } // IdleInstance_Evaluating

    // Clean-up event helper methods for safety's sake
    public override void Dispose()
    {
      // Unhook event helper methods for bind, poll, fire
      // (Dispose is rarely if ever called, but absortion of completeness of design...)
      base.Dispose();
      Poll -= new PollHandler(IdleInstance_Poll);
      Initialized -= new InstanceInitializedHandler(IdleInstance_Initialized);
      Evaluating -= new EvaluateConditionHandler(IdleInstance_Evaluating);
    }

  }
}
