// Example host: does the host trigger engine's part for one trigger, nothing more. It creates the
// trigger type's chain through the host stand-in, adds one binder filled from JSON, enables it,
// polls it, and prints one line per firing, log entry, evaluation and launch date.
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BelveNex.Triggers;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Runtime;
using Newtonsoft.Json;

namespace TriggerHost
{
    public static class Program
    {
        private const string Usage = "usage: TriggerHost.exe <Trigger> <binder JSON> [--seconds N] [--evaluate] [--dates N] [--config <folder>] [--trap-port N] [--service] [--agent-account <[domain\\]user>] [--taskservice-config <file>]";

        public static int Main(string[] args)
        {
            if (args.Length < 2) { Console.Error.WriteLine(Usage); return 2; }
            double seconds = -1;
            int dates = 0;
            bool evaluate = false;
            StockRuntimeLibrary library = new StockRuntimeLibrary();
            TriggerCallback callback = new TriggerCallback();
            for (int i = 2; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--seconds": seconds = double.Parse(value); i++; break;
                    case "--dates": dates = int.Parse(value); i++; break;
                    case "--evaluate": evaluate = true; break;
                    case "--config": library.ConfigurationPath = value; i++; break;
                    case "--trap-port": callback.SNMPTrapPort = int.Parse(value); i++; break;
                    case "--service": library.IsRunningAsService = true; break;
                    case "--agent-account": callback.DefaultUserName = value; i++; break;
                    case "--taskservice-config": BelveNex.Utilities.v11.InfoManager.TaskServiceConfigFile = value; i++; break;
                    default: Console.Error.WriteLine("unknown option " + args[i] + "\n" + Usage); return 2;
                }
            }

            Type chainType = typeof(StockRuntimeLibrary).Assembly.GetTypes().FirstOrDefault(t =>
                ((TriggerRuntimeAttribute)Attribute.GetCustomAttribute(t, typeof(TriggerRuntimeAttribute)))?.TriggerType.Name == args[0] + "Trigger");
            if (chainType == null) { Console.Error.WriteLine("no trigger named " + args[0]); return 2; }
            TriggerRuntimeAttribute runtime = (TriggerRuntimeAttribute)Attribute.GetCustomAttribute(chainType, typeof(TriggerRuntimeAttribute));
            Type binderType = runtime.TriggerType.Assembly.GetType("BelveNex.Triggers.Stock.Binders." + args[0] + "Binder", true);
            IBinder binder;
            try { binder = (IBinder)JsonConvert.DeserializeObject(args[1], binderType); }
            catch (JsonException e) { Console.Error.WriteLine("binder JSON: " + e.Message); return 2; }

            callback.LogWritten += (id, message, level) => Console.WriteLine("LOG " + level + " " + message);
            TriggerInstanceChain chain = TriggerInstanceChain.Create(chainType, library, callback);
            chain.TriggerFired += (s, e) => Console.WriteLine("FIRED " + e.Parameters);
            chain.TriggerError += (s, e) => Console.WriteLine("ERROR " + e.Message);
            if (chain.AddBinder("1", binder) == null) Console.Error.WriteLine("the trigger was not added; the host goes on without it");
            try { chain.IsEnabled = true; }
            catch (TriggerInitializationException e) { Console.WriteLine("ERROR " + e.Message); return 1; }

            try
            {
                if (dates > 0)
                {
                    ArrayList launches = ((ILaunchDateReporter)chain).GetFutureLaunchDates("1", DateTime.Now, DateTime.Now.AddYears(10), DateTime.UtcNow.AddSeconds(2));
                    foreach (DateTime date in (launches ?? new ArrayList()).Cast<DateTime>().Take(dates))
                        Console.WriteLine("DATE " + date.ToString("yyyy-MM-dd HH:mm:ss dddd"));
                }
                if (evaluate && chain.GetInstance("1") != null)
                {
                    EvaluateConditionEventArgs result = chain.Evaluate("1");
                    Console.WriteLine("EVALUATE " + result.Status + " " + result.Parameters);
                }
            }
            catch (Exception e) { Console.WriteLine("ERROR " + e.Message); }
            if (seconds < 0 && (dates > 0 || evaluate)) seconds = 0;

            Stopwatch clock = Stopwatch.StartNew();
            while (seconds < 0 || clock.Elapsed.TotalSeconds < seconds)
            {
                if (runtime.PollIntervalMs > 0)
                {
                    try { chain.DoPoll(); }
                    catch (Exception e) { Console.WriteLine("ERROR " + e); }
                }
                Thread.Sleep(runtime.PollIntervalMs > 0 ? runtime.PollIntervalMs : 100);
            }
            chain.Dispose();
            return 0;
        }
    }
}
