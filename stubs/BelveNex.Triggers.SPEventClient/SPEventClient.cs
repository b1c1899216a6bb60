// Stand-in for the maker's SharePoint event client, BelveNex.Triggers.SPEventClient.exe, which
// registers a trigger's event receivers on a SharePoint farm. No farm can be had here: add and
// delete keep the subscriptions in BelveNex.Triggers.SPEventClient.subscriptions beside this
// program, a line each (name|id|site|events|list|port), and send stands in for the farm's event
// receiver.
//   add    -n <name> -i <id> -s <site> -e <event>... [-l <list>] -p <port>
//   delete -n <name> -i <id> -s <site> -e <event>... [-l <list>]
//   send   -s <site> [-l <list>] -e <event> [<EventProperties member>=<value>]...
// Each switch but -e takes one argument; a site or list with spaces is quoted.
// delete takes the events off the subscriptions of that name, site and list, whichever id added
// them. send calls IEventService.SendNotification once at each listener address (port and name)
// of the subscriptions that cover the event: its site, the event among theirs, their list or none.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using BelveNex.Triggers.SPEventListener;

public static class SPEventClient
{
    public static int Main(string[] args)
    {
        var options = new Dictionary<string, List<string>>();
        var fields = new EventProperties();
        List<string> values = null;
        foreach (string arg in args.Skip(1))
        {
            int equals = arg.IndexOf('=');
            if (arg.StartsWith("-")) options[arg] = values = new List<string>();
            else if (equals > 0) typeof(EventProperties).GetProperty(arg.Substring(0, equals))?.SetValue(fields, arg.Substring(equals + 1));
            else values?.Add(arg);
        }
        string One(string key) => options.TryGetValue(key, out var v) && v.Count > 0 ? v[0] : string.Empty;
        string[] events = options.TryGetValue("-e", out var e) ? e.ToArray() : new string[0];
        bool SameSite(string a, string b) => a.TrimEnd('/').Equals(b.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        string verb = args.Length > 0 ? args[0] : string.Empty;
        if (!new[] { "add", "delete", "send" }.Contains(verb) || One("-s") == string.Empty || events.Length == 0
            || verb == "add" && !int.TryParse(One("-p"), out _) || verb != "send" && One("-n") == string.Empty)
        {
            Console.Error.WriteLine("usage: BelveNex.Triggers.SPEventClient.exe add|delete -n <name> -i <id> -s <site> -e <event>... [-l <list>] [-p <port>]\n"
                + "       BelveNex.Triggers.SPEventClient.exe send -s <site> [-l <list>] -e <event> [<field>=<value>]...");
            return 1;
        }

        string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BelveNex.Triggers.SPEventClient.subscriptions");
        var subscriptions = (File.Exists(file) ? File.ReadAllLines(file) : new string[0]).Select(l => l.Split('|')).Where(s => s.Length == 6).ToList();
        if (verb == "add")
            subscriptions.Add(new[] { One("-n"), One("-i"), One("-s"), string.Join(" ", events), One("-l"), One("-p") });
        else if (verb == "delete")
        {
            foreach (string[] s in subscriptions.Where(s => s[0] == One("-n") && SameSite(s[2], One("-s")) && s[4].Equals(One("-l"), StringComparison.OrdinalIgnoreCase)))
                s[3] = string.Join(" ", s[3].Split(' ').Except(events));
            subscriptions.RemoveAll(s => s[3] == string.Empty);
        }
        else
        {
            fields.SiteURL = One("-s");
            fields.ListTitle = One("-l");
            fields.EventName = events[0];
            int failed = 0;
            foreach (string address in subscriptions.Where(s => SameSite(s[2], fields.SiteURL) && s[3].Split(' ').Contains(fields.EventName)
                    && (s[4] == string.Empty || s[4].Equals(fields.ListTitle, StringComparison.OrdinalIgnoreCase)))
                .Select(s => SPEventService.CreateAddress(int.Parse(s[5]), s[0])).Distinct())
            {
                var factory = new ChannelFactory<IEventService>(new NetTcpBinding(SecurityMode.None), address);
                try
                {
                    factory.CreateChannel().SendNotification(fields);
                    factory.Close();
                    Console.WriteLine("sent to " + address);
                }
                catch (Exception x) { failed++; Console.Error.WriteLine(address + ": " + x.Message); factory.Abort(); }
            }
            return failed == 0 ? 0 : 1;
        }
        try { File.WriteAllLines(file, subscriptions.Select(s => string.Join("|", s))); }
        catch (Exception x) when (x is IOException || x is UnauthorizedAccessException) { Console.Error.WriteLine(x.Message); return 1; }
        return 0;
    }
}
