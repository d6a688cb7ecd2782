/*
 * An inclusive range of IPv4 addresses between two labIP ends. The subnet scan uses it to list the
 * hosts in a block and to skip blocks that overlap ones already found. Ranges order by start, then
 * by end.
 */
using System;
using System.Collections.Generic;

namespace teldefen
{
    public class IPRange : IComparable
    {
        public labIP start;
        public labIP end;

        public IPRange(string start, string end)
        {
            this.start = new labIP(System.Net.IPAddress.Parse(start));
            this.end = new labIP(System.Net.IPAddress.Parse(end));
        }
        public IPRange(System.Net.IPAddress start, System.Net.IPAddress end)
        {
            this.start = new labIP(start);
            this.end = new labIP(end);
        }

        public IPRange(labIP start, labIP end)
        {
            this.start = start;
            this.end = end;
        }

        /// <summary>
        /// Strictly less than end, so end is the last address the iteration produces.
        /// </summary>
        public bool hasNext(labIP current)
        {
            return current.CompareTo(end) < 0;
        }

        public labIP next(labIP current)
        {
            if(current.CompareTo(end) < 0)
            {
                return current.increment();
            }
            return null;
        }

        public labIP[] ToArray()
        {
            List<labIP> ips = new List<labIP>();
            labIP cursor;
            cursor = start.copy();
            ips.Add(cursor);
            while (hasNext(cursor))
            {
                cursor = next(cursor);
                ips.Add(cursor);
            }
            return ips.ToArray();
        }

        public int CompareTo(object obj)
        {
            IPRange other = obj as IPRange;
            if( other == null )
            {
                throw new ArgumentException("Object is not an IP Range");
            }

            int compare = 0;

            compare = start.CompareTo( other.start );
            if (compare != 0) { return compare; }

            return end.CompareTo( other.end );
        }

        public bool intersects(IPRange other)
        {
            if(start.CompareTo(other.end) > 0) { return false; }
            if (end.CompareTo(other.start) < 0) { return false; }
            return true;
        }

        public override String ToString()
        {
            return this.start.ToString() + " - " + this.end.ToString();
        }
    }
}
