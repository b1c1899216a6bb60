/*
 * Exercises the SharePoint trigger end to end. A chain host configured with a free listener port
 * registers subscriptions through the event client, and a WCF net.tcp channel sends events as a
 * farm's receiver would. The tests check both the firings and the client's subscriptions file.
 * Host writes the task service configuration carrying the port and points InfoManager at it, so
 * registrations and the listener use the same port. Several tests read the subscriptions file
 * again after the host is disposed, to check that registrations were removed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using BelveNex.Triggers.SPEventListener;
using BelveNex.Triggers.Stock.Binders;
using BelveNex.Utilities.v11;
using Xunit;

namespace BelveNex.Triggers.Stock.Runtime.Tests
{
    public class SharePointTests
    {
        /// <summary>
        /// The event client keeps its subscriptions in this file. Each line is pipe-separated with
        /// the site URL as the third field, for example AM|1|site|ItemAdded|Shared Documents|port.
        /// </summary>
        private static readonly string Subscriptions = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BelveNex.Triggers.SPEventClient.subscriptions");

        /// <summary>A chain host whose task service configuration names a free listener port.</summary>
        private static ChainHost<SharePointInstanceChain> Host(out int port)
        {
            // Binding port 0 lets the system pick a free port. The probe is stopped right away so
            // the chain can open that port itself.
            var probe = new TcpListener(IPAddress.Any, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var host = new ChainHost<SharePointInstanceChain>("TaskService.xml",
                $"<TaskServicePreferencesConstruct><SharePointListenerPort>{port}</SharePointListenerPort></TaskServicePreferencesConstruct>");
            InfoManager.TaskServiceConfigFile = Path.Combine(host.ConfigurationPath, "TaskService.xml");
            return host;
        }

        /// <summary>Sends an event to the listener, as a farm's event receiver does. Mono's net.tcp
        /// listener can miss a connection that comes while it re-arms its accept (it then waits for the
        /// next one), so events come a little apart, as a farm's do.</summary>
        private static void Send(int port, string site, string list, string eventName, string title = null)
        {
            System.Threading.Thread.Sleep(100);
            // The address name AM is the same value that begins each subscription line.
            var factory = new ChannelFactory<IEventService>(new NetTcpBinding(SecurityMode.None), SPEventService.CreateAddress(port, "AM"));
            factory.CreateChannel().SendNotification(new EventProperties { SiteURL = site, ListTitle = list, EventName = eventName, ItemID = "7", ItemTitle = title });
            factory.Close();
        }

        /// <summary>The subscriptions of a site, as the event client keeps them.</summary>
        private static string[] Subscribed(string site) =>
            File.Exists(Subscriptions) ? File.ReadAllLines(Subscriptions).Where(l => l.Split('|')[2] == site).ToArray() : new string[0];

        [Fact]
        public void RegistersAsTheUserFiresOnItsEventAndRemovesTheRegistration()
        {
            const string site = "http://sp.test/sites/job";
            int port;
            using (var host = Host(out port))
            {
                // A list title with a space reaches the client as one argument, when added and removed.
                host.Add(new SharePointBinder { SiteURL = site, List = "Shared Documents", Scope = ScopeType.List, UserMode = FileUserMode.OtherUser, Username = "root", ItemAdded = true });
                Assert.Equal(new[] { $"AM|1|{site}|ItemAdded|Shared Documents|{port}" }, Subscribed(site));
                Assert.Contains(host.Log, l => l.StartsWith($"Monitoring SharePoint list Shared Documents using port {port}"));
                // The event comes back as the firing parameters Action, Site, List, ItemId and
                // ItemTitle. ItemId is always 7, since Send fixes it.
                Send(port, site, "Shared Documents", "ItemAdded", "Report");
                var fired = Assert.Single(host.Firings);
                Assert.Equal(new object[] { "ItemAdded", site, "Shared Documents", "7", "Report" }, new[] { "Action", "Site", "List", "ItemId", "ItemTitle" }.Select(k => fired[k]));
            }
            // Disposing the host removes the registration.
            Assert.Empty(Subscribed(site));
        }

        [Fact]
        public void FiresOnlyForItsSiteItsListInListScopeAndItsEvents()
        {
            const string site = "http://sp.test/sites/filter";
            int port;
            using (var host = Host(out port))
            {
                // Two triggers on one site. One is List-scoped to Docs for ItemAdded and
                // ItemDeleted. The other is Site-scoped for ItemUpdated, and its URL has a
                // trailing slash.
                host.Add(new SharePointBinder { SiteURL = site, List = "Docs", Scope = ScopeType.List, ItemAdded = true, ItemDeleted = true }, "list");
                host.Add(new SharePointBinder { SiteURL = site + "/", List = "Docs", Scope = ScopeType.Site, ItemUpdated = true }, "site");
                // This fires even though the site URL differs in case and has a trailing slash,
                // and the list title differs in case.
                Send(port, site.ToUpper() + "/", "docs", "ItemAdded", "1");
                Send(port, site, "Docs", "ItemDeleted", "2");
                // The list is wrong for the List-scoped trigger, and the Site-scoped trigger only
                // wants ItemUpdated, so nothing fires.
                Send(port, site, "Tasks", "ItemAdded");
                // A deeper URL counts as another site, so nothing fires.
                Send(port, site + "/other", "Docs", "ItemAdded");
                // Event names are matched with their case, so itemadded fires nothing.
                Send(port, site, "Docs", "itemadded");
                // The Site-scoped trigger fires for any list, here Tasks.
                Send(port, site, "Tasks", "ItemUpdated", "3");
                Send(port, site, "Docs", "GroupAdded");
                // Only titles 1, 2 and 3 fire, in the order they were sent.
                Assert.Equal(new object[] { "1", "2", "3" }, host.Firings.Select(f => f["ItemTitle"]));
            }
            Assert.Empty(Subscribed(site));
        }

        [Fact]
        public void AFailedRegistrationLogsAndFiresNothing()
        {
            const string site = "http://sp.test/sites/failed";
            int port;
            using (var host = Host(out port))
            {
                // Three triggers fail in different ways: an account that cannot sign on, Default
                // user mode with no default agent user set, and an account under which the client
                // exits with an error. Each failure is logged with its trigger name.
                host.Add(new SharePointBinder { SiteURL = site, Scope = ScopeType.Site, UserMode = FileUserMode.OtherUser, Username = "TEST\\nosuchuser", ItemAdded = true }, "unknown");
                host.Add(new SharePointBinder { SiteURL = site, Scope = ScopeType.Site, UserMode = FileUserMode.Default, ItemAdded = true }, "noagent");
                // Another account that cannot write the client's file, so the client fails.
                host.Add(new SharePointBinder { SiteURL = site, Scope = ScopeType.Site, UserMode = FileUserMode.OtherUser, Username = "nobody", ItemAdded = true }, "refused");
                Assert.Contains("SharePoint event listeners could not be added: Trigger unknown: Exception: The account could not sign on. LogonUser error 1326", host.Log);
                Assert.Contains(host.Log, l => l.Contains("Please specify default agent user. Trigger noagent"));
                Assert.Contains("SharePoint event listeners could not be added: Trigger refused: Exit code 1", host.Log);
                // No registration succeeded, so an event for the site fires nothing and leaves no
                // subscription line.
                Send(port, site, "", "ItemAdded");
                Assert.Empty(host.Firings);
                Assert.Empty(Subscribed(site));
            }
        }

        [Fact]
        public void RemovingATriggerKeepsTheEventsAnotherTriggerStillNeeds()
        {
            const string site = "http://sp.test/sites/shared";
            int port;
            using (var host = Host(out port))
            {
                // Trigger 1 wants ItemAdded and ItemUpdated. Trigger 2 names the same site in
                // upper case and wants only ItemAdded.
                host.Add(new SharePointBinder { SiteURL = site, List = "Docs", Scope = ScopeType.List, UserMode = FileUserMode.OtherUser, Username = "root", ItemAdded = true, ItemUpdated = true }, "1");
                host.Add(new SharePointBinder { SiteURL = site.ToUpper(), List = "Docs", Scope = ScopeType.List, UserMode = FileUserMode.OtherUser, Username = "root", ItemAdded = true }, "2");
                // Removing trigger 1 takes off only ItemUpdated, which no other trigger needs.
                // ItemAdded stays registered under the site as trigger 1 first wrote it.
                host.Chain.RemoveBinder("1");
                Assert.Contains(host.Log, l => l.StartsWith($"Removed event listeners from SharePoint list Docs on site {site} : ItemUpdated :"));
                Assert.Equal(new[] { $"AM|1|{site}|ItemAdded|Docs|{port}" }, Subscribed(site));
            }
        }
    }
}
