/*
 * Runs the WMI trigger against Win32_Process queries. A process copy with a unique name appears
 * and disappears between polls, and the tests check firings, Evaluate answers and that refused
 * queries surface as trigger errors at Add.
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
    public class WMITests
    {
        [Fact]
        public void FiresWhenTheQueryStartsReturningObjectsAndRearmsWhenItStops()
        {
            // A random suffix keeps the name unique, so no other process matches the query.
            string name = "wmi" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var host = new ChainHost<WMIInstanceChain>())
            {
                // The query names the process in upper case while the process itself is lower
                // case, so the match ignores case.
                host.Add(new WMIBinder { Query = "SELECT Name, ProcessId FROM Win32_Process WHERE Name = '" + name.ToUpper() + "' AND ProcessId > 1" });
                host.Chain.DoPoll();
                Assert.Empty(host.Firings);
                Assert.Equal(EvaluationResult.Unsatisfied, host.Chain.Evaluate("1").Status);
                for (int run = 1; run <= 2; run++)
                {
                    // Two runs show that the trigger fires again after the query has stopped
                    // returning objects.
                    using (Process process = host.StartCopy("/bin/sleep", name, "30"))
                    {
                        host.Chain.DoPoll();
                        // The process is polled twice while it lives; a firing count equal to run
                        // shows no second firing for the same result.
                        host.Chain.DoPoll();
                        Assert.Equal(run, host.Firings.Count);
                        // Parameters are the row count plus each selected column, with ProcessId
                        // as a uint.
                        Assert.Equal(new Dictionary<string, object> { { "Count", 1 }, { "Name", name }, { "ProcessId", (uint)process.Id } }, host.Firings.Last());
                        Assert.Equal(EvaluationResult.Satisfied, host.Chain.Evaluate("1").Status);
                        process.Kill();
                        // Waiting for exit means the poll after the block sees no objects and
                        // rearms the trigger for the next run.
                        process.WaitForExit();
                    }
                    host.Chain.DoPoll();
                }
            }
        }

        [Theory]
        [InlineData("SELECT * FROM Win32_Service", "Invalid class")]
        [InlineData("SELECT Owner FROM Win32_Process", "Invalid query")]
        [InlineData("SELECT * FROM Win32_Process WHERE Name = 'sleep' AND", "Invalid query")]
        public void QueriesWMIRefusesAreRefusedAtInitialize(string query, string message)
        {
            using (var host = new ChainHost<WMIInstanceChain>())
            {
                var errors = new List<string>();
                host.Chain.TriggerError += (s, e) => errors.Add(e.Message);
                // Add returns null for a refused query, and the reason arrives exactly once
                // through TriggerError.
                Assert.Null(host.Add(new WMIBinder { Query = query }));
                Assert.Equal(new[] { message }, errors);
            }
        }
    }
}
