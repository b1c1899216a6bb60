using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BelveNex.Triggers;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Runtime;

namespace BelveNex.Triggers.Stock.Runtime.Tests
{
    /// <summary>Drives one chain through the host stand-in, as the host does, and records what it hands on.</summary>
    public sealed class ChainHost<TChain> : IDisposable where TChain : TriggerInstanceChain
    {
        public readonly List<FiringParameters> Firings = new List<FiringParameters>();
        public readonly List<string> Log = new List<string>();
        public readonly string ConfigurationPath = Path.Combine(Path.GetTempPath(), "chainhost-" + Guid.NewGuid().ToString("N"));
        public readonly TChain Chain;

        public ChainHost(params string[] configurationFiles)
        {
            Directory.CreateDirectory(ConfigurationPath);
            for (int i = 0; i + 1 < configurationFiles.Length; i += 2)
                File.WriteAllText(Path.Combine(ConfigurationPath, configurationFiles[i]), configurationFiles[i + 1]);
            TriggerCallback callback = new TriggerCallback();
            callback.LogWritten += (id, message, level) => { lock (Log) Log.Add(message); };
            Chain = (TChain)TriggerInstanceChain.Create(typeof(TChain), new StockRuntimeLibrary { ConfigurationPath = ConfigurationPath }, callback);
            Chain.TriggerFired += (s, e) => { lock (Firings) Firings.Add(e.Parameters); };
        }

        public TriggerInstance Add(IBinder binder, string id = "1")
        {
            TriggerInstance instance = Chain.AddBinder(id, binder);
            Chain.IsEnabled = true;
            return instance;
        }

        /// <summary>Polls every 100 ms until the condition holds or the time is up.</summary>
        public bool PollUntil(Func<bool> condition, double seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                Chain.DoPoll();
                lock (Firings) if (condition()) return true;
                Thread.Sleep(100);
            }
            return condition();
        }

        /// <summary>
        /// Starts a copy of program under another name in the host's folder, so that only it
        /// matches, and waits until its exec is done: until then /proc still shows the starting program.
        /// </summary>
        public System.Diagnostics.Process StartCopy(string program, string name, string args)
        {
            string file = Path.Combine(ConfigurationPath, name);
            if (!File.Exists(file)) File.Copy(program, file);
            System.Diagnostics.Process p = System.Diagnostics.Process.Start(file, args);
            while (File.ReadAllText("/proc/" + p.Id + "/comm").Trim() != name) Thread.Sleep(10);
            return p;
        }

        public void Dispose()
        {
            Chain.Dispose();
            Directory.Delete(ConfigurationPath, true);
        }
    }
}
