/*
 * Entry point for SNMP reads: each method sends the request to the SNMPv1, SNMPv2 or SNMPv3 helper
 * according to the printer's snmpVersion. Every exception is turned into an empty result, so
 * callers never see one from a poll. The printer object carries everything the helpers use:
 * address, port, community, timeout and the v3 credentials. A failure gives "Null" for single gets
 * and an empty array for walks and raw reads. Callers treat that as "no device or no data"; for
 * example, ScanIP and getMacAddress move on to the next community after an empty walk.
 */
using System;
using Lextm.SharpSnmpLib;

namespace teldefen
{
    public class labrador_snmp
    {
        /// <summary>
        /// Returns the literal text "Null", not a null reference, so callers must compare strings.
        /// An unsupported version gives the same answer as a timeout.
        /// </summary>
        public static string getOID(LabradorPrinter prn, string oid)
        {
            try
            {
                switch (prn.snmpVersion)
                {
                    case 1:
                        return SNMPv1.getOID(prn, oid);
                    case 2:
                        return SNMPv2.getOID(prn, oid);
                    case 3:
                        return SNMPv3.getOID(prn, oid);
                    default:
                        return "Null";
                }
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
            {
                return "Null";
            }
            catch (System.Net.Sockets.SocketException)
            {
                // This is the result of a too slow network or a scenario in which an IP is used, but not a printer.
                return "Null";
            }
            catch (Exception)
            {
                return "Null";
            }
        }

        /// <summary>
        /// Same dispatch as getOID, but gives the raw value bytes, and an empty array on any
        /// failure.
        /// </summary>
        public static byte[] getOIDRaw(LabradorPrinter prn, string oid)
        {
            try
            {
                switch (prn.snmpVersion)
                {
                    case 1:
                        return SNMPv1.getOIDRaw(prn, oid);
                    case 2:
                        return SNMPv2.getOIDRaw(prn, oid);
                    case 3:
                        return SNMPv3.getOIDRaw(prn, oid);
                    default:
                        return new byte[0];
                }
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
            {
                return new byte[0];
            }
            catch (System.Net.Sockets.SocketException)
            {
                // This is the result of a too slow network or a scenario in which an IP is used, but not a printer.
                return new byte[0];
            }
            catch (Exception)
            {
                return new byte[0];
            }
        }

        /// <summary>
        /// Returns one string per row under oid; ScanIP reads route-table destinations through it.
        /// </summary>
        public static string[] walk(LabradorPrinter prn, string oid)
        {
            try
            {
                switch (prn.snmpVersion)
                {
                    case 1:
                        return SNMPv1.walk(prn, oid);
                    case 2:
                        return SNMPv2.walk(prn, oid);
                    case 3:
                        return SNMPv3.walk(prn, oid);
                    default:
                        return new string[0];
                }
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
            {
                return new string[0];
            }
            catch (System.Net.Sockets.SocketException)
            {
                // This is the result of a too slow network or a scenario in which an IP is used, but not a printer.
                return new string[0];
            }
            catch (Exception)
            {
                return new string[0];
            }
        }

        /// <summary>
        /// Keeps rows as OctetString so binary values such as MAC addresses reach the caller as raw
        /// bytes for a length check and formatting.
        /// </summary>
        public static OctetString[] walkRaw(LabradorPrinter prn, string oid)
        {
            try
            {
                switch (prn.snmpVersion)
                {
                    case 1:
                        return SNMPv1.walkRaw(prn, oid);
                    case 2:
                        return SNMPv2.walkRaw(prn, oid);
                    case 3:
                        return SNMPv3.walkRaw(prn, oid);
                    default:
                        return new OctetString[0];
                }
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
            {
                return new OctetString[0];
            }
            catch (System.Net.Sockets.SocketException)
            {
                // This is the result of a too slow network or a scenario in which an IP is used, but not a printer.
                return new OctetString[0];
            }
            catch (Exception)
            {
                return new OctetString[0];
            }
        }

        /// <summary>
        /// Unlike the other methods, this one also prints each exception message to the console
        /// before returning an empty array.
        /// </summary>
        public static string[] getNext(LabradorPrinter prn, string oid)
        {
            try
            {
                switch (prn.snmpVersion)
                {
                    case 1:
                        return SNMPv1.getNext(prn, oid);
                    case 2:
                        return SNMPv2.getNext(prn, oid);
                    case 3:
                        return SNMPv3.getNext(prn, oid);
                    default:
                        return new string[0];
                }
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException TimeEx)
            {
                Console.WriteLine(TimeEx.Message);
                return new string[0];
            }
            catch (System.Net.Sockets.SocketException SockEx)
            {
                Console.WriteLine(SockEx.Message);
                // This is the result of a too slow network or a scenario in which an IP is used, but not a printer.
                return new string[0];
            }
            catch (Exception Ex)
            {
                Console.WriteLine(Ex.Message);
                return new string[0];
            }
        }
    }
}
