// Stand-in for /n software's IP*Works SNMP (nsoftware.IPWorksSNMP), which no registry here serves:
// the trap manager and the MIB browser, with only the members that the SNMP trap trigger calls.
// Snmptrapmgr binds its UDP port, receives on a thread of its own and decodes (BER) SNMPv1 traps,
// SNMPv2c traps and informs (answering informs), and SNMPv3 messages without authentication or
// privacy; it verifies no digest and decrypts nothing. Mibbrowser reads the OBJECT IDENTIFIER,
// OBJECT-TYPE, OBJECT-IDENTITY, MODULE-IDENTITY and NOTIFICATION-TYPE assignments of MIB files.
// The licence text is stored; no licence is checked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace nsoftware.IPWorksSNMP
{
    public class IPWorksSNMPException : Exception
    {
        public IPWorksSNMPException(int code, string message) : base(message) { Code = code; }
        public int Code { get; }
    }

    /// <summary>The types of a variable binding's value; each is its BER tag.</summary>
    public enum SNMPObjectTypes
    {
        soInteger = 0x02, soOctetString = 0x04, soNull = 0x05, soObjectID = 0x06, soIPAddress = 0x40, soCounter32 = 0x41,
        soGauge32 = 0x42, soTimeTicks = 0x43, soOpaque = 0x44, soCounter64 = 0x46, soUnsignedInteger32 = 0x47,
        soNoSuchObject = 0x80, soNoSuchInstance = 0x81, soEndOfMibView = 0x82
    }

    /// <summary>One variable binding of the last message received.</summary>
    public class SNMPObject
    {
        public string Oid { get; set; }
        public string Value { get; set; }
        public SNMPObjectTypes ObjectType { get; set; }
        public string TypeString => ObjectType.ToString().TrimStart('s', 'o');
    }

    public class SnmptrapmgrTrapEventArgs : EventArgs
    {
        public int SNMPVersion { get; set; }
        public string Community { get; set; }
        public string User { get; set; }
        public string TrapOID { get; set; }
        public long TimeStamp { get; set; }
        public string SourceAddress { get; set; }
    }

    public class SnmptrapmgrCheckEngineEventArgs : EventArgs
    {
        public string User { get; set; }
        public string EngineId { get; set; }
        public int SecurityLevel { get; set; }
        public bool Accept { get; set; }
    }

    public class SnmptrapmgrGetUserSecurityLevelEventArgs : EventArgs
    {
        public int SecurityLevel { get; set; }
    }

    public class SnmptrapmgrGetUserPasswordEventArgs : EventArgs
    {
        public int PasswordType { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public int Algorithm { get; set; }
    }

    public class SnmptrapmgrBadPacketEventArgs : EventArgs
    {
        public int ErrorCode { get; set; }
        public string ErrorDescription { get; set; }
    }

    public class SnmptrapmgrCacheEntryEventArgs : EventArgs { }

    public class SnmptrapmgrErrorEventArgs : EventArgs
    {
        public int ErrorCode { get; set; }
        public string Description { get; set; }
    }

    public class Snmptrapmgr
    {
        public delegate void OnTrapHandler(object sender, SnmptrapmgrTrapEventArgs e);
        public delegate void OnCheckEngineHandler(object sender, SnmptrapmgrCheckEngineEventArgs e);
        public delegate void OnGetUserSecurityLevelHandler(object sender, SnmptrapmgrGetUserSecurityLevelEventArgs e);
        public delegate void OnGetUserPasswordHandler(object sender, SnmptrapmgrGetUserPasswordEventArgs e);
        public delegate void OnBadPacketHandler(object sender, SnmptrapmgrBadPacketEventArgs e);
        public delegate void OnCacheEntryHandler(object sender, SnmptrapmgrCacheEntryEventArgs e);
        public delegate void OnErrorHandler(object sender, SnmptrapmgrErrorEventArgs e);

        public event OnTrapHandler OnTrap;
        public event OnCheckEngineHandler OnCheckEngine;
        public event OnGetUserSecurityLevelHandler OnGetUserSecurityLevel;
        public event OnGetUserPasswordHandler OnGetUserPassword;
        public event OnBadPacketHandler OnBadPacket;
        // Not raised by the stand-in: it keeps no engine cache and reports no background error.
        public event OnCacheEntryHandler OnCacheEntry;
        public event OnErrorHandler OnError;

        private const int DecodeError = 1;
        private Socket _Socket;

        public Snmptrapmgr(string runtimeLicense) { RuntimeLicense = runtimeLicense; }

        public string RuntimeLicense { get; set; }
        public bool AcceptData { get; set; } = true;
        public int LocalPort { get; set; } = 162;
        public List<SNMPObject> Objects { get; private set; } = new List<SNMPObject>();

        /// <summary>"LocalPort=N" sets the port; "LocalPort" gives it back.</summary>
        public string Config(string configurationString)
        {
            string[] pair = configurationString.Split(new[] { '=' }, 2);
            if (!pair[0].Trim().Equals("LocalPort", StringComparison.OrdinalIgnoreCase))
                throw new IPWorksSNMPException(DecodeError, "Unknown configuration setting: " + pair[0]);
            // Only LocalPort is known to this stub, and any other setting throws. The library
            // itself takes many more configuration settings.
            if (pair.Length == 2) LocalPort = int.Parse(pair[1]);
            return LocalPort.ToString();
        }

        /// <summary>True binds the UDP port (Code is the socket error, 10048 when the port is in use) and starts receiving.</summary>
        public bool Active
        {
            get { return _Socket != null; }
            set
            {
                if (value == Active) return;
                Socket socket = _Socket;
                if (!value) { _Socket = null; socket.Close(); return; }
                // Mono would share the port (SO_REUSEADDR) unless told otherwise.
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = true };
                try { socket.Bind(new IPEndPoint(IPAddress.Any, LocalPort)); }
                catch (SocketException ex) { socket.Close(); throw new IPWorksSNMPException((int)ex.SocketErrorCode, ex.Message); }
                _Socket = socket;
                new Thread(() => Receive(socket)) { IsBackground = true, Name = "SNMP trap manager" }.Start();
            }
        }

        private void Receive(Socket socket)
        {
            byte[] buffer = new byte[65535];
            while (socket == _Socket)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try { length = socket.ReceiveFrom(buffer, ref from); }
                catch (Exception) { continue; }
                if (!AcceptData) continue;
                // An exception from an event handler ends the handling of that datagram, not the listener.
                try { Handle(buffer.Take(length).ToArray(), (IPEndPoint)from, socket); }
                catch (Exception) { }
            }
        }

        private void Handle(byte[] b, IPEndPoint from, Socket socket)
        {
            SnmptrapmgrTrapEventArgs trap = new SnmptrapmgrTrapEventArgs { SourceAddress = from.Address.ToString(), Community = "", User = "" };
            List<SNMPObject> objects = new List<SNMPObject>();
            string engineId = "";
            int level = 0, pdu = 0;
            try
            {
                int p = 0;
                Header(b, ref p, 0x30);
                long version = Integer(b, ref p);
                if (version == 3)
                {
                    Header(b, ref p, 0x30);
                    Integer(b, ref p); Integer(b, ref p);   // msgID, msgMaxSize
                    byte flags = Contents(b, ref p, 0x04).FirstOrDefault();
                    Integer(b, ref p);                      // msgSecurityModel
                    byte[] usm = Contents(b, ref p, 0x04);
                    int u = 0;
                    Header(usm, ref u, 0x30);
                    engineId = Text(Contents(usm, ref u, 0x04));
                    Integer(usm, ref u); Integer(usm, ref u);   // engine boots and time
                    trap.User = Text(Contents(usm, ref u, 0x04));
                    level = (flags & 1) == 0 ? 0 : (flags & 2) == 0 ? 1 : 2;
                    if (level == 0)
                    {
                        Header(b, ref p, 0x30);
                        Contents(b, ref p, 0x04); Contents(b, ref p, 0x04);   // contextEngineID, contextName
                    }
                }
                else if (version == 0 || version == 1)
                    trap.Community = Text(Contents(b, ref p, 0x04));
                else
                    throw new IPWorksSNMPException(DecodeError, "Unsupported SNMP version " + version);
                trap.SNMPVersion = version == 3 ? 3 : (int)version + 1;

                if (level == 0)
                {
                    pdu = p;
                    if (b[p] == 0xA4)
                    {
                        Header(b, ref p, 0xA4);
                        string enterprise = Oid(Contents(b, ref p, 0x06));
                        Contents(b, ref p, 0x40);   // agent address
                        long generic = Integer(b, ref p), specific = Integer(b, ref p);
                        trap.TimeStamp = Integer(b, ref p, 0x43);
                        trap.TrapOID = enterprise + "." + generic + "." + specific;
                    }
                    else if (b[p] == 0xA6 || b[p] == 0xA7)
                    {
                        Header(b, ref p, b[p]);
                        Integer(b, ref p); Integer(b, ref p); Integer(b, ref p);   // request-id, error-status, error-index
                    }
                    else
                        throw new IPWorksSNMPException(DecodeError, string.Format("PDU 0x{0:X2} is neither a trap nor an inform", b[p]));
                    int end = Header(b, ref p, 0x30) + p;
                    while (p < end) objects.Add(Object(b, ref p));
                    if (b[pdu] != 0xA4)
                    {
                        trap.TimeStamp = long.Parse(objects.FirstOrDefault(o => o.Oid == "1.3.6.1.2.1.1.3.0")?.Value ?? "0");
                        trap.TrapOID = objects.FirstOrDefault(o => o.Oid == "1.3.6.1.6.3.1.1.4.1.0")?.Value
                            ?? throw new IPWorksSNMPException(DecodeError, "The notification has no snmpTrapOID.0");
                    }
                }
            }
            catch (Exception ex)
            {
                OnBadPacket?.Invoke(this, new SnmptrapmgrBadPacketEventArgs { ErrorCode = DecodeError, ErrorDescription = ex.Message });
                return;
            }

            if (trap.SNMPVersion == 3)
            {
                SnmptrapmgrCheckEngineEventArgs check = new SnmptrapmgrCheckEngineEventArgs { User = trap.User, EngineId = engineId, SecurityLevel = level };
                OnCheckEngine?.Invoke(this, check);
                if (!check.Accept) return;
                OnGetUserSecurityLevel?.Invoke(this, new SnmptrapmgrGetUserSecurityLevelEventArgs { SecurityLevel = level });
                for (int type = 1; type <= level; type++)
                    OnGetUserPassword?.Invoke(this, new SnmptrapmgrGetUserPasswordEventArgs { PasswordType = type, User = trap.User, Password = "" });
                // The password events are raised, but the message is then reported as bad and
                // dropped. The library would check its digest, and decrypt it where private, with
                // the passwords those events supply.
                if (level > 0)
                {
                    OnBadPacket?.Invoke(this, new SnmptrapmgrBadPacketEventArgs { ErrorCode = DecodeError, ErrorDescription = "Authenticated and encrypted messages are not supported" });
                    return;
                }
            }
            // A v2c inform is answered with the same PDU as a Response.
            if (b[pdu] == 0xA6 && trap.SNMPVersion == 2)
            {
                // Only a v2c inform is answered here. A v3 inform, which the library acknowledges,
                // gets no Response from this stub.
                b[pdu] = 0xA2;
                socket.SendTo(b, from);
            }
            Objects = objects;
            OnTrap?.Invoke(this, trap);
        }

        #region BER
        /// <summary>Reads a tag (which must be the one given) and a length; p is left at the contents.</summary>
        private static int Header(byte[] b, ref int p, int tag)
        {
            if (b[p++] != tag) throw new IPWorksSNMPException(DecodeError, string.Format("Expected tag 0x{0:X2} at offset {1}", tag, p - 1));
            int length = b[p++];
            if (length >= 0x80)
            {
                int n = length & 0x7F;
                if (n == 0 || n > 3) throw new IPWorksSNMPException(DecodeError, "Unsupported length at offset " + (p - 1));
                for (length = 0; n > 0; n--) length = length << 8 | b[p++];
            }
            if (p + length > b.Length) throw new IPWorksSNMPException(DecodeError, "Truncated message");
            return length;
        }

        private static byte[] Contents(byte[] b, ref int p, int tag)
        {
            int length = Header(b, ref p, tag);
            byte[] value = new byte[length];
            Array.Copy(b, p, value, 0, length);
            p += length;
            return value;
        }

        private static long Integer(byte[] b, ref int p, int tag = 0x02) => Number(Contents(b, ref p, tag));

        private static long Number(byte[] v)
        {
            long n = v.Length > 0 && v[0] >= 0x80 ? -1 : 0;
            foreach (byte x in v) n = n << 8 | x;
            return n;
        }

        private static string Oid(byte[] v)
        {
            StringBuilder oid = new StringBuilder();
            long n = 0;
            foreach (byte x in v)
            {
                n = n << 7 | (x & 0x7FL);
                if ((x & 0x80) != 0) continue;
                if (oid.Length == 0) oid.Append(Math.Min(n / 40, 2)).Append('.').Append(n - 40 * Math.Min(n / 40, 2));
                else oid.Append('.').Append(n);
                n = 0;
            }
            return oid.ToString();
        }

        /// <summary>Printable text as it is, other bytes in hex.</summary>
        private static string Text(byte[] v) => v.All(x => x >= 0x20 && x < 0x7F) ? Encoding.ASCII.GetString(v) : BitConverter.ToString(v);

        private static SNMPObject Object(byte[] b, ref int p)
        {
            Header(b, ref p, 0x30);
            string oid = Oid(Contents(b, ref p, 0x06));
            SNMPObjectTypes type = (SNMPObjectTypes)b[p];
            byte[] v = Contents(b, ref p, b[p]);
            string value;
            switch (type)
            {
                case SNMPObjectTypes.soInteger: case SNMPObjectTypes.soCounter32: case SNMPObjectTypes.soGauge32:
                case SNMPObjectTypes.soTimeTicks: case SNMPObjectTypes.soCounter64: case SNMPObjectTypes.soUnsignedInteger32:
                    value = Number(v).ToString(); break;
                case SNMPObjectTypes.soOctetString: value = Text(v); break;
                case SNMPObjectTypes.soObjectID: value = Oid(v); break;
                case SNMPObjectTypes.soIPAddress: value = new IPAddress(v).ToString(); break;
                default: value = BitConverter.ToString(v); break;
            }
            return new SNMPObject { Oid = oid, Value = value, ObjectType = type };
        }
        #endregion
    }

    public class Mibbrowser
    {
        // Name to OID and OID to name; the ASN.1 roots are known before any file is read.
        private readonly Dictionary<string, string> _Oids = new Dictionary<string, string> { { "ccitt", "0" }, { "iso", "1" }, { "joint-iso-ccitt", "2" } };
        private readonly Dictionary<string, string> _Labels = new Dictionary<string, string> { { "0", "ccitt" }, { "1", "iso" }, { "2", "joint-iso-ccitt" } };
        // Assignments whose parent is not known yet: name and the text between the braces.
        private readonly List<KeyValuePair<string, string>> _Pending = new List<KeyValuePair<string, string>>();
        private string _Node;

        public string RuntimeLicense { get; set; }

        public void LoadMib(string fileName)
        {
            string text = Regex.Replace(File.ReadAllText(fileName), "--[^\n]*|\"[^\"]*\"", " ");
            foreach (Match m in Regex.Matches(text, @"\b([a-z][\w-]*)\s+(?:OBJECT\s+IDENTIFIER|(?:OBJECT-TYPE|OBJECT-IDENTITY|MODULE-IDENTITY|NOTIFICATION-TYPE)\b(?:(?!::=)[\s\S])*?)\s*::=\s*\{([^}]*)\}"))
                _Pending.Add(new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Value));
            // A parent may come later in the file or in a later file.
            while (_Pending.RemoveAll(Resolve) > 0) { }
        }

        private bool Resolve(KeyValuePair<string, string> assignment)
        {
            string oid = null;
            foreach (Match part in Regex.Matches(assignment.Value, @"([A-Za-z][\w-]*)\s*\(\s*(\d+)\s*\)|([A-Za-z][\w-]*)|(\d+)"))
            {
                if (part.Groups[1].Success) Add(part.Groups[1].Value, oid = (oid == null ? "" : oid + ".") + part.Groups[2].Value);
                else if (part.Groups[4].Success) oid = (oid == null ? "" : oid + ".") + part.Groups[4].Value;
                else if (oid != null || !_Oids.TryGetValue(part.Groups[3].Value, out oid)) return false;
            }
            if (oid != null) Add(assignment.Key, oid);
            return oid != null;
        }

        private void Add(string name, string oid)
        {
            _Oids[name] = oid;
            _Labels[oid] = name;
        }

        /// <summary>Selects the node of an OID that the loaded MIBs name; throws for any other.</summary>
        public void SelectNode(string oid)
        {
            if (!_Labels.ContainsKey(oid)) throw new IPWorksSNMPException(UnknownNode, "Unknown node: " + oid);
            _Node = oid;
        }

        /// <summary>The selected node's path, each component by its label where the MIBs name it.</summary>
        public string NodeFullLabel
        {
            get
            {
                string[] parts = _Node.Split('.');
                return string.Join(".", parts.Select((part, i) => _Labels.TryGetValue(string.Join(".", parts.Take(i + 1)), out string label) ? label : part));
            }
        }

        private const int UnknownNode = 1;
    }
}
