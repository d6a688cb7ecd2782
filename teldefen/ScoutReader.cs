/*
 * Collects printer data over a raw TCP exchange instead of SNMP. The constructor does all the
 * work: it connects to the printer's address and port within its timeout and sends a fixed request
 * text. It then loads the XML reply from the stream and copies chosen elements onto the printer
 * through getElementValue. Any exception after the socket is created is logged and the socket
 * disposed, leaving whatever fields were already set.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.Text;
using System.IO;

namespace teldefen
{
    public class ScoutReader
    {


        /// <summary>
        /// When labIP yields no ip, the constructor returns at once without touching prn or opening
        /// a socket.
        /// </summary>
        public ScoutReader(ref LabradorPrinter prn)
        {
            labIP address = new labIP(prn.ipAddress);

            if (address.ip == null)
            {
                return;
            }
            IPEndPoint ipep = new IPEndPoint(address.ip, prn.port);
            Socket sock = new Socket(ipep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                IAsyncResult ar = sock.BeginConnect(address.ip, prn.port, null, null);
                // Wait up to the printer's timeout
                ar.AsyncWaitHandle.WaitOne(prn.timeout, true);
                // The wait's result is ignored and sock.Connected decides. scout is set to 1
                // before any data is exchanged, so it stays 1 even if the exchange later fails.
                if (sock.Connected)
                {
                    prn.scout = 1;
                }
                else
                {
                    sock.Close();
                    return;
                }




                NetworkStream ns = new NetworkStream(sock);

                string querySent = "Labrador Data Collection Agent Scout Request <EOF>";
                byte[] bytesToSend = System.Text.UTF8Encoding.UTF8.GetBytes(querySent);
                ns.Write(bytesToSend, 0, bytesToSend.Length);
                Console.WriteLine("NET STREAMING SCOUT AFTER :: " + address.ToString());
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, external DTDs and entities are not fetched. ReadTimeout bounds
                // each blocking read while the reply loads.
                xmlDoc.XmlResolver = null;
                ns.ReadTimeout = prn.timeout;
                xmlDoc.Load(ns);
                Console.WriteLine("DOC LOAD NETSTREAM SCOUT AFTER :: " + address.ToString());
                prn.description = getElementValue(xmlDoc, "model");

                int monoP = 0;
                int.TryParse(getElementValue(xmlDoc, "monocount"), out monoP);
                // A zero or unparseable count leaves the existing field as it was; a nonzero color
                // count also sets colors to 4.
                if (monoP != 0)
                {
                    prn.mono = monoP;
                }

                int colorP = 0;
                int.TryParse(getElementValue(xmlDoc, "colorcount"), out colorP);
                if (colorP != 0)
                {
                    prn.color = colorP;
                    prn.colors = 4;
                }

                // Fallback when neither specific count is usable. For example, with monocount and
                // colorcount both missing, each lookup gives "" and TryParse yields 0, so "count"
                // is parsed into prn.mono. If that also fails, TryParse writes 0 into mono.
                if (monoP == 0 && colorP == 0)
                {
                    int.TryParse(getElementValue(xmlDoc, "count"), out prn.mono);
                }

                prn.deviceLocation = getElementValue(xmlDoc, "location");
                prn.serial = getElementValue(xmlDoc, "serial");
                prn.deviceName = getElementValue(xmlDoc, "name");
                prn.deviceType = "printer";
                prn.scantime = DateTime.Now.ToString("G");
                prn.macAddress = getElementValue(xmlDoc, "macaddress");
                // A missing macaddress comes back as "", so a key is built from the serial
                // instead; serial "X1" gives "scout_X1".
                if (prn.macAddress.Equals(""))
                {
                    prn.macAddress = "scout_" + prn.serial;
                }
                using (var stringWriter = new StringWriter())
                {

                    using (var xw = XmlWriter.Create(stringWriter))
                    {
                        xmlDoc.WriteTo(xw);
                        xw.Flush();
                        // The whole XML reply is kept as text in prn.debug.
                        prn.debug = stringWriter.GetStringBuilder().ToString();
                    }
                }
                Console.WriteLine("SocketShutdown STARTING :: " + address.ToString());
                sock.Shutdown(SocketShutdown.Both);
                sock.Close();


            }
            catch (Exception sExcep)
            {
                LabLogger.logMessage(" Scout remote connection failed :: " + sExcep.Message);
                sock.Dispose();
            }

        }


        /// <summary>
        /// Returns the inner text of the first element with tagName anywhere in the document. A
        /// missing tag makes Item(0) null, and the resulting exception is caught and turned into
        /// "".
        /// </summary>
        public string getElementValue(XmlDocument doc, string tagName)
        {
            try
            {
                return ((XmlElement)doc.GetElementsByTagName(tagName).Item(0)).InnerText;
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
