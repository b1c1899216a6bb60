namespace BelveNex.Triggers.Stock.Runtimew.Instances.SnmpTrap
{
    /// <summary>
    /// Holds the fields of one received SNMP trap, including version-3 user and security details
    /// and the variable bindings as text.
    /// </summary>
    class SnmpTrapConstruct
    {
        public string Community { get; set; }
        public string AuthenticationAlgorithm { get; set; }
        public string EncryptionAlgorithm { get; set; }
        public string EngineID { get; set; }
        public string Enterprise { get; set; }
        public string GenericType { get; set; }
        public string Host { get; set; }
        public int SNMPVersion { get; set; }
        public string SpecificType { get; set; }
        public string TimeStamp { get; set; }
        public string User { get; set; }
        public string VariableBindingCount { get; set; }
        public string VariableBindings { get; set; }
        public bool UnauthenticatedTrap { get; set; }
        public SnmpTrapConstruct Clone() { return (SnmpTrapConstruct)MemberwiseClone(); }
    }
}
