/*
 * Tests the process trigger chain against real processes that run under a per-test name. Start
 * copies a program under that name and runs it, and the binder's pattern matches that name. Tests
 * then poll or evaluate the chain and check the recorded firings. Every process started through
 * Start is listed, so Dispose can kill the ones still running before disposing the host. Most
 * tests poll once for a baseline before changing the process set, then poll twice, so each event
 * is seen to fire exactly once rather than on every poll.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Binders;
using Xunit;

namespace BelveNex.Triggers.Stock.Runtime.Tests
{
    /// <summary>The Process trigger on the Windows API stand-in's /proc and X server (run under xvfb-run),
    /// with copies of sleep and xmessage under a name of the test's own.</summary>
    public class ProcessTests : IDisposable
    {
        /// <summary>
        /// Twelve characters: "proc" plus eight hex digits of a new GUID, so processes from other
        /// runs are unlikely to match.
        /// </summary>
        private readonly string _Name = "proc" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly List<Process> _Started = new List<Process>();
        private readonly ChainHost<ProcessInstanceChain> _Host = new ChainHost<ProcessInstanceChain>();

        public void Dispose()
        {
            // Processes are killed before the host is disposed.
            foreach (Process p in _Started) if (!p.HasExited) p.Kill();
            _Host.Dispose();
        }

        private Process Start(string program = "/bin/sleep", string args = "30")
        {
            // The copy runs under the name _Name, and AssertFired expects its path to be that name
            // inside the host's ConfigurationPath. Sleeping 30 seconds keeps it alive for the
            // whole test.
            Process p = _Host.StartCopy(program, _Name, args);
            _Started.Add(p);
            return p;
        }

        private static void Run(string file, string args) => Process.Start(file, args).WaitForExit();

        private static void End(params Process[] processes)
        {
            // All processes are killed before any is awaited, so they end close together and are
            // all gone before the next poll.
            foreach (Process p in processes) p.Kill();
            foreach (Process p in processes) p.WaitForExit();
        }

        /// <summary>
        /// The pattern keeps the first ten characters and adds a wildcard, so _Name matches only
        /// through wildcard matching, not as an exact name.
        /// </summary>
        private void Add(ProcessState action, bool triggerOnce = false) =>
            _Host.Add(new ProcessBinder { ProcessName = _Name.Substring(0, 10) + "*", Action = action, TriggerOnce = triggerOnce });

        private void AssertFired(FiringParameters firing, string action, Process p)
        {
            Assert.Equal(action, firing["Action"]);
            Assert.Equal(Path.Combine(_Host.ConfigurationPath, _Name), firing["FileName"]);
            Assert.Equal(_Name, firing["ExeName"]);
            // ProcessId is reported as uint, so the int Id is cast before comparing.
            Assert.Equal((uint)p.Id, firing["ProcessId"]);
        }

        [Fact]
        public void StartedFiresOnceForANewProcessAndNothingForOneAlreadyRunning()
        {
            Start();
            Add(ProcessState.ServiceStarted);
            // A process already running when the trigger is added is not reported as started.
            _Host.Chain.DoPoll();
            Assert.Empty(_Host.Firings);
            Process started = Start();
            _Host.Chain.DoPoll();
            _Host.Chain.DoPoll();
            AssertFired(Assert.Single(_Host.Firings), "STARTED", started);
        }

        /// <summary>Two processes end together: each fires, or with TriggerOnce one fires once none is left.</summary>
        [Theory]
        [InlineData(false, 2)]
        [InlineData(true, 1)]
        public void StoppedFiresForEachProcessThatEndsOrOnceForTheLast(bool triggerOnce, int firings)
        {
            Process a = Start(), b = Start();
            Add(ProcessState.ServiceStoppped, triggerOnce);
            _Host.Chain.DoPoll();
            End(a, b);
            _Host.Chain.DoPoll();
            _Host.Chain.DoPoll();
            Assert.Equal(firings, _Host.Firings.Count);
            // The order of the two firings is not fixed, so the expected process is picked by the
            // id in the first firing.
            AssertFired(_Host.Firings[0], "STOPPED", _Host.Firings[0]["ProcessId"].Equals((uint)a.Id) ? a : b);
        }

        [Fact]
        public void PhrozenFiresForAStoppedWindowAndNotForARunningOne()
        {
            Process running = Start("/usr/bin/xmessage", "-title " + _Name + "a text"), stopped = Start("/usr/bin/xmessage", "-title " + _Name + "b text");
            // xdotool with --sync blocks until a visible window with exactly this title exists, so
            // both windows are up before the baseline poll.
            Run("xdotool", "search --sync --onlyvisible --name ^" + _Name + "a$");
            Run("xdotool", "search --sync --onlyvisible --name ^" + _Name + "b$");
            Add(ProcessState.Phrozen);
            _Host.Chain.DoPoll();
            // SIGSTOP suspends the second xmessage so its window stops responding. The first keeps
            // running and must not fire.
            Run("kill", "-STOP " + stopped.Id);
            _Host.Chain.DoPoll();
            _Host.Chain.DoPoll();
            AssertFired(Assert.Single(_Host.Firings), "NOT RESPONDING", stopped);
        }

        [Fact]
        public void APatternThatMatchesNothingFiresNothing()
        {
            // The pattern requires an "x" right after _Name, which the copy's name lacks. So even
            // a process started after the trigger was added matches nothing.
            _Host.Add(new ProcessBinder { ProcessName = _Name + "x*", Action = ProcessState.ServiceStarted, IgnoreExistingCondition = false });
            Start();
            _Host.Chain.DoPoll();
            _Host.Chain.DoPoll();
            Assert.Empty(_Host.Firings);
        }

        /// <summary>Started holds with a match, Stopped without one (with the pattern as FileName).</summary>
        [Theory]
        [InlineData(ProcessState.ServiceStarted, true, EvaluationResult.ConditionValid)]
        [InlineData(ProcessState.ServiceStarted, false, EvaluationResult.NoCondition)]
        [InlineData(ProcessState.ServiceStoppped, true, EvaluationResult.NoCondition)]
        [InlineData(ProcessState.ServiceStoppped, false, EvaluationResult.ConditionValid)]
        public void EvaluateAnswersWithTheFirstMatch(ProcessState action, bool running, EvaluationResult status)
        {
            Process p = running ? Start() : null;
            Add(action);
            // Evaluate is called without any poll first, so it reads the current process list
            // itself.
            EvaluateConditionEventArgs result = _Host.Chain.Evaluate("1");
            Assert.Equal(status, result.Status);
            if (status == EvaluationResult.ConditionValid && running) AssertFired(result.Parameters, "STARTED", p);
            if (status == EvaluationResult.ConditionValid && !running) Assert.Equal(_Name.Substring(0, 10) + "*", result.Parameters["FileName"]);
        }
    }
}
