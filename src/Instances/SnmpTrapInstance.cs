/*
 * Filters incoming SNMP traps against the settings of the bound SNMPBinder, and fires the trigger
 * with a set of named, readable parameters when a trap passes. HandleTrap clones the trap into
 * TrapConstruct. VerifyTrap then checks community, enterprise, source address or range, generic
 * type, specific type, authentication and the v3 user, in that order. MyFireTrigger turns the
 * surviving fields into strings. OidToGenericType is shared by verification and firing and
 * rewrites SpecificType, and in its default branch Enterprise, on TrapConstruct, so the fired
 * values depend on which checks ran before. IPAddressRange does the byte-wise range test, and the
 * credential lookups scan the binder's credential bindings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BelveNex.Triggers.Stock;
using BelveNex.Triggers.Stock.Binders;
using BelveNex.Triggers.Stock.Binders.SNMP;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Runtimew.Instances.SnmpTrap;

namespace BelveNex.Triggers.Stock.Runtime.Instances
{
    /// <summary>
    /// The Binder is expected to be an SNMPBinder: the SNMPBinder property casts it directly, so
    /// any other binder type throws InvalidCastException the first time a trap is checked.
    /// </summary>
    public class SnmpTrapInstance : TriggerInstance
    {
        // Members
        private SnmpTrapConstruct TrapConstruct
        { get; set; }

        public SnmpTrapInstance()
        {
            // The handler is subscribed here and removed in Dispose; removal with a new delegate
            // works because delegates compare equal when target and method match.
            Initialized += new InstanceInitializedHandler(SnmpTrapInstance_Initialized);
        }
        private void SnmpTrapInstance_Initialized(object sender, InstanceInitializedEventArgs args)
        {
        }

        // Properties
        protected SNMPBinder SNMPBinder
        {
            get
            {
                return (SNMPBinder)Binder;
            }
        }

        /// <summary>
        /// Fires at most once per call, and only when every check in VerifyTrap passes.
        /// </summary>
        internal void HandleTrap(SnmpTrapConstruct trapConstruct)
        {
            // Each instance keeps its own copy of the trap because verification reads it and rewrites
            // some of its fields. The firing parameters are built from those rewritten values.
            TrapConstruct = trapConstruct.Clone();

            if (VerifyTrap())
                MyFireTrigger();
        }

        /// <summary>
        /// Each check is skipped when its binder value is "Any", compared case-insensitively. Most
        /// failures return false at once; only the enterprise-specific fallback sets verified to
        /// false and carries on, so later checks still run, and may still rewrite TrapConstruct,
        /// before false is returned.
        /// </summary>
        private bool VerifyTrap()
        {
            bool verified = true;

            //verify the community
            if (!SNMPBinder.Community.Equals("Any", StringComparison.InvariantCultureIgnoreCase))
            {
                // The binder value is turned into a regular expression by GetRegexFromExpression
                // and matched against the trap's community text.
                if (!GetRegexFromExpression(SNMPBinder.Community).IsMatch(TrapConstruct.Community))
                {
                    // The community does not match. 
                    return false;
                }
            }

            // verify the enterprise
            if (!SNMPBinder.Enterprise.Equals("Any", StringComparison.InvariantCultureIgnoreCase))
            {
                if (!GetRegexFromExpression(SNMPBinder.Enterprise).IsMatch(TrapConstruct.Enterprise)) 
                {
                    // Enterprise does not match. If its a generic type. We match the enterprise up until the last . unless the snmpversion is 1
                    //in that case we match the enterprise up until the next to the second to last .
                    string fullEnterprise = TrapConstruct.Enterprise;
                    // OidToGenericType modifies TrapConstruct as it runs. In the v1 case 6 it sets
                    // SpecificType, and in its default branch it sets Enterprise to the trap
                    // identifier less two components. The two assignments below then overwrite
                    // GenericType and Enterprise with the original full enterprise.
                    if (OidToGenericType(TrapConstruct.GenericType).Equals("EnterpriseSpecific", StringComparison.InvariantCultureIgnoreCase))
                    {
                        TrapConstruct.GenericType = fullEnterprise;
                        TrapConstruct.Enterprise = fullEnterprise;

                        fullEnterprise = fullEnterprise.Substring(0, fullEnterprise.LastIndexOf('.'));
                        if (TrapConstruct.SNMPVersion == 1)
                        {
                            fullEnterprise = fullEnterprise.Substring(0,fullEnterprise.LastIndexOf('.'));
                        }
                        // A mismatch here does not return; it only sets the final result to false,
                        // so the checks below still run.
                        if (!GetRegexFromExpression(SNMPBinder.Enterprise).IsMatch(fullEnterprise)) 
                            verified = false;

                    }
                    else
                        return false;
                }
            }

            if (!SNMPBinder.IPStart.Equals("Any", StringComparison.InvariantCultureIgnoreCase))
            {
                string ipaddress = TrapConstruct.Host;
                // A loopback source is replaced by this machine's IPv4 address, so a binder that
                // names the host's own address also matches traps sent locally.
                if (ipaddress == "127.0.0.1")
                {
                    ipaddress = GetLocalIPAddress();
                }
                // An empty IPEnd means an exact match: underscores are removed from IPStart and
                // the rest is compared as plain text, with no trimming of leading zeros. If IPEnd
                // is "Any", neither branch runs and every source address passes.
                if (SNMPBinder.IPEnd == "" && ipaddress != SNMPBinder.IPStart.Replace("_", string.Empty))
                {
                    return false;
                }
                else if (SNMPBinder.IPEnd != "" && !SNMPBinder.IPEnd.Equals("Any", StringComparison.InvariantCultureIgnoreCase))
                {
                    string bgnIP = string.Empty;
                    string endIP = string.Empty;
                    bgnIP = GetIpAddress(SNMPBinder.IPStart.Replace("_", "0"));
                    endIP = GetIpAddress(SNMPBinder.IPEnd.Replace("_", "0"));
                    // IPAddress.Parse throws FormatException if either bound or the trap host is
                    // not valid address text.
                    IPAddress lower = IPAddress.Parse(bgnIP);
                    IPAddress higher = IPAddress.Parse(endIP);
                    IPAddress addr = IPAddress.Parse(ipaddress);

                    IPAddressRange range = new IPAddressRange(lower, higher);
                    if (!range.IsInRange(addr))
                    {
                        return false;

                    }
                }
            }
            // Verify the generic type.
            if ((int)SNMPBinder.GenericType != 0)
            {
                if (!SNMPBinder.GenericType.ToString().Equals(OidToGenericType(TrapConstruct.GenericType), StringComparison.InvariantCultureIgnoreCase))
                    return false;
            }

            // Verify the specific type.
            if (!SNMPBinder.SpecificType.Equals("Any", StringComparison.InvariantCultureIgnoreCase))
            {
                // Called only for its side effect, since its return value is ignored. For a v1
                // trap with generic value 6, or for an identifier not in its table, it sets
                // SpecificType to the last component; in the other cases SpecificType stays as
                // cloned.
                OidToGenericType(TrapConstruct.GenericType); // sets SpecificType
                if (!SNMPBinder.SpecificType.Equals(TrapConstruct.SpecificType,StringComparison.InvariantCultureIgnoreCase))
                    return false;
            }


            // verify that this is an acceptible "type" of agent
            if (!SNMPBinder.AcceptUnathenticatedTrap && TrapConstruct.UnauthenticatedTrap)
            {
                return false;
            }
            else
            {
                //only check user if this is v3
                if (TrapConstruct.SNMPVersion == 3)
                {
                    // With no credential bindings the list is empty and any v3 user passes.
                    // Otherwise the trap's user must equal one of the bound users exactly, because
                    // List.Contains compares strings case-sensitively.
                    List<string> users = new List<string>();
                    foreach (SNMPCredentialBinding credential in SNMPBinder.CredentialBindings)
                    {
                        users.Add(credential.User);
                    }
                    if (users.Count > 0)
                    {
                        if (!users.Contains(TrapConstruct.User))
                        {
                            return false;
                        }
                    }
                }
            }
            return verified;		// Trap Verified
        }

        private void MyFireTrigger()
        {
            if (TrapConstruct != null)
            {
                // Collection initializer entries are evaluated in order, so the call to
                // OidToGenericType for GENERICTYPE can rewrite SpecificType and Enterprise before
                // the next two entries read them.
                FiringParameters parameters = new FiringParameters
                {
                    {"GENERICTYPE", OidToGenericType(TrapConstruct.GenericType)},
                    {"SPECIFICTYPE", TrapConstruct.SpecificType},
                    {"ENTERPRISE", GetEnterprise(TrapConstruct.Enterprise)},
                    {"HOST", TrapConstruct.Host},
                    {"COMMUNITY", TrapConstruct.Community},
                    {"SNMPVERSION", GetSNMPVersion(TrapConstruct.SNMPVersion)},
                    {"USER", TrapConstruct.User},
                    {"ENGINEID", TrapConstruct.EngineID},
                    {"TIMESTAMP", GetTimeStamp(TrapConstruct.TimeStamp)},
                    {"VARIABLEBINDINGCOUNT", TrapConstruct.VariableBindingCount},
                    {"VARIABLEBINDINGS", TrapConstruct.VariableBindings},
                    {"EncryptionAlgorithm", GetEncryptionAlgoritm(TrapConstruct.EncryptionAlgorithm)},
                    {"AuthenticationAlgorithm", GetAuthenticationAlgorithm(TrapConstruct.AuthenticationAlgorithm)}
                };

                FireTrigger(parameters);
            }
        }

        private string GetIpAddress(string ipaddress)
        {
            string ip = string.Empty;
            string[] ipSplit = ipaddress.Split('.');
            for (int i = 0; i < ipSplit.Length; i++)
            {
                if (ipSplit[i].Equals("000"))
                {
                    ip = ip + "0" + ".";
                }
                else
                {
                    ip = ip + ipSplit[i].TrimStart('0') + ".";
                }
            }
            ip = ip.TrimEnd('.');
            return ip;
        }

        private string GetTimeStamp(string timeStamp)
        {
            // The binder flag chooses between the MIB browser's readable timetick form and the raw
            // value.
            if (SNMPBinder.TimetickStringNotation)
                return MibBrowserSingleton.Instance.GetTimetickStringNotation(timeStamp);
            else
                return timeStamp;
        }
        private string GetEnterprise(string enterprise)
        {
            // For v1 the last two components are dropped, e.g. "1.2.3.4.5" becomes "1.2.3", the
            // same shortening VerifyTrap uses for v1 enterprises.
            if (TrapConstruct.SNMPVersion == 1)
            {
                enterprise = enterprise.Substring(0, enterprise.LastIndexOf('.'));
                enterprise = enterprise.Substring(0, enterprise.LastIndexOf('.'));
            }
            if (SNMPBinder.OIDStringNotation)
                return MibBrowserSingleton.Instance.GetOIDStringNotation(enterprise);
            else
                return enterprise;
        }

        /// <summary>
        /// Any version other than 1 or 2, including 0, is reported as "snmpv3".
        /// </summary>
        private string GetSNMPVersion(int snmpVersion)
        {
            if (snmpVersion == 1)
                return "snmpv1";
            else if (snmpVersion == 2)
                return "snmpv2c";
            else
                return "snmpv3";
        }
        private string OidToGenericType(string oid)
        {
            if (TrapConstruct.SNMPVersion == 1)
            {
                string[] oidSplit = oid.Split('.');
                string value = oidSplit[oidSplit.Length - 2];
                switch (value)
                {
                    case "0":
                        return "ColdStart";
                    case "1":
                        return "WarmStart";
                    case "2":
                        return "LinkDown";
                    case "3":
                        return "LinkUp";
                    case "4":
                        return "AuthenticationFailure";
                    case "5":
                        return "EGPNeighborLoss";
                    case "6":
                        TrapConstruct.SpecificType = oid.Substring(oid.LastIndexOf('.') + 1);
                        return "EnterpriseSpecific";

                }
            }

            // Other versions are matched on the whole identifier against this fixed table of
            // names.
            switch (oid)
            {

                case "1.3.6.1.2.1.1.1.0":
                    return "sysDescr";
                case "1.3.6.1.2.1.1.2.0":
                    return "sysObjectID";
                case "1.3.6.1.2.1.1.3.0":
                    return "sysUpTime";
                case "1.3.6.1.2.1.1.4.0":
                    return "sysContact";
                case "1.3.6.1.2.1.1.5.0":
                    return "sysName";
                case "1.3.6.1.2.1.1.6.0":
                    return "sysLocation";
                case "1.3.6.1.2.1.1.7.0":
                    return "sysServices";
                case "1.3.6.1.6.3.1.1.5.1":
                    return "ColdStart";
                case "1.3.6.1.6.3.1.1.5.2":
                    return "WarmStart";
                case "1.3.6.1.6.3.1.1.5.3":
                    return "LinkDown";
                case "1.3.6.1.6.3.1.1.5.4":
                    return "LinkUp";
                case "1.3.6.1.6.3.1.1.5.5":
                    return "AuthenticationFailure";
                case "1.3.6.1.6.3.1.1.5.6":
                    return "EGPNeighborLoss";
                case "1.3.6.1.6.3.1.1.5.7":
                    return "EnterpriseSpecific";
                // Any trap identifier not listed here counts as enterprise specific. Its last
                // component becomes the specific type, and the enterprise is the identifier less
                // its last two components.
                default:
                    // Example: "1.2.3.4.5" gives Enterprise "1.2.3" and SpecificType "5". An
                    // identifier with fewer than two dots makes Substring throw
                    // ArgumentOutOfRangeException.
                    TrapConstruct.Enterprise = oid.Substring(0, oid.LastIndexOf('.'));
                    TrapConstruct.Enterprise = TrapConstruct.Enterprise.Substring(0, TrapConstruct.Enterprise.LastIndexOf('.'));
                    TrapConstruct.SpecificType = oid.Substring(oid.LastIndexOf('.') + 1);
                    return "EnterpriseSpecific";
            }
        }

        public static string GetLocalIPAddress()
        {

            string hostname = Dns.GetHostName();
            IPAddress[] ips = Dns.GetHostAddresses(hostname);
            string IP = "127.0.0.1";
            for (int i = 0; i < ips.Length; i++)
            {
                if (ips[i].AddressFamily == AddressFamily.InterNetwork)
                    IP = ips[i].ToString();
            }
            return IP;
        }

        public string GetAuthenticationAlgorithm(string Auth)
        {
            string Authentication = string.Empty;
            // Convert.ToInt32 turns null into 0, so the result is empty; text that is not a number
            // throws FormatException, and numbers outside 1 to 3 also give an empty string.
            int auth = Convert.ToInt32(Auth);

            switch (auth)
            {
                case 0:
                    break;
                case 1:
                    //Collected Parameter Value
                    Authentication = "MD5";
                    break;
                case 2:
                    //Collected Parameter Value
                    Authentication = "SHA";
                    break;
                case 3:
                    //Collected Parameter Value
                    Authentication = "SHA2";
                    break;
            }
            return Authentication;
        }

        public string GetEncryptionAlgoritm(string Encrypt)
        {
            string Encryption = string.Empty;
            // Same scheme as the authentication lookup: 0, null and unlisted numbers give an empty
            // string, and text that is not a number throws FormatException.
            int encrypt = Convert.ToInt32(Encrypt);

            switch (encrypt)
            {
                case 0:
                    break;
                case 1:
                    Encryption = "DES";
                    break;
                case 2:
                    Encryption = "AES";
                    break;
                case 3:
                    Encryption = "3DES";
                    break;
                case 4:
                    Encryption = "AES192";
                    break;
                case 5:
                    Encryption = "AES256";
                    break;
            }
            return Encryption;
        }

        public bool GetSNMPEncryptionAlgorithm(string user, string privacyPassword, out int encryptionAlgorithm)
        {
            encryptionAlgorithm = 0;
            // Only credentials with a privacy password count. The first one whose user and privacy
            // password match exactly supplies its algorithm as an int; when none matches the
            // method returns false and the out value stays 0.
            foreach (SNMPCredentialBinding credential in SNMPBinder.CredentialBindings)
            {
                int securityLevel = 0;
                if (!string.IsNullOrEmpty(credential.PrivacyPassword))
                    securityLevel = 2;
                else if (!string.IsNullOrEmpty(credential.AuthenticationPassword))
                    securityLevel = 1;

                if (securityLevel == 2 && credential.User.Equals(user) && credential.PrivacyPassword.Equals(privacyPassword))
                {
                    encryptionAlgorithm = (int)credential.EncryptionAlgorithm;
                    return true;
                }

            }
            return false;
        }

        public bool GetSNMPAuthenticationAlgorithm(string user, string authenticationPassword, out int authenticationAlgorithm)
        {
            authenticationAlgorithm = 0;
            foreach (SNMPCredentialBinding credential in SNMPBinder.CredentialBindings)
            {
                // Unlike the encryption lookup, a credential counts here whenever it has an
                // authentication password, whether or not it also has a privacy password.
                int securityLevel = 0;
                if (!string.IsNullOrEmpty(credential.AuthenticationPassword))
                    securityLevel = 1;


                if (securityLevel == 1 && credential.User.Equals(user) && credential.AuthenticationPassword.Equals(authenticationPassword))
                {
                    authenticationAlgorithm = (int)credential.AuthenticationAlgorithm;
                    return true;
                }

            }
            return false;
        }

        public bool GetSNMPPassword(string user, int iCurrentSecurityLevel, bool bAuthenticationPassword, out string password)
        {
            password = string.Empty;
            foreach (SNMPCredentialBinding credential in SNMPBinder.CredentialBindings)
            {
                // A credential's level is 2 if it has a privacy password, 1 if it has only an
                // authentication password, otherwise 0. The first credential whose level and user
                // both match wins. For example, a user with both passwords is level 2 and is not
                // found by a level 1 request.
                int securityLevel = 0;
                if (!string.IsNullOrEmpty(credential.PrivacyPassword))
                    securityLevel = 2;
                else if (!string.IsNullOrEmpty(credential.AuthenticationPassword))
                    securityLevel = 1;

                if (iCurrentSecurityLevel == securityLevel && credential.User.Equals(user))
                {
                    if (bAuthenticationPassword)
                        password = credential.AuthenticationPassword;
                    else
                        password = credential.PrivacyPassword;
                    return true;
                }

            }
            return false;
        }
        #region IPAdress Range

        /// <summary>
        /// Inclusive range of addresses, compared byte by byte in network order, from most
        /// significant to least.
        /// </summary>
        public class IPAddressRange
        {
            private readonly AddressFamily addressFamily;
            private readonly byte[] lowerBytes;
            private readonly byte[] upperBytes;

            public IPAddressRange(IPAddress lower, IPAddress upper)
            {
                this.addressFamily = lower.AddressFamily;
                this.lowerBytes = lower.GetAddressBytes();
                this.upperBytes = upper.GetAddressBytes();
            }

            public bool IsInRange(IPAddress address)
            {
                // Only the lower bound's family is stored, so the address must share it; the upper
                // bound's family is never checked.
                if (!address.AddressFamily.Equals(this.addressFamily))
                {
                    return false;
                }

                byte[] addressBytes = address.GetAddressBytes();

                bool lowerBoundary = true, upperBoundary = true;

                // The loop stops once both flags are false, since the address is then strictly
                // between the bounds.
                for (int i = 0; i < this.lowerBytes.Length &&
                    (lowerBoundary || upperBoundary); i++)
                {
                    if ((lowerBoundary && addressBytes[i] < this.lowerBytes[i]) ||
                        (upperBoundary && addressBytes[i] > this.upperBytes[i]))
                    {
                        return false;
                    }

                    lowerBoundary &= (addressBytes[i] == this.lowerBytes[i]);
                    upperBoundary &= (addressBytes[i] == this.upperBytes[i]);
                }

                return true;
            }

        }
        #endregion

        public override void Dispose()
        {
            base.Dispose();
            // Removes the subscription made in the constructor, after the base instance has been
            // disposed.
            Initialized -= new InstanceInitializedHandler(SnmpTrapInstance_Initialized);
        }
    }
}
