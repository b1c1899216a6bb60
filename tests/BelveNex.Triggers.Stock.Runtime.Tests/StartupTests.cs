/*
 * Checks the Startup trigger's firings and Evaluate answers under different user lists, service
 * mode and immediate mode. Fired sets the mode flags before adding the binder, disables and
 * re-enables the chain, and returns the Username of every firing. The Evaluate test starts a
 * process named bpaem.exe and checks that each instance is judged against that process's owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Binders;
using Xunit;

namespace BelveNex.Triggers.Stock.Runtime.Tests
{
    public class StartupTests
    {
        /// <summary>The user names fired over two enables of one trigger.</summary>
        private static List<object> Fired(StartupBinder binder, bool service = false, bool immediate = false)
        {
            using (var host = new ChainHost<StartupInstanceChain>())
            {
                // Both flags are set before Add, so the binder is added under these modes.
                host.Chain.RuntimeLibrary.IsRunningAsService = service;
                host.Chain.IsInImmediateMode = immediate;
                host.Add(binder);
                // Toggling gives a second enable; the Login test still expects only one firing
                // over both enables.
                host.Chain.IsEnabled = false;
                host.Chain.IsEnabled = true;
                return host.Firings.Select(f => f["Username"]).ToList();
            }
        }

        [Fact]
        public void LoginFiresOnceForTheCurrentUser()
        {
            Assert.Equal(new object[] { Environment.UserName }, Fired(new StartupBinder { StartupType = StartupTriggerType.Login }));
        }

        [Fact]
        public void EachStartupTypeFiresOnlyInItsCase()
        {
            // User names match without regard to case, so the upper-cased name fires, and the
            // reported name is the current user's own spelling.
            Assert.Equal(new object[] { Environment.UserName }, Fired(new StartupBinder { StartupType = StartupTriggerType.UserLogin, UserList = { "someone", Environment.UserName.ToUpper() } }));
            Assert.Empty(Fired(new StartupBinder { StartupType = StartupTriggerType.UserLogin, UserList = { "someone" } }));
            // Boot fires only when running as a service, and then with an empty user name. Login
            // does the opposite, and it also stays silent in immediate mode.
            Assert.Empty(Fired(new StartupBinder { StartupType = StartupTriggerType.Boot }));
            Assert.Equal(new object[] { "" }, Fired(new StartupBinder { StartupType = StartupTriggerType.Boot }, service: true));
            Assert.Empty(Fired(new StartupBinder { StartupType = StartupTriggerType.Login }, service: true));
            Assert.Empty(Fired(new StartupBinder { StartupType = StartupTriggerType.Login }, immediate: true));
        }

        [Fact]
        public void EvaluateAnswersWithTheAgentProcessOwner()
        {
            using (var host = new ChainHost<StartupInstanceChain>())
            using (var agent = host.StartCopy("/bin/sleep", "bpaem.exe", "30"))
            {
                host.Add(new StartupBinder { StartupType = StartupTriggerType.Login }, "login");
                host.Add(new StartupBinder { StartupType = StartupTriggerType.UserLogin, UserList = { "someone" } }, "other");
                host.Add(new StartupBinder { StartupType = StartupTriggerType.UserLogin, UserList = { "someone", Environment.UserName.ToUpper() } }, "upper");
                host.Add(new StartupBinder { StartupType = StartupTriggerType.UserLogin, UserList = { Environment.MachineName + "\\" + Environment.UserName } }, "qualified");
                EvaluateConditionEventArgs login = host.Chain.Evaluate("login");
                Assert.Equal(EvaluationResult.Satisfied, login.Status);
                Assert.Equal(Environment.UserName, login.Parameters["Username"]);
                Assert.Equal(EvaluationResult.Unsatisfied, host.Chain.Evaluate("other").Status);
                Assert.Equal(EvaluationResult.Satisfied, host.Chain.Evaluate("upper").Status);
                Assert.Equal(EvaluationResult.Satisfied, host.Chain.Evaluate("qualified").Status);
                // The copy is killed before the block ends rather than left sleeping.
                agent.Kill();
            }
        }
    }
}
