/*
 * Checks the EventLog trigger against Mono's local event log. Two binders on one chain are
 * expected to fire once per matching entry written with EventLog.WriteEntry: one for any entry
 * from a Test* source, the other for errors only. Writes made after the chain is disabled must
 * fire nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BelveNex.Triggers.Stock.Binders;
using Xunit;

namespace BelveNex.Triggers.Stock.Runtime.Tests
{
    public class EventLogTests
    {
        [Fact]
        public void MatchingEntriesFireWhileEnabled()
        {
            using (var host = new ChainHost<EventLogInstanceChain>())
            {
                // Mono keeps its event log in this folder.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + host.ConfigurationPath);
                var fired = new List<string>();
                // A handler of the test's own records the instance id with the parameters, so it
                // shows which binder fired.
                host.Chain.TriggerFired += (s, e) => { lock (fired) fired.Add(e.Instance.Id + " " + e.Parameters["Source"] + " " + e.Parameters["EntryType"] + " " + e.Parameters["EventID"] + " " + e.Parameters["Message"]); };
                host.Add(new EventLogBinder { Source = "Test*" }, "any");
                host.Add(new EventLogBinder { Source = "Test*", EntryType = EventLogEntryType.Error }, "errors");

                EventLog.WriteEntry("TestApp", "first", EventLogEntryType.Warning, 7);
                EventLog.WriteEntry("Other", "second", EventLogEntryType.Error, 8);
                EventLog.WriteEntry("TestApp", "third", EventLogEntryType.Error, 9);
                Assert.True(host.PollUntil(() => fired.Count >= 3, 5));
                // Sorting makes the comparison independent of the order in which the two
                // instances' firings arrive.
                Assert.Equal(new[] { "any TestApp Error 9 third", "any TestApp Warning 7 first", "errors TestApp Error 9 third" }, fired.OrderBy(f => f));

                host.Chain.IsEnabled = false;
                EventLog.WriteEntry("TestApp", "fourth", EventLogEntryType.Error, 10);
                // Here PollUntil must run the full 2 s without a fourth firing.
                Assert.False(host.PollUntil(() => fired.Count > 3, 2));
            }
        }
    }
}
