/*
 * Drives the Service trigger chain against a pipe-separated service table file that the
 * environment variable WIN32_SERVICE_TABLE points at. Each test writes a table snapshot, adds a
 * ServiceBinder through ChainHost, polls the chain and checks the recorded firings. The chain is
 * polled once before the table changes, so it has an earlier state to compare against. Extra polls
 * after a change show that the change is reported only once. The crash-stop test needs real time
 * to pass between polls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Binders;
using Xunit;

namespace BelveNex.Triggers.Stock.Runtime.Tests
{
    /// <summary>The Service trigger on the Windows API stand-in's service table.</summary>
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Two services that stay the same in every snapshot. PrintNotify matches the pattern
        /// print*, but its row never changes, so it must never fire. Rows are name|display
        /// name|state|check point|wait hint|command line, one per line.
        /// </summary>
        private const string Others = "W32Time|Windows Time|RUNNING|0|0|svchost.exe -k LocalService\nPrintNotify|Printer Extensions|RUNNING|0|0|svchost.exe -k print\n";
        private readonly string _Table = Path.GetTempFileName();

        /// <summary>
        /// Each test instance gets its own temporary table file, and the environment variable
        /// points the service table at it before any chain is created.
        /// </summary>
        public ServiceTests() { Environment.SetEnvironmentVariable("WIN32_SERVICE_TABLE", _Table); }

        public void Dispose() { File.Delete(_Table); }

        /// <summary>
        /// Rewrites the whole table: the two fixed rows, plus a Spooler row unless state is null. A
        /// null state is how the Install and Uninstall cases show the service as absent.
        /// </summary>
        private void Write(string state, int checkPoint = 0, int waitHint = 0)
        {
            string spooler = state == null ? "" : $"Spooler|Print Spooler|{state}|{checkPoint}|{waitHint}|C:\\Windows\\System32\\spoolsv.exe\n";
            // The content is written to a side file first and then copied over the table, so the
            // table changes by a single overwrite.
            File.WriteAllText(_Table + ".new", Others + spooler);
            File.Copy(_Table + ".new", _Table, true);
            File.Delete(_Table + ".new");
        }

        [Theory]
        [InlineData(ServiceState.Start, "STOPPED", "RUNNING", "START")]
        [InlineData(ServiceState.Stop, "RUNNING", "STOPPED", "STOP")]
        [InlineData(ServiceState.Pause, "RUNNING", "PAUSED", "PAUSE")]
        [InlineData(ServiceState.Resume, "PAUSED", "RUNNING", "RESUME")]
        [InlineData(ServiceState.Install, null, "RUNNING", "INSTALLED")]
        [InlineData(ServiceState.Uninstall, "RUNNING", null, "REMOVED")]
        public void EachActionFiresOnceForTheChangedServiceAndNothingForWhatWasThere(ServiceState action, string before, string after, string fired)
        {
            Write(before);
            using (var host = new ChainHost<ServiceInstanceChain>())
            {
                // Spooler's own name does not start with print, so it matches print* only through
                // its display name Print Spooler.
                host.Add(new ServiceBinder { ServiceName = "print*", Action = action });
                // Nothing fires yet, because this poll only sees the state that was already there.
                host.Chain.DoPoll();
                Assert.Empty(host.Firings);
                Write(after);
                // There are two polls after the change, so Assert.Single shows the change is
                // reported once, not once per poll.
                host.Chain.DoPoll();
                host.Chain.DoPoll();
                FiringParameters firing = Assert.Single(host.Firings);
                Assert.Equal(fired, firing["Action"]);
                Assert.Equal("Spooler", firing["ServiceName"]);
                Assert.Equal("Print Spooler", firing["ServiceDisplayName"]);
                // After Uninstall the Spooler row is gone, so no file name is reported.
                Assert.Equal(after == null ? null : @"C:\Windows\System32\spoolsv.exe", firing["FileName"]);
            }
        }

        [Fact]
        public void APatternThatMatchesNoServiceFiresNothing()
        {
            Write("STOPPED");
            using (var host = new ChainHost<ServiceInstanceChain>())
            {
                host.Add(new ServiceBinder { ServiceName = "Fax*", Action = ServiceState.Start });
                Write("RUNNING");
                host.Chain.DoPoll();
                Assert.Empty(host.Firings);
            }
        }

        [Fact]
        public void CrashStopFiresOnceWhenTheCheckPointStaysPastTheWaitHint()
        {
            Write("RUNNING");
            using (var host = new ChainHost<ServiceInstanceChain>())
            {
                host.Add(new ServiceBinder { ServiceName = "Print Spooler", Action = ServiceState.CrashStop });
                // Polls, then sleeps 250 ms, and repeats until the given number of milliseconds
                // has passed.
                Action<int> pollFor = ms => { for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < ms; Thread.Sleep(250)) host.Chain.DoPoll(); };
                // Writes six STOP_PENDING snapshots whose check point rises each time, with a 1000
                // ms wait hint. A check point that keeps moving counts as progress, so nothing
                // fires.
                for (int checkPoint = 1; checkPoint <= 6; checkPoint++)
                {
                    Write("STOP_PENDING", checkPoint, 1000);
                    pollFor(250);
                }
                Assert.Empty(host.Firings);
                // From here the check point stays at 6. A 750 ms stall is still inside the 1000 ms
                // hint, but after another 1000 ms (about 1750 ms in all) the stop is reported once
                // as HUNG.
                pollFor(750);
                Assert.Empty(host.Firings);
                pollFor(1000);
                Assert.Equal("HUNG", Assert.Single(host.Firings)["Action"]);
            }
        }
    }
}
