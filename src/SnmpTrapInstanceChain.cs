/*
 * Receives SNMP traps with an IPWorks SNMP trap manager while the chain is enabled. Each trap
 * becomes an SnmpTrapConstruct that is passed to every trap instance. The manager is created on
 * the first Enabled and is only switched on and off after that. For SNMPv3 the library's callbacks
 * OnCheckEngine, OnGetUserSecurityLevel and OnGetUserPassword store the engine, security level,
 * passwords and algorithms in fields. OnTrap then copies those fields into the construct.
 * Passwords and algorithms come from the instances, and the first instance that knows the user
 * decides.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Runtime.Instances;
using BelveNex.Triggers.Stock.Runtimew.Instances.SnmpTrap;
using BelveNex.Resources.Triggers.SNMP;


namespace BelveNex.Triggers.Stock.Runtime
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("4E430A2C-F2D4-4270-8C5C-FE567AEF2BFA")]
    [TriggerRuntime(typeof(SNMPTrigger), RuntimeInstance = typeof(SnmpTrapInstance), Host = HostProcess.UserProcess)]
    public class SnmpTrapInstanceChain : TriggerInstanceChain
    {
        /// <summary>
        /// Created once and reused, so its event handlers are attached only once however often the
        /// chain is enabled.
        /// </summary>
        private nsoftware.IPWorksSNMP.Snmptrapmgr TrapManager { get; set; }
        string EngineId;

        /// <summary>
        /// Passed to the Snmptrapmgr constructor, so a change only takes effect before the first
        /// Enabled.
        /// </summary>
        public string Licence = "YOUR_IPWORKS_SNMP_RUNTIME_LICENSE";
        /// <summary>
        /// Held for the whole of OnTrap, so two traps are built and delivered one at a time.
        /// </summary>
        private object _hookLock = new object();

        /// <summary>
        /// Set by OnGetUserPassword and kept until the next password request, or until a non-v3
        /// trap resets them in OnTrap.
        /// </summary>
        int AuthenticationAlgorithm = 0;
        int EncryptionAlgorithm = 0;

        /// <summary>
        /// Written by OnGetUserSecurityLevel; GetSNMPPassword passes it to each instance.
        /// </summary>
        int iCurrentSecurityLevel = 0;

        /// <summary>
        /// Set by OnCheckEngine; OnTrap copies bUnauthenticatedTrap into the construct and clears
        /// it for non-v3 traps.
        /// </summary>
        bool bUnauthenticatedTrap = false;
        bool bUnknownEngineID = false;

        string User;
        string CurrentPrivacyPassword = string.Empty;
        string CurrentAuthenticationPassword = string.Empty;

        public SnmpTrapInstanceChain()
        {
            Enabled += new InstanceListEnabledHandler(SnmpTrapInstanceList_Enabled);
            Disabled += new InstanceListDisabledHandler(SnmpTrapInstanceList_Disabled);
        }

        private void SnmpTrapInstanceList_Enabled(object sender, InstanceListEnabledEventArgs args)
        {
            if (TrapManager == null)
            {
                TrapManager = new nsoftware.IPWorksSNMP.Snmptrapmgr(Licence);
                TrapManager.AcceptData = true;
                TrapManager.OnTrap += new nsoftware.IPWorksSNMP.Snmptrapmgr.OnTrapHandler(TrapManager_OnTrap);
                TrapManager.OnGetUserPassword += new nsoftware.IPWorksSNMP.Snmptrapmgr.OnGetUserPasswordHandler(TrapManager_OnGetUserPassword);
                TrapManager.OnGetUserSecurityLevel += new nsoftware.IPWorksSNMP.Snmptrapmgr.OnGetUserSecurityLevelHandler(TrapManager_OnGetUserSecurityLevel);
                TrapManager.OnBadPacket += new nsoftware.IPWorksSNMP.Snmptrapmgr.OnBadPacketHandler(TrapManager_OnBadPacket);
                TrapManager.OnCacheEntry += new nsoftware.IPWorksSNMP.Snmptrapmgr.OnCacheEntryHandler(TrapManager_OnCacheEntry);
                TrapManager.OnError += new nsoftware.IPWorksSNMP.Snmptrapmgr.OnErrorHandler(TrapManager_OnError);
                TrapManager.OnCheckEngine += new nsoftware.IPWorksSNMP.Snmptrapmgr.OnCheckEngineHandler(TrapManager_OnCheckEngine);
            }

            try
            {
                int iPort = Callback.GetSNMPTrapPort();
                // 162 is the standard SNMP trap port and the manager's default, so only another
                // port is configured; 1162, for example, becomes the setting LocalPort=1162.
                if (iPort != 162)
                {
                    TrapManager.Config("LocalPort=" + iPort.ToString());
                }
                TrapManager.Active = true;
            }
            catch (nsoftware.IPWorksSNMP.IPWorksSNMPException ex)
            {
                // Code 10048 gets its own resource message with the local port filled in; any
                // other code is reported as its number and message.
                if (ex.Code == 10048)
                {
                    throw new TriggerInitializationException(string.Format(
                        R.StopTrapListening,
                        TrapManager.LocalPort.ToString()));
                }
                else
                {
                    throw new TriggerInitializationException(
                        "Exception " + ex.Code.ToString() + ": " + ex.Message);
                }
            }
        }

        private void SnmpTrapInstanceList_Disabled(object sender, InstanceListDisabledEventArgs args)
        {
            // Only listening stops; the manager and its handlers stay for the next Enabled.
            if (TrapManager != null)
            {
                TrapManager.Active = false;
            }
        }

        void TrapManager_OnCheckEngine(object sender, nsoftware.IPWorksSNMP.SnmptrapmgrCheckEngineEventArgs e)
        {
            //we accept all unauthenticated traps
            if (e.SecurityLevel == 0)
            {
                e.Accept = true;
                bUnauthenticatedTrap = true;
            }
            else
                bUnauthenticatedTrap = false;

            // Accept is the library's decision for secured traps, or true after the step above; on
            // acceptance the user and engine are recorded for OnTrap. Example: security level 0
            // gives Accept true, bUnauthenticatedTrap true, and EngineId set from the message.
            if (!e.Accept)
                bUnknownEngineID = true;
            else
            {
                bUnknownEngineID = false;
                User = e.User;
                EngineId = e.EngineId;
            }
        }

        void TrapManager_OnError(object sender, nsoftware.IPWorksSNMP.SnmptrapmgrErrorEventArgs e)
        {
            // Errors here, like bad packets below, surface as a TriggerInitializationException
            // built from the code and description.
            throw new TriggerInitializationException(e.ErrorCode.ToString() + " : " + e.Description);
        }

        void TrapManager_OnCacheEntry(object sender, nsoftware.IPWorksSNMP.SnmptrapmgrCacheEntryEventArgs e)
        {
                 
        }

        void TrapManager_OnBadPacket(object sender, nsoftware.IPWorksSNMP.SnmptrapmgrBadPacketEventArgs e)
        {
            throw new TriggerInitializationException(e.ErrorCode.ToString() + " : " + e.ErrorDescription);
        }

        void TrapManager_OnGetUserSecurityLevel(object sender, nsoftware.IPWorksSNMP.SnmptrapmgrGetUserSecurityLevelEventArgs e)
        {
            // Stored for the next password lookup, which passes it to each instance.
            iCurrentSecurityLevel = e.SecurityLevel;  
        }

        void TrapManager_OnGetUserPassword(object sender, nsoftware.IPWorksSNMP.SnmptrapmgrGetUserPasswordEventArgs e)
        {
            // Type 1 asks for the authentication password and type 2 for the privacy password; any
            // other type leaves the arguments untouched. The algorithm is looked up with the
            // password just found, and both are kept in fields.
            if (e.PasswordType == 1)
            {
                e.Password = GetSNMPPassword(e.User, e.PasswordType == 1);
                e.Algorithm = GetSNMPAuthenticationAlgorithm(e.User, e.Password);
                AuthenticationAlgorithm = e.Algorithm;
                CurrentAuthenticationPassword = e.Password;
            }
            else if (e.PasswordType == 2)
            {
                // The comparison is false in this branch, so the privacy password is requested.
                e.Password = GetSNMPPassword(e.User, e.PasswordType == 1);
                e.Algorithm = GetSNMPEncryptionAlgorithm(e.User, e.Password);
                EncryptionAlgorithm = e.Algorithm;
                CurrentPrivacyPassword = e.Password;
            }
        }

        void TrapManager_OnTrap(object sender, nsoftware.IPWorksSNMP.SnmptrapmgrTrapEventArgs e)
        {
            lock (_hookLock)
            {
                int iPort = Callback.GetSNMPTrapPort();

                // Engine, algorithms and the unauthenticated flag belong to a v3 message alone.
                if (e.SNMPVersion != 3)
                {
                    EngineId = null;
                    AuthenticationAlgorithm = EncryptionAlgorithm = 0;
                    bUnauthenticatedTrap = false;
                }

                // Enterprise and GenericType both start as the trap OID, and SpecificType as
                // empty; v2 and v3 bindings below may replace them.
                SnmpTrapConstruct trapConstruct = new SnmpTrapConstruct();
                trapConstruct.Community = e.Community;
                trapConstruct.AuthenticationAlgorithm = AuthenticationAlgorithm.ToString();
                trapConstruct.EncryptionAlgorithm = EncryptionAlgorithm.ToString();
                trapConstruct.EngineID = EngineId;
                trapConstruct.Enterprise = e.TrapOID;
                trapConstruct.GenericType = e.TrapOID;
                trapConstruct.Host = e.SourceAddress;
                trapConstruct.SNMPVersion = e.SNMPVersion;
                trapConstruct.SpecificType = "";
                trapConstruct.TimeStamp = e.TimeStamp.ToString();
                trapConstruct.User = e.User;
                trapConstruct.UnauthenticatedTrap = bUnauthenticatedTrap;

                // Bindings are read from the manager's Objects, not from the event args; with no
                // objects, VariableBindingCount and VariableBindings stay unset.
                if (TrapManager.Objects != null)
                {
                    if (TrapManager.Objects.Count > 0)
                    {
                        int iVariableBindingCount = 0;
                        StringBuilder sbVariableBindingCollection = new StringBuilder();

                        foreach (nsoftware.IPWorksSNMP.SNMPObject snmpObject in TrapManager.Objects)
                        {

                            // For v2 and v3, three bindings matched by OID and type fill
                            // TimeStamp, GenericType and Enterprise and are not counted. Example:
                            // a v2 trap with those three and two other bindings gives a count of 2
                            // and two lines.
                            if (e.SNMPVersion == 2 || e.SNMPVersion == 3)
                            {
                                if (snmpObject.Oid.Equals("1.3.6.1.2.1.1.3.0") && snmpObject.ObjectType == nsoftware.IPWorksSNMP.SNMPObjectTypes.soTimeTicks)
                                {
                                    trapConstruct.TimeStamp = snmpObject.Value;
                                    continue; //Skip the is equal to the timestamp
                                }
                                else if (snmpObject.Oid.Equals("1.3.6.1.6.3.1.1.4.1.0") && snmpObject.ObjectType == nsoftware.IPWorksSNMP.SNMPObjectTypes.soObjectID)
                                {
                                    trapConstruct.GenericType = snmpObject.Value;
                                    continue; //Skip the is generictype (TrapOID)
                                }
                                else if (snmpObject.Oid.Equals("1.3.6.1.6.3.1.1.4.3.0") && snmpObject.ObjectType == nsoftware.IPWorksSNMP.SNMPObjectTypes.soObjectID)
                                {
                                    trapConstruct.Enterprise = snmpObject.Value;
                                    continue; //Skip the is snmpTrapOID.0 
                                }
                            }
                           
                            iVariableBindingCount++;
                            // Each remaining binding becomes one line holding the OID, value and
                            // type string, separated by commas.
                            sbVariableBindingCollection.AppendLine(string.Format("{0},{1},{2}", snmpObject.Oid, snmpObject.Value, snmpObject.TypeString));
                        }

                        trapConstruct.VariableBindingCount = iVariableBindingCount.ToString();
                        trapConstruct.VariableBindings = sbVariableBindingCollection.ToString();
                    }
                }

                //Listed the Trap to the Instances
                ForEachInstance(instance =>
                {
                    // All instances receive the same construct object.
                    var trapInstance = (SnmpTrapInstance)instance;
                    trapInstance.HandleTrap(trapConstruct);
                });
            }
        }
        
        /// <summary>
        /// The first instance that returns true supplies the value, and the flag skips the rest
        /// because ForEachInstance cannot be stopped. Every call writes the out variable, so with
        /// no match the result is what the last instance wrote, or 0 when there are no instances.
        /// </summary>
        private int GetSNMPEncryptionAlgorithm(string user, string password)
        {
            int encryptionAlgorithm = 0;
            bool found = false;
            ForEachInstance(instance =>
            {
                if (!found)
                {
                    var trapInstance = (SnmpTrapInstance)instance;
                    if (trapInstance.GetSNMPEncryptionAlgorithm(user, password, out encryptionAlgorithm))
                        found = true;
                }
            });
            return encryptionAlgorithm;
        }
        
        /// <summary>
        /// Uses the same first-match search as the encryption lookup, asking each instance for the
        /// authentication algorithm instead.
        /// </summary>
        private int GetSNMPAuthenticationAlgorithm(string user, string password)
        {
            int authenticationAlgorithm = 0;
            bool found = false;
            ForEachInstance(instance =>
            {
                if (!found)
                {
                    var trapInstance = (SnmpTrapInstance)instance;
                    if (trapInstance.GetSNMPAuthenticationAlgorithm(user, password, out authenticationAlgorithm))
                        found = true;
                }
            });
            return authenticationAlgorithm;

        }
        
        /// <summary>
        /// Uses the same first-match search; each instance also gets the current security level,
        /// and with no instances the result is an empty string.
        /// </summary>
        private string GetSNMPPassword(string user, bool bAuthenticationPassword)
        {
            string password = string.Empty;
            bool found = false;
            ForEachInstance(instance =>
            {
                if (!found)
                {
                    var trapInstance = (SnmpTrapInstance)instance;
                    if (trapInstance.GetSNMPPassword(user, iCurrentSecurityLevel, bAuthenticationPassword, out password))
                        found = true;
                }
            });
            return password;
        }    
    }
}
