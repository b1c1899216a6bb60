// Stand-in for the maker's stock trigger definitions library: the SNMP trap trigger type, its
// binder (the settings the product's editor writes), its credentials and enums, with the members
// that the runtime reads. Plain data, no logic.
using System.Collections.Generic;
using BelveNex.Triggers.Stock.Binders.SNMP;

namespace BelveNex.Triggers.Stock
{
    public class SNMPTrigger { }
}

namespace BelveNex.Triggers.Stock.Binders
{
    /// <summary>The generic trap types; Any (0) lets every trap through.</summary>
    public enum SNMPGenericType { Any, ColdStart, WarmStart, LinkDown, LinkUp, AuthenticationFailure, EGPNeighborLoss, EnterpriseSpecific }

    public class SNMPBinder : TriggerBinder
    {
        // "Any" or a wildcard expression
        public string Community { get; set; } = "Any";
        public string Enterprise { get; set; } = "Any";
        // "Any", one address, or a range up to IPEnd
        public string IPStart { get; set; } = "Any";
        public string IPEnd { get; set; } = "";
        public SNMPGenericType GenericType { get; set; }
        public string SpecificType { get; set; } = "Any";
        public bool AcceptUnathenticatedTrap { get; set; }
        public List<SNMPCredentialBinding> CredentialBindings { get; set; } = new List<SNMPCredentialBinding>();
        public bool TimetickStringNotation { get; set; }
        public bool OIDStringNotation { get; set; }
    }
}

namespace BelveNex.Triggers.Stock.Binders.SNMP
{
    public enum SNMPAuthenticationAlgorithm { None, MD5, SHA, SHA2 }

    public enum SNMPEncryptionAlgorithm { None, DES, AES, TripleDES, AES192, AES256 }

    /// <summary>An SNMPv3 user whose traps the trigger accepts.</summary>
    public class SNMPCredentialBinding
    {
        public string User { get; set; }
        public string AuthenticationPassword { get; set; }
        public string PrivacyPassword { get; set; }
        public SNMPAuthenticationAlgorithm AuthenticationAlgorithm { get; set; }
        public SNMPEncryptionAlgorithm EncryptionAlgorithm { get; set; }
    }
}
