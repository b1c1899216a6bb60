/*
 * Tests the performance-counter trigger chain through a ChainHost. Each test builds
 * PerformanceBinder settings and adds them under trigger names. It then drives the chain with
 * DoPoll or Evaluate and checks the recorded firings or the evaluation result. The Cpu helper sets
 * a threshold far above any percentage, so LessThan always holds and GreaterThan never does,
 * whatever the machine's load. The error test subscribes to TriggerError before calling Add,
 * because the refusal is reported during Add itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Binders;
using Xunit;
using R = BelveNex.Resources.Triggers.Performance.R;

namespace BelveNex.Triggers.Stock.Runtime.Tests
{
    public class PerformanceTests
    {
        // The total processor time, in percent: always below a huge threshold, never above it.
        private static PerformanceBinder Cpu(ThresholdOperator op) => new PerformanceBinder { Category = "Processor", Counter = "% Processor Time", Instance = "_Total", ThresholdOperator = op, ThresholdValue = 1e9 };

        [Fact]
        public void SingleCounterFiresOnceWhileTheConditionHolds()
        {
            using (var host = new ChainHost<PerformanceInstanceChain>())
            {
                host.Add(Cpu(ThresholdOperator.LessThan), "below");
                host.Add(Cpu(ThresholdOperator.GreaterThan), "above");
                var ignored = Cpu(ThresholdOperator.LessThan);
                ignored.IgnoreExistingCondition = true;
                host.Add(ignored, "ignored");
                host.Chain.DoPoll();
                host.Chain.DoPoll();
                // Only "below" fires. "above" never holds, and "ignored" already holds when added
                // and never changes. The second poll shows that "below" is not fired again while
                // its condition keeps holding.
                FiringParameters fired = Assert.Single(host.Firings);
                Assert.InRange(Convert.ToDouble(fired["Value"]), 0, 100);
                // The firing carries exactly these three keys, in this order.
                Assert.Equal(new[] { "Value", "ProcessID", "ThreadID" }, fired.Keys);
            }
        }

        [Fact]
        public void TimeSpanDelaysTheFiring()
        {
            using (var host = new ChainHost<PerformanceInstanceChain>())
            {
                var binder = Cpu(ThresholdOperator.LessThan);
                binder.ThresholdSpan = TimeSpan.FromSeconds(2);
                host.Add(binder);
                Stopwatch clock = Stopwatch.StartNew();
                // The condition holds from the first poll, yet with a two-second span nothing
                // fires until it has held that long. The stopwatch check then confirms the firing
                // came no earlier.
                host.Chain.DoPoll();
                Assert.Empty(host.Firings);
                Assert.True(host.PollUntil(() => host.Firings.Count == 1, 6));
                Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(2));
            }
        }

        [Fact]
        public void EvaluateAnswersWithTheValueOnTheLocalMachine()
        {
            using (var host = new ChainHost<PerformanceInstanceChain>())
            {
                // Slip: a computer name left in the binder was asked although the type says local.
                var below = Cpu(ThresholdOperator.LessThan);
                below.Computer = "elsewhere";
                host.Add(below, "below");
                host.Add(Cpu(ThresholdOperator.GreaterThan), "above");
                // Evaluate looks the trigger up by the name given to Add and returns the counter's
                // current value in Parameters.
                EvaluateConditionEventArgs result = host.Chain.Evaluate("below");
                Assert.Equal(EvaluationResult.Satisfied, result.Status);
                Assert.InRange(Convert.ToDouble(result.Parameters["Value"]), 0, 100);
                Assert.Equal(EvaluationResult.Unsatisfied, host.Chain.Evaluate("above").Status);
            }
        }

        [Theory]
        [InlineData(null, "% Processor Time", R.ErrorMissingCategory)]
        [InlineData("Processor", "", R.ErrorMissingCounter)]
        [InlineData("No Such Category", "% Processor Time", R.ErrorInvalidCategory)]
        [InlineData("Processor", "No Such Counter", R.ErrorInvalidCounter)]
        public void BadSettingsAreRefusedAtInitialize(string category, string counter, string message)
        {
            using (var host = new ChainHost<PerformanceInstanceChain>())
            {
                var errors = new List<string>();
                host.Chain.TriggerError += (s, e) => errors.Add(e.Message);
                // Each case breaks one setting and expects exactly one matching message. Add
                // returns null and GetInstance("1") finds nothing, so a binder refused at
                // initialization leaves no instance in the chain.
                Assert.Null(host.Add(new PerformanceBinder { Category = category, Counter = counter }));
                Assert.Equal(new[] { message }, errors);
                Assert.Null(host.Chain.GetInstance("1"));
            }
        }
    }
}
