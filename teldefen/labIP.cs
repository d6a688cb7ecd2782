/*
 * Wraps an IPAddress and adds byte-wise stepping and ordering for IPv4 scanning. increment steps
 * to the next address, carrying between octets; modifyIndex replaces one octet; CompareTo orders
 * addresses octet by octet. The methods index octets 0 to 3 directly, so they expect four-byte
 * IPv4 addresses.
 */
using System;

namespace teldefen
{
    public class labIP : IComparable
    {
        public System.Net.IPAddress ip;

        /// <summary>
        /// A null or unparseable string leaves ip null, because TryParse sets its out value to null
        /// on failure.
        /// </summary>
        public labIP(string ip)
        {
            if(ip == null) { return; }
            System.Net.IPAddress.TryParse( ip, out this.ip );
        }
        public labIP(System.Net.IPAddress ip)
        {
            this.ip = ip;
        }

        public labIP()
        { }

        public labIP increment()
        {
            byte[] bytes = ip.GetAddressBytes();
            if(bytes[3] < 255)
            {
                bytes[3] += 1;
                return new labIP(new System.Net.IPAddress(bytes));
            }
            bytes[3] = 0;
            if (bytes[2] < 255)
            {
                bytes[2] += 1;
                return new labIP(new System.Net.IPAddress(bytes));
            }
            bytes[2] = 0;
            if (bytes[1] < 255)
            {
                bytes[1] += 1;
                return new labIP(new System.Net.IPAddress(bytes));
            }
            bytes[1] = 0;
            if(bytes[0] < 255)
            {
                bytes[0] += 1;
                return new labIP(new System.Net.IPAddress(bytes));
            }
            return new labIP(new System.Net.IPAddress(bytes));
        }

        public labIP copy()
        {
            return new labIP(this.ip);
        }

        public byte[] getBytes()
        {
            return ip.GetAddressBytes();
        }

        public labIP modifyIndex(int index, int value)
        {
            if(index < 0 || index > 3) { return null; }
            byte[] ipBytes = ip.GetAddressBytes();
            ipBytes[index] = (byte)value;
            return new labIP(new System.Net.IPAddress(ipBytes));
        }

        public bool containsOctetBeforeIndex(int index, int value)
        {
            if(index < 0 || value < 0 || value > 255)
            {
                return false;
            }
            if(index > 4)
            {
                index = 4;
            }
            byte[] ipBytes = ip.GetAddressBytes();
            for (int i = 0; i < index; i++)
            {
                if(ipBytes[i] == (byte)value)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Accepts a labIP or a plain IPAddress, and ranks any labIP above null and DBNull. Any other
        /// type throws ArgumentException. Octets are compared from first to last, so the first one that
        /// differs decides.
        /// </summary>
        public int CompareTo(object obj)
        {
            if(obj == null || obj.GetType().Equals(typeof(System.DBNull))) { return 1; }
            labIP other = obj as labIP;
            if (other == null)
            {
                // Lets see if we can convert the System net.ip address to compare.
                System.Net.IPAddress syIP = obj as System.Net.IPAddress;
                if (syIP == null)
                {
                    //Throw error as we still actually ended up with an invalid argument in the end.
                    throw new ArgumentException("Cannot compare labIP to other objects " + obj.GetType().ToString());
                }
                other = new labIP(syIP);
            }

            byte[] thisBytes = ip.GetAddressBytes();
            byte[] otherBytes = other.ip.GetAddressBytes();

            int compare = 0;
            for (int i = 0; i < thisBytes.Length; i++)
            {
                 compare = thisBytes[i].CompareTo(otherBytes[i]);
                 if (compare != 0) { return compare; }
            }
            return compare;
        }

        public override string ToString()
        {
            return ip.ToString();
        }

        /// <summary>
        /// Equal when every octet matches, and an IPAddress with the same octets also counts as
        /// equal; anything else is not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return (obj is labIP || obj is System.Net.IPAddress) && this.CompareTo(obj) == 0;
        }

        public override int GetHashCode()
        {
            return ip == null ? 0 : ip.GetHashCode();
        }
    }
}
