/*
 * Drives the Idle, Window and KeyEvent chains on a real X display. Run starts a command-line tool
 * and returns its trimmed output. Open starts an xmessage window with a given title and waits
 * until xdotool finds it, and Focus gives a window input focus by its id. Each test adds a binder
 * to a ChainHost, makes desktop changes and polls until the expected firings arrive. A short sleep
 * and Assert.Single then show that no extra firing came late.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using BelveNex.Accessibility.Bindings;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Binders;
using BelveNex.Triggers.Stock.Runtime.Instances.KeyEvent;
using BelveNex.Triggers.Stock.Runtime.Translators;
using Xunit;

namespace BelveNex.Triggers.Stock.Runtime.Tests
{
    /// <summary>The Idle, Window and KeyEvent triggers on the X server (run under xvfb-run), driven with xdotool and xmessage.</summary>
    public class DesktopTests : IDisposable
    {
        /// <summary>
        /// Holds every xmessage started by Open, including ones a test kills itself; Dispose skips
        /// those that have already exited.
        /// </summary>
        private readonly List<Process> _Windows = new List<Process>();

        public void Dispose() { foreach (Process p in _Windows) if (!p.HasExited) p.Kill(); }

        private static string Run(string file, string args)
        {
            // Redirecting output needs UseShellExecute false. The output is read to the end before
            // WaitForExit, so a full pipe cannot block the child.
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>Opens an xmessage window with the title and waits for it; its process, and its id as the handle's text.</summary>
        private Process Open(string title, out string id)
        {
            Process p = Process.Start("xmessage", $"-title \"{title}\" text");
            _Windows.Add(p);
            // --sync makes xdotool wait until a visible window with exactly this name exists; the
            // ^ and $ anchors keep a longer title from matching. The window id it prints is
            // returned as text.
            id = Run("xdotool", $"search --sync --onlyvisible --name \"^{title}$\"");
            Thread.Sleep(300);
            return p;
        }

        private static void Focus(string id) { Run("xdotool", "windowfocus --sync " + id); Thread.Sleep(300); }

        [Fact]
        public void IdleFiresOncePerQuietPeriodThroughTheChain()
        {
            using (var host = new ChainHost<IdleInstanceChain>())
            {
                TriggerInstance instance = host.Add(new IdleBinder { Delay = TimeSpan.FromSeconds(1) });
                Run("xdotool", "key shift");
                // This key press just before the trigger is asked gives a known start for the
                // quiet period that the firing later reports.
                DateTime input = DateTime.Now;
                // Straight after input, Evaluate gives NoCondition; once the delay has passed and
                // the trigger has fired, it gives ConditionValid.
                Assert.Equal(EvaluationResult.NoCondition, host.Chain.Evaluate("1").Status);
                Assert.True(host.PollUntil(() => host.Firings.Count == 1, 3));
                // With a 1 s delay and a poll every 100 ms, the reported idle time must lie
                // between 1 and 2 s. IdleSince, a string, must lie within a second of the key
                // press.
                Assert.InRange((TimeSpan)host.Firings[0]["IdleDuration"], TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2));
                Assert.InRange(DateTime.Parse((string)host.Firings[0]["IdleSince"]), input.AddSeconds(-1), input.AddSeconds(1));
                Assert.Equal(EvaluationResult.ConditionValid, host.Chain.Evaluate("1").Status);
                // Another second of quiet must not fire again; only the next input in the
                // following steps lets a second firing come.
                Assert.False(host.PollUntil(() => host.Firings.Count > 1, 1));
                Run("xdotool", "key shift");
                Assert.True(host.PollUntil(() => host.Firings.Count == 2, 3));
            }
        }

        /// <summary>Opens Other and Notes 1, focuses Notes 1, then Other, then closes Notes 1: each
        /// state fires once, for Notes 1 only.</summary>
        [Theory]
        [InlineData(WindowState.OPENED)]
        [InlineData(WindowState.FOCUSED)]
        [InlineData(WindowState.NOT_FOCUSED)]
        [InlineData(WindowState.CLOSED)]
        public void EachStateFiresOnceForTheMatchingWindowThroughTheChain(WindowState state)
        {
            using (var host = new ChainHost<WindowInstanceChain>())
            {
                // The title is a pattern: Notes* matches Notes 1 and not Other.
                host.Add(new WindowBinder { WindowState = state, WindowBinding = { Title = "Notes*" } });
                // Other is opened first so that focusing it later takes focus away from Notes 1.
                Process other = Open("Other", out string otherId), notes = Open("Notes 1", out string notesId);
                Focus(notesId);
                Focus(otherId);
                notes.Kill();
                notes.WaitForExit();
                Assert.True(host.PollUntil(() => host.Firings.Count > 0, 3));
                // Waiting after the first firing lets a late duplicate arrive before Assert.Single
                // checks for exactly one.
                Thread.Sleep(300);
                FiringParameters firing = Assert.Single(host.Firings);
                Assert.Equal(state.ToString(), firing["Action"]);
                // The handle is compared as text with the id that xdotool printed.
                Assert.Equal(notesId, firing["WindowHandle"].ToString());
                Assert.Equal("Xmessage", firing["WindowClass"]);
                Assert.Equal("Notes 1", firing["WindowTitle"]);
            }
        }

        [Fact]
        public void OpenedEvaluatesTrueOnlyWhileAMatchingWindowIsOpen()
        {
            using (var host = new ChainHost<WindowInstanceChain>())
            {
                host.Add(new WindowBinder { WindowState = WindowState.OPENED, WindowBinding = { Title = "Notes*", Class = "xmess?ge" } });
                // The second binder requires objects in the window. It lists one binding with
                // Handle * and one with a Title that no object has, and it is still expected to
                // evaluate True.
                host.Add(new WindowBinder { WindowState = WindowState.OPENED, WindowBinding = { Title = "Notes*" }, MustContainObjects = true,
                    ObjectBindings = { new ObjectPropertySetBinding { Handle = "*" }, new ObjectPropertySetBinding { Title = "absent" } } }, "objects");
                Process notes = Open("Notes 2", out string id);
                EvaluateConditionEventArgs result = host.Chain.Evaluate("1");
                Assert.Equal(EvaluationResult.True, result.Status);
                Assert.Equal(id, result.Parameters["WindowHandle"].ToString());
                Assert.Equal(EvaluationResult.True, host.Chain.Evaluate("objects").Status);
                notes.Kill();
                notes.WaitForExit();
                Thread.Sleep(300);
                // Once the only matching window is gone, the expected status is FalseForever, not
                // False.
                Assert.Equal(EvaluationResult.FalseForever, host.Chain.Evaluate("1").Status);
            }
        }

        /// <summary>Sends the keys that must not fire, then the one that must: once it has fired, the others are known handled.</summary>
        private static void AssertFiresOnce(ChainHost<KeyEventInstanceChain> host, string key, string[] others, string xdotool)
        {
            foreach (string other in others) Run("xdotool", other);
            Run("xdotool", xdotool);
            Assert.True(host.PollUntil(() => host.Firings.Count > 0, 3));
            Thread.Sleep(300);
            FiringParameters firing = Assert.Single(host.Firings);
            Assert.Equal(key, firing["Key"]);
            Assert.Equal(KeyEventType.KeyDown, firing["KeyEventType"]);
        }

        /// <summary>Watching Control+Alt+K: K alone, typed text and Control+K don't fire; disabling the chain takes the hook off, enabling puts it back.</summary>
        [Fact]
        public void KeyCombinationFiresOnceThroughTheChainUntilDisabled()
        {
            using (var host = new ChainHost<KeyEventInstanceChain>())
            {
                // The key code and the modifier flags are combined in one Keys value.
                host.Add(new KeyEventBinder { Key = Keys.K | Keys.Control | Keys.Alt });
                // The expected key text is the Keys flags value as ToString prints it.
                // ctrl+alt+shift+k must not fire, because an extra modifier makes a different
                // combination.
                AssertFiresOnce(host, "K, Control, Alt", new[] { "key k", "type hello", "key ctrl+k", "key ctrl+alt+shift+k" }, "key ctrl+alt+k");
                host.Chain.IsEnabled = false;
                // This press comes while the chain is disabled, so it must not count; the total
                // after re-enabling is 2, not 3.
                Run("xdotool", "key ctrl+alt+k");
                host.Chain.IsEnabled = true;
                Run("xdotool", "key ctrl+alt+k");
                Assert.True(host.PollUntil(() => host.Firings.Count > 1, 3));
                Thread.Sleep(300);
                Assert.Equal(2, host.Firings.Count);
            }
        }

        /// <summary>Watching "x": the key that gives it fires, once; other characters and "X" don't.</summary>
        [Fact]
        public void CharacterFiresOnceThroughTheChain()
        {
            using (var host = new ChainHost<KeyEventInstanceChain>())
            {
                // Only a typed lowercase x may fire, so X and ctrl+x give nothing, and "type xyz"
                // fires once, for its x.
                host.Add(new KeyEventBinder { Character = 'x' });
                AssertFiresOnce(host, "x", new[] { "type X", "key ctrl+x" }, "type xyz");
            }
        }
    }
}
