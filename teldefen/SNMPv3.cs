/*
 * Performs the same reads as the other version helpers over SNMP version 3 with user-based
 * security. Every call first builds authentication and privacy providers from the printer's
 * settings through getPrivacyProvider. It then sends a discovery message and keeps the agent's
 * report for the request. Single reads send the Get twice: the first reply is checked for an error
 * status and then passed in place of the report for the second request, whose variable is
 * returned. Walks hand the report straight to BulkWalk, and getNext uses it for one request only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;

namespace teldefen
{
    public class SNMPv3
    {
        public static string getOID(LabradorPrinter prn, string oid)
        {
            List<Variable> variables = new List<Variable>();
            variables.Add(new Variable(new ObjectIdentifier(oid)));

            // The providers are built before any network traffic, so an unknown auth protocol name
            // throws ArgumentException without contacting the device.
            IPrivacyProvider privacy = getPrivacyProvider(prn);
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(prn.ipAddress), prn.port);
            // Discovery is made for the PDU type about to be sent: GetRequestPdu here,
            // GetBulkRequestPdu for walks, GetNextRequestPdu in getNext. Message and request ids
            // come from the Messenger counters on every request.
            ReportMessage report = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu).GetResponse(prn.timeout, endpoint);
            ISnmpMessage response = new GetRequestMessage(
                                            VersionCode.V3,
                                            Messenger.NextMessageId,
                                            Messenger.NextRequestId,
                                            new OctetString(prn.snmpUser),
                                            variables,
                                            privacy,
                                            Messenger.MaxMessageSize,
                                            report)
                                        .GetResponse(prn.timeout, endpoint);

            // A nonzero error status on the first reply is recorded through prn.Debug, the
            // printer's debug text is printed, and "Null" is returned without making the second
            // request.
            if (response.Pdu().ErrorStatus.ToInt32() != 0)
            {
                prn.Debug("error in SNMP response Code: " + response.Pdu().ErrorStatus.ToErrorCode());
                Console.WriteLine(prn.debug);
                return "Null";
            }

            // Make the request again this time with the discovered engineId
            response = new GetRequestMessage(
                            VersionCode.V3,
                            Messenger.NextMessageId,
                            Messenger.NextRequestId,
                            new OctetString(prn.snmpUser),
                            variables,
                            privacy,
                            Messenger.MaxMessageSize,
                            response)    // notice we send the response message (i.e. the report) as the parameter
                        .GetResponse(prn.timeout, endpoint);

            
            // Only the second response's first variable is inspected; a null value or the
            // NoSuchObject text gives "Null".
            ISnmpData varb =  response.Pdu().Variables[0].Data;
            if (varb == null || varb.ToString().Equals("NoSuchObject"))
            {
                return "Null";
            }
            return varb.ToString();
        }

        public static byte[] getOIDRaw(LabradorPrinter prn, string oid)
        {
            List<Variable> variables = new List<Variable>();
            variables.Add(new Variable(new ObjectIdentifier(oid)));

            IPrivacyProvider privacy = getPrivacyProvider(prn);
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(prn.ipAddress), prn.port);
            ReportMessage report = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu).GetResponse(prn.timeout, endpoint);
            ISnmpMessage response = new GetRequestMessage(
                                            VersionCode.V3,
                                            Messenger.NextMessageId,
                                            Messenger.NextRequestId,
                                            new OctetString(prn.snmpUser),
                                            variables,
                                            privacy,
                                            Messenger.MaxMessageSize,
                                            report)
                                        .GetResponse(prn.timeout, endpoint);

            // Same error path as getOID, except an empty byte array is returned.
            if (response.Pdu().ErrorStatus.ToInt32() != 0)
            {
                prn.Debug("error in SNMP response Code: " + response.Pdu().ErrorStatus.ToErrorCode());
                Console.WriteLine(prn.debug);
                return new byte[0];
            }
            // Make the request again this time with the discovered engineId
            response = new GetRequestMessage(
                            VersionCode.V3,
                            Messenger.NextMessageId,
                            Messenger.NextRequestId,
                            new OctetString(prn.snmpUser),
                            variables,
                            privacy,
                            Messenger.MaxMessageSize,
                            response)    // notice we send the response message (i.e. the report) as the parameter
                        .GetResponse(prn.timeout, endpoint);


            // Null or NoSuchObject data gives an empty array; any other data must be an
            // OctetString or the cast throws InvalidCastException.
            Variable varb = response.Pdu().Variables[0];
            if (varb.Data == null || varb.Data.ToString().Equals("NoSuchObject"))
            {
                return new byte[0];
            }
            if (varb == null)
            {
                return new byte[0];
            }
            return ((OctetString)varb.Data).GetRaw();
        }
        public static string[] walk(LabradorPrinter prn, string oid)
        {
            IList<Variable> result = new List<Variable>();
        
            IPrivacyProvider privacy = getPrivacyProvider(prn);
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(prn.ipAddress), prn.port);
            ReportMessage report = Messenger.GetNextDiscovery(SnmpType.GetBulkRequestPdu).GetResponse(prn.timeout, endpoint);
            
            // The user name takes the place the community string has in the other versions. The
            // privacy provider and discovery report let the library secure each GetBulk, which
            // asks for up to 10 variables within the subtree.
            Messenger.BulkWalk(VersionCode.V3, endpoint, new OctetString(prn.snmpUser), new ObjectIdentifier(oid), result, prn.timeout, 10, WalkMode.WithinSubtree, privacy, report);
            

           
            List<string> res = new List<String>();
            foreach (Variable v in result)
            {               
                res.Add(v.Data.ToString());
            }
            return res.ToArray();
        
        }

        public static OctetString[] walkRaw(LabradorPrinter prn, string oid)
        {
            IList<Variable> result = new List<Variable>();

            IPrivacyProvider privacy = getPrivacyProvider(prn);
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(prn.ipAddress), prn.port);
            ReportMessage report = Messenger.GetNextDiscovery(SnmpType.GetBulkRequestPdu).GetResponse(prn.timeout, endpoint);

            Messenger.BulkWalk(VersionCode.V3, endpoint, new OctetString(prn.snmpUser), new ObjectIdentifier(oid), result, prn.timeout, 10, WalkMode.WithinSubtree, privacy, report);


           
            List<OctetString> res = new List<OctetString>();
            foreach (Variable v in result)
            {

                // Each value is cast to OctetString, so a non-string value throws
                // InvalidCastException.
                res.Add((OctetString)v.Data);
            }
            return res.ToArray();

        }

        /// <summary>
        /// Sends a single secured GetNext using the discovery report, with no second round, and
        /// returns the next OID and its value as text.
        /// </summary>
        public static string[] getNext(LabradorPrinter prn, string oid)
        {
            List<Variable> vList = new List<Variable>();
            vList.Add(new Variable(new ObjectIdentifier(oid)));
            IPrivacyProvider privacy = getPrivacyProvider(prn);
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(prn.ipAddress), prn.port);
            ReportMessage report = Messenger.GetNextDiscovery(SnmpType.GetNextRequestPdu).GetResponse(prn.timeout, endpoint);
            ISnmpMessage response = new GetNextRequestMessage(
                                            VersionCode.V3,
                                            Messenger.NextMessageId,
                                            Messenger.NextRequestId,
                                            new OctetString(prn.snmpUser),
                                            vList,
                                            privacy,
                                            Messenger.MaxMessageSize,
                                            report)
                                        .GetResponse(prn.timeout, endpoint);

            Variable responseVar = response.Pdu().Variables[0];

            return new string[] { responseVar.Id.ToString(), responseVar.Data.ToString() };

        }
        /// <summary>
        /// Builds the security pair from the printer settings. For example, authProtocol "sha" and
        /// privProtocol "AES" give SHA-1 authentication with the default privacy provider.
        /// </summary>
        private static IPrivacyProvider getPrivacyProvider(LabradorPrinter prn)
        {
            IAuthenticationProvider auth = null;
            // A null auth protocol or the exact text "None" selects the library's default
            // authentication provider, which does no authentication.
            if (prn.authProtocol != null && !prn.authProtocol.Equals("None"))
            {
                            auth = GetAuthenticationProviderByName(prn.authProtocol, prn.getAuthKey());
            }
            else
            {
                auth = DefaultAuthenticationProvider.Instance;
            }

            IPrivacyProvider privacy;
            // Only an exact, case-sensitive "DES" enables DES with the private key. Null, "des" or
            // any other name falls back to DefaultPrivacyProvider, which sends messages
            // unencrypted.
            if (prn.privProtocol != null && prn.privProtocol.Equals("DES"))
            {
                privacy = new DESPrivacyProvider(new OctetString(prn.getPrivKey()), auth);
            }
            else
            {
                privacy = new DefaultPrivacyProvider(auth);
            }

            return privacy;
        }
        /// <summary>
        /// Matches names case-insensitively through ToUpperInvariant, so "md5" and "MD5" both
        /// select MD5 and "SHA" selects SHA-1. Any other name throws ArgumentException naming the
        /// authentication parameter.
        /// </summary>
        private static IAuthenticationProvider GetAuthenticationProviderByName(string authentication, string phrase)
        {
            switch (authentication.ToUpperInvariant())
            {
                case "MD5":
                    return new MD5AuthenticationProvider(new OctetString(phrase));
                case "SHA":
                    return new SHA1AuthenticationProvider(new OctetString(phrase));
                default:
                    throw new ArgumentException("unknown name", "authentication");
            }
        }
    }

}
