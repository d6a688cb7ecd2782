/*
 * Reads values from a network device over SNMP version 1 with community-string authentication.
 * Each method builds its endpoint from the printer's ipAddress and port and bounds every exchange
 * by its timeout. Single reads come back as text or raw bytes, subtree walks as arrays of text or
 * octet strings, and getNext as an OID/value pair. The methods share no state and can be called in
 * any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace teldefen
{
    public class SNMPv1
    {
        /// <summary>
        /// Sends one Get for a single OID and returns the value's text; a null value or one whose
        /// text is NoSuchObject comes back as the literal string "Null".
        /// </summary>
        public static string getOID(LabradorPrinter prn, string oid)
        {
           ISnmpData varb = Messenger.Get(VersionCode.V1, new IPEndPoint(IPAddress.Parse(prn.ipAddress), prn.port), new OctetString(prn.community), new List<Variable> { new Variable(new ObjectIdentifier(oid)) }, prn.timeout)[0].Data;
            if (varb == null || varb.ToString().Equals("NoSuchObject"))
            {
                return "Null";
            }
            return varb.ToString();


       }

        /// <summary>
        /// Returns the octet bytes of one OID, or an empty array when the result list is null or
        /// the object is absent; a value that is not an OctetString makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public static Byte[] getOIDRaw(LabradorPrinter prn, string oid)
        {
            IList<Variable> result = Messenger.Get(VersionCode.V1, new IPEndPoint(IPAddress.Parse(prn.ipAddress), prn.port), new OctetString(prn.community), new List<Variable> { new Variable(new ObjectIdentifier(oid)) }, prn.timeout);
            if (result == null)
            {
                return new Byte[0];
            }
            
            if (result[0].Data == null || result[0].Data.ToString().Equals("NoSuchObject"))
            {
                return new Byte[0];
            }
                        

            return ((OctetString)result[0].Data).GetRaw();
        }

        public static string[] walk(LabradorPrinter prn, string oid)
        {
            IList<Variable> result = new List<Variable>();
            // Walks with repeated GetNext, since version 1 has no GetBulk; WithinSubtree stops as
            // soon as a returned OID leaves the subtree under oid.
            Messenger.Walk(VersionCode.V1, new IPEndPoint(IPAddress.Parse(prn.ipAddress), prn.port), new OctetString(prn.community), new ObjectIdentifier(oid), result, prn.timeout, WalkMode.WithinSubtree);
            List<string> res = new List<String>();
            foreach (Variable v in result)
            {
                
                // Only values are kept, in walk order; the OIDs are dropped, so callers rely on
                // position.
                res.Add(v.Data.ToString());
            }
            return res.ToArray();
        }

        public static OctetString[] walkRaw(LabradorPrinter prn, string oid)
        {
            IList<Variable> result = new List<Variable>();
            Messenger.Walk(VersionCode.V1, new IPEndPoint(IPAddress.Parse(prn.ipAddress), prn.port), new OctetString(prn.community), new ObjectIdentifier(oid), result, prn.timeout, WalkMode.WithinSubtree);
            List<OctetString> res = new List<OctetString>();
            foreach (Variable v in result)
            {

                res.Add((OctetString)v.Data);
            }
            return res.ToArray();
        }

        /// <summary>
        /// Returns a two-element array: first the OID the agent answered with (the next one after
        /// oid), then that OID's value as text.
        /// </summary>
        public static string[] getNext(LabradorPrinter prn, string oid)
        {

            List<Variable> vList = new List<Variable>();
            vList.Add(new Variable(new ObjectIdentifier(oid)));
            IPEndPoint ep = new IPEndPoint(IPAddress.Parse(prn.ipAddress), prn.port);
            // Issue GetNext request and wait for response or timeout
            ISnmpMessage response = new GetNextRequestMessage(0, VersionCode.V1, new OctetString(prn.community), vList).GetResponse(prn.timeout, ep);
            Variable responseVar = response.Pdu().Variables[0];
            return new string[] { responseVar.Id.ToString(), responseVar.Data.ToString() };

        }
    }
}
