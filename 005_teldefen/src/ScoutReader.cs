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


        public ScoutReader(ref LabradorPrinter prn)
        {
            labIP Tlip = new labIP(prn.ipAddress);

            if (Tlip.ip == null)
            {
                return;
            }
            IPEndPoint ipep = new IPEndPoint(Tlip.ip, prn.port);
            Socket sock = new Socket(ipep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                IAsyncResult ar = sock.BeginConnect(Tlip.ip, prn.port, null, null);
                // Wait up to the printer's timeout
                ar.AsyncWaitHandle.WaitOne(prn.timeout, true);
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
                Console.WriteLine("NET STREAMING SCOUT AFTER :: " + Tlip.ToString());
                XmlDocument xmlDoc2 = new XmlDocument();
                xmlDoc2.XmlResolver = null;
                ns.ReadTimeout = prn.timeout;
                xmlDoc2.Load(ns);
                Console.WriteLine("DOC LOAD NETSTREAM SCOUT AFTER :: " + Tlip.ToString());
                prn.description = getElementValue(xmlDoc2, "model");

                int monoP = 0;
                int.TryParse(getElementValue(xmlDoc2, "monocount"), out monoP);
                if (monoP != 0)
                {
                    prn.mono = monoP;
                }

                int colorP = 0;
                int.TryParse(getElementValue(xmlDoc2, "colorcount"), out colorP);
                if (colorP != 0)
                {
                    prn.color = colorP;
                    prn.colors = 4;
                }

                if (monoP == 0 && colorP == 0)
                {
                    int.TryParse(getElementValue(xmlDoc2, "count"), out prn.mono);
                }

                prn.deviceLocation = getElementValue(xmlDoc2, "location");
                prn.serial = getElementValue(xmlDoc2, "serial");
                prn.deviceName = getElementValue(xmlDoc2, "name");
                prn.deviceType = "printer";
                prn.scantime = DateTime.Now.ToString("G");
                prn.macAddress = getElementValue(xmlDoc2, "macaddress");
                if (prn.macAddress.Equals(""))
                {
                    prn.macAddress = "scout_" + prn.serial;
                }
                using (var stringWriter = new StringWriter())
                {

                    using (var xw = XmlWriter.Create(stringWriter))
                    {
                        xmlDoc2.WriteTo(xw);
                        xw.Flush();
                        prn.debug = stringWriter.GetStringBuilder().ToString();
                    }
                }
                Console.WriteLine("SocketShutdown STARTING :: " + Tlip.ToString());
                sock.Shutdown(SocketShutdown.Both);
                sock.Close();


            }
            catch (Exception sExcep)
            {
                LabLogger.logMessage(" Scout remote connection failed :: " + sExcep.Message);
                sock.Dispose();
            }

        }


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
