/*
 * Builds SNMP trap datagrams byte by byte in BER, sends them over UDP to a trap chain on a free
 * port, and checks which instances fire and with what parameters. TrapHost adds the test's
 * instances plus a final one filtered on community end. Send appends an end trap after the test
 * datagrams and waits for that instance to fire, then drops every firing caused by the marker. The
 * firings gathered up to that point are taken as the result for the datagrams sent. The MIB test
 * loads a small MIB into MibBrowserSingleton before creating its chain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BelveNex.Resources.Triggers.SNMP;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Binders;
using BelveNex.Triggers.Stock.Binders.SNMP;
using BelveNex.Triggers.Stock.Runtime.Instances;
using BelveNex.Triggers.Stock.Runtimew.Instances.SnmpTrap;
using Xunit;

namespace BelveNex.Triggers.Stock.Runtime.Tests
{
    public class SnmpTests
    {
        private const string E = "1.3.6.1.4.1.8072.2.3";

        #region BER datagrams as an agent sends them
        /// <summary>
        /// Wraps the parts as one BER type-length-value. Lengths under 128 take one byte; longer
        /// ones use 0x82 followed by two length bytes, so a 300-byte body gets 82 01 2C.
        /// </summary>
        private static byte[] Tlv(int tag, params byte[][] parts)
        {
            byte[] body = parts.SelectMany(p => p).ToArray();
            byte[] length = body.Length < 128 ? new[] { (byte)body.Length } : new byte[] { 0x82, (byte)(body.Length >> 8), (byte)body.Length };
            return new[] { (byte)tag }.Concat(length).Concat(body).ToArray();
        }

        /// <summary>
        /// Encodes a non-negative integer big-endian in the fewest bytes. A leading zero is added
        /// when the top bit is set, so the value is not read as negative: 128 gives 02 02 00 80,
        /// and 0 gives 02 01 00 because the do loop runs at least once. The tag can be overridden,
        /// as for TimeTicks with 0x43.
        /// </summary>
        private static byte[] Int(long value, int tag = 0x02)
        {
            List<byte> b = new List<byte>();
            do { b.Insert(0, (byte)value); value >>= 8; } while (value > 0);
            if (b[0] >= 0x80) b.Insert(0, 0);
            return Tlv(tag, b.ToArray());
        }

        private static byte[] Str(string text) => Tlv(0x04, Encoding.ASCII.GetBytes(text));

        /// <summary>
        /// The first two arcs share one byte, so 1.3 gives 43. Each later arc is split into 7-bit
        /// groups with the high bit set on all but the last, so 8072 gives BF 08. The group.Count
        /// == 0 test makes an arc of 0 still produce one byte.
        /// </summary>
        private static byte[] Oid(string oid)
        {
            long[] n = oid.Split('.').Select(long.Parse).ToArray();
            List<byte> body = new List<byte> { (byte)(n[0] * 40 + n[1]) };
            foreach (long x in n.Skip(2))
            {
                List<byte> group = new List<byte>();
                for (long y = x; group.Count == 0 || y > 0; y >>= 7) group.Insert(0, (byte)((y & 0x7F) | (group.Count > 0 ? 0x80 : 0)));
                body.AddRange(group);
            }
            return Tlv(0x06, body.ToArray());
        }

        /// <summary>
        /// A variable binding is a SEQUENCE holding the OID and its already-encoded value.
        /// </summary>
        private static byte[] Bind(string oid, byte[] value) => Tlv(0x30, Oid(oid), value);

        /// <summary>
        /// An SNMPv1 message: version 0, the community, then a 0xA4 trap PDU with enterprise, agent
        /// address, generic type, specific type, time stamp and bindings.
        /// </summary>
        private static byte[] V1(string community, string enterprise, int generic, int specific, long time, params byte[][] binds) =>
            Tlv(0x30, Int(0), Str(community), Tlv(0xA4, Oid(enterprise), Tlv(0x40, new byte[] { 10, 1, 2, 3 }), Int(generic), Int(specific), Int(time, 0x43), Tlv(0x30, binds)));

        /// <summary>
        /// A 0xA7 trap PDU with request id 7 and zero error fields. The bindings always begin with
        /// two fixed ones carrying the time and the trap OID, followed by the given ones.
        /// </summary>
        private static byte[] Pdu(string trapOid, long time, byte[][] binds) =>
            Tlv(0xA7, Int(7), Int(0), Int(0), Tlv(0x30, new[] { Bind("1.3.6.1.2.1.1.3.0", Int(time, 0x43)), Bind("1.3.6.1.6.3.1.1.4.1.0", Oid(trapOid)) }.Concat(binds).ToArray()));

        /// <summary>
        /// A v2c message: version 1, the community, then the trap PDU.
        /// </summary>
        private static byte[] V2(string community, string trapOid, long time, params byte[][] binds) => Tlv(0x30, Int(1), Str(community), Pdu(trapOid, time, binds));

        /// <summary>An SNMPv3 message from engine 80-00-00-00-01; flags 0 is noAuthNoPriv, 1 authNoPriv.</summary>
        private static byte[] V3(string user, string trapOid, int flags = 0) =>
            Tlv(0x30, Int(3), Tlv(0x30, Int(1), Int(65507), Tlv(0x04, new[] { (byte)flags }), Int(3)),
                Tlv(0x04, Tlv(0x30, Tlv(0x04, new byte[] { 0x80, 0, 0, 0, 1 }), Int(1), Int(2), Str(user), Str(""), Str(""))),
                Tlv(0x30, Tlv(0x04), Str(""), Pdu(trapOid, 4242, new byte[0][])));
        #endregion

        /// <summary>A chain listening on a port of its own, with named instances and a last one that fires on the end marker.</summary>
        private sealed class TrapHost : IDisposable
        {
            public readonly ChainHost<SnmpTrapInstanceChain> Host = new ChainHost<SnmpTrapInstanceChain>();
            public readonly int Port = FreePort();
            /// <summary>
            /// Firings keyed by instance id. The TriggerFired handler fills the list and Send reads
            /// it, so every access takes a lock on it.
            /// </summary>
            private readonly List<KeyValuePair<string, FiringParameters>> _Fired = new List<KeyValuePair<string, FiringParameters>>();

            public TrapHost(params (string Id, SNMPBinder Binder)[] instances)
            {
                // The port is set on the callback before any instance is added.
                Host.Chain.Callback.SNMPTrapPort = Port;
                Host.Chain.TriggerFired += (s, e) => { lock (_Fired) _Fired.Add(new KeyValuePair<string, FiringParameters>(e.Instance.Id, e.Parameters)); };
                foreach (var instance in instances) Host.Add(instance.Binder, instance.Id);
                // The marker instance is added after the test's instances. Any instance whose
                // filters the marker trap passes fires on it too, which is why Send filters on
                // COMMUNITY rather than on instance id.
                Host.Add(new SNMPBinder { Community = "end" }, "end");
            }

            /// <summary>Sends the datagrams and an end marker (community "end"); gives the firings before the marker.</summary>
            public List<KeyValuePair<string, FiringParameters>> Send(params byte[][] datagrams)
            {
                // Clearing first keeps firings from an earlier Send out of this result.
                lock (_Fired) _Fired.Clear();
                using (UdpClient udp = new UdpClient())
                    foreach (byte[] datagram in datagrams.Concat(new[] { V2("end", "1.3.6.1.6.3.1.1.5.1", 0) }))
                        udp.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, Port));
                // The marker is sent last; once its instance has fired, the earlier datagrams are
                // taken as handled. PollUntil failing fails the test.
                Assert.True(Host.PollUntil(() => { lock (_Fired) return _Fired.Any(f => f.Key == "end"); }, 5));
                // Drops every firing of the marker trap, whichever instance made it.
                lock (_Fired) return _Fired.Where(f => (string)f.Value["COMMUNITY"] != "end").ToList();
            }

            public void Dispose() => Host.Dispose();

            /// <summary>
            /// Binds a UDP socket to port 0 so the system picks a port, then closes the socket
            /// before returning the port number.
            /// </summary>
            private static int FreePort()
            {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    socket.Bind(new IPEndPoint(IPAddress.Any, 0));
                    return ((IPEndPoint)socket.LocalEndPoint).Port;
                }
            }
        }

        private static string Ids(IEnumerable<KeyValuePair<string, FiringParameters>> firings) => string.Join(",", firings.Select(f => f.Key));

        [Fact]
        public void V2cAndV1TrapsFireWithWhatWasSent()
        {
            using (var host = new TrapHost(("1", new SNMPBinder { Community = "public", Enterprise = "Any", IPStart = "Any", GenericType = SNMPGenericType.Any })))
            {
                // The first datagram is not BER and the community private does not match, so only
                // the v2c and v1 traps fire, in that order.
                var fired = host.Send(Encoding.ASCII.GetBytes("not a trap"),
                    V2("public", E + ".0.1", 12345, Bind(E + ".2.1", Int(42)), Bind("1.3.6.1.2.1.1.5.0", Str("box"))),
                    V2("private", E + ".0.1", 12345),
                    V1("public", E, 6, 17, 54321, Bind("1.3.6.1.2.1.1.5.0", Str("old box"))));
                Assert.Equal(2, fired.Count);
                FiringParameters v2 = fired[0].Value, v1 = fired[1].Value;
                // A v2c trap OID of E.0.1 is reported as enterprise E, specific type 1 and
                // EnterpriseSpecific. The two fixed bindings are not counted, so the count is 2.
                Assert.Equal(new object[] { "EnterpriseSpecific", "1", E, "127.0.0.1", "public", "snmpv2c", "12345", "2" },
                    new[] { "GENERICTYPE", "SPECIFICTYPE", "ENTERPRISE", "HOST", "COMMUNITY", "SNMPVERSION", "TIMESTAMP", "VARIABLEBINDINGCOUNT" }.Select(k => v2[k]));
                // Each binding is written as OID,value,type on its own line, using the platform's
                // line ending.
                Assert.Equal(E + ".2.1,42,Integer\r\n1.3.6.1.2.1.1.5.0,box,OctetString\r\n".Replace("\r\n", Environment.NewLine), v2["VARIABLEBINDINGS"]);
                Assert.Equal(new object[] { "EnterpriseSpecific", "17", E, "127.0.0.1", "public", "snmpv1", "54321", "1" },
                    new[] { "GENERICTYPE", "SPECIFICTYPE", "ENTERPRISE", "HOST", "COMMUNITY", "SNMPVERSION", "TIMESTAMP", "VARIABLEBINDINGCOUNT" }.Select(k => v1[k]));
                Assert.Equal("1.3.6.1.2.1.1.5.0,old box,OctetString" + Environment.NewLine, v1["VARIABLEBINDINGS"]);
            }
        }

        [Fact]
        public void EachFilterLetsThroughOnlyItsTraps()
        {
            using (var host = new TrapHost(
                ("community", new SNMPBinder { Community = "pub*" }),
                ("enterprise", new SNMPBinder { Enterprise = E }),
                ("generic", new SNMPBinder { GenericType = SNMPGenericType.LinkUp }),
                ("specific", new SNMPBinder { SpecificType = "17" }),
                ("address", new SNMPBinder { IPStart = SnmpTrapInstance.GetLocalIPAddress() }),
                ("range-in", new SNMPBinder { IPStart = "__1.__0.__0.__0", IPEnd = "254.255.255.255" }),
                ("range-out", new SNMPBinder { IPStart = "__0.__0.__0.__1", IPEnd = "__0.__0.__0.__9" })))
            {
                // A v1 trap with generic 6 and specific 17 under E passes every filter except
                // generic LinkUp and range-out.
                Assert.Equal("community,enterprise,specific,address,range-in", Ids(host.Send(V1("public", E, 6, 17, 1))));
                // Generic 3 with another enterprise and community passes generic LinkUp, while the
                // community, enterprise and specific filters drop out.
                Assert.Equal("generic,address,range-in", Ids(host.Send(V1("private", "1.3.6.1.4.1.9", 3, 0, 1))));
                // This v2c trap OID counts as generic LinkUp, and community public passes as well.
                // Enterprise and specific do not match.
                Assert.Equal("community,generic,address,range-in", Ids(host.Send(V2("public", "1.3.6.1.6.3.1.1.5.4", 1))));
            }
        }

        [Fact]
        public void InstancesThatCheckTheTrapEachFireOnItAsSent()
        {
            using (var host = new TrapHost(
                ("a", new SNMPBinder { GenericType = SNMPGenericType.EnterpriseSpecific }),
                ("b", new SNMPBinder { GenericType = SNMPGenericType.EnterpriseSpecific, SpecificType = "1" }),
                ("c", new SNMPBinder { SpecificType = "2" }),
                ("d", new SNMPBinder { Enterprise = E })))
            {
                // Only a and b fire; c wants specific 2, and d does not fire either.
                var fired = host.Send(V2("public", E + ".0.1", 1));
                Assert.Equal("a,b", Ids(fired));
                // Every firing still shows enterprise E and specific type 1, so one instance's
                // checks leave the trap unchanged for the next instance.
                Assert.All(fired, f => Assert.Equal(E, f.Value["ENTERPRISE"]));
                Assert.All(fired, f => Assert.Equal("1", f.Value["SPECIFICTYPE"]));
            }
        }

        [Fact]
        public void V3TrapsAreFilteredByUserAndLeaveNothingToLaterTraps()
        {
            // Only alice has a credential binding. The authenticated instance accepts no
            // unauthenticated traps.
            var credentials = new List<SNMPCredentialBinding> { new SNMPCredentialBinding { User = "alice" } };
            using (var host = new TrapHost(
                ("alice", new SNMPBinder { AcceptUnathenticatedTrap = true, CredentialBindings = credentials }),
                ("anyone", new SNMPBinder { AcceptUnathenticatedTrap = true }),
                ("authenticated", new SNMPBinder())))
            {
                // A noAuthNoPriv v3 trap from alice fires for alice and anyone but not for
                // authenticated. User and engine id come out as parameters, and the community is
                // empty.
                var fired = host.Send(V3("alice", "1.3.6.1.6.3.1.1.5.3"));
                Assert.Equal("alice,anyone", Ids(fired));
                Assert.Equal(new object[] { "LinkDown", "snmpv3", "alice", "80-00-00-00-01", "4242", "" },
                    new[] { "GENERICTYPE", "SNMPVERSION", "USER", "ENGINEID", "TIMESTAMP", "COMMUNITY" }.Select(k => fired[0].Value[k]));
                // bob has no credential binding, so only anyone fires.
                Assert.Equal("anyone", Ids(host.Send(V3("bob", "1.3.6.1.6.3.1.1.5.3"))));
                // A later v2c trap fires all three instances and carries no engine id, so nothing
                // from the v3 traps carries over.
                fired = host.Send(V2("public", "1.3.6.1.6.3.1.1.5.3", 1));
                Assert.Equal("alice,anyone,authenticated", Ids(fired));
                Assert.All(fired, f => Assert.True(string.IsNullOrEmpty((string)f.Value["ENGINEID"])));
                // An authNoPriv trap with empty authentication parameters fires nothing.
                Assert.Equal("", Ids(host.Send(V3("alice", "1.3.6.1.6.3.1.1.5.3", flags: 1))));
            }
        }

        [Fact]
        public void ASecondChainOnTheSamePortIsRefused()
        {
            using (var first = new TrapHost())
            using (var second = new ChainHost<SnmpTrapInstanceChain>())
            {
                // The second chain is pointed at the port the first chain already listens on.
                // Adding an instance must throw with the R.StopTrapListening text for that port.
                second.Chain.Callback.SNMPTrapPort = first.Port;
                var ex = Assert.Throws<TriggerInitializationException>(() => second.Add(new SNMPBinder()));
                Assert.Equal(string.Format(R.StopTrapListening, first.Port), ex.Message);
            }
        }

        [Fact]
        public void EnterpriseAndTimeStampAreWrittenThroughTheMibBrowser()
        {
            string mib = Path.GetTempFileName();
            // The MIB text holds decoy braces in a description string and after a -- comment,
            // which must not be read as definitions. Its real definitions also come in reverse
            // order of dependency.
            File.WriteAllText(mib, "TEST-MIB DEFINITIONS ::= BEGIN\n" +
                "testAgent OBJECT-TYPE\n SYNTAX Integer32\n MAX-ACCESS read-only\n STATUS current\n DESCRIPTION \"not { here 9 }\" -- nor sysX OBJECT IDENTIFIER ::= { iso 9 }\n ::= { netSnmp 2 }\n" +
                "netSnmp OBJECT IDENTIFIER ::= { enterprises 8072 }\n" +
                "enterprises OBJECT IDENTIFIER ::= { iso org(3) dod(6) internet(1) private(4) 1 }\nEND\n");
            // The MIB goes into the singleton browser, so the file can be deleted once it is
            // loaded, and the chain created next can use it.
            MibBrowserSingleton.Instance._MibBrowser.LoadMib(mib);
            File.Delete(mib);
            using (var host = new TrapHost(("1", new SNMPBinder { OIDStringNotation = true, TimetickStringNotation = true })))
            {
                // E resolves through enterprises, netSnmp (8072) and testAgent (2), leaving its
                // last arc 3 as a number.
                FiringParameters fired = host.Send(V1("public", E, 6, 17, 8640123)).Single().Value;
                Assert.Equal("iso.org.dod.internet.private.enterprises.netSnmp.testAgent.3", fired["ENTERPRISE"]);
                // 8640123 hundredths of a second is one day plus 1.23 s. The value 105 below gives
                // 1.05 s with no day part.
                Assert.Equal("1 day(s), 0:0:1.230", fired["TIMESTAMP"]);
                Assert.Equal("0:0:1.050", host.Send(V1("public", E, 6, 17, 105)).Single().Value["TIMESTAMP"]);
            }
        }
    }
}
