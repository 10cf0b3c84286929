/*
 * Stand-in for System.Management (WMI) on this machine, where it is not implemented. Only the members
 * src/JalroFen.cs calls: each Get() reads the machine state file named by JALROFEN_STATE and gives one
 * Win32_PnPSignedDriver row, with DeviceID and IsSigned, per device bound to the INF in the query's
 * WHERE InfName = '...'.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;
        public ManagementObjectSearcher(string queryString) { query = queryString; }

        /// <summary>
        /// Device lines read "device ID present|absent SERVICE|- INF|- signed|unsigned [stuck]".
        /// </summary>
        public ManagementObjectCollection Get()
        {
            string inf = Regex.Match(query, @"WHERE\s+InfName\s*=\s*'([^']*)'", RegexOptions.IgnoreCase).Groups[1].Value;
            var rows = new List<ManagementObject>();
            foreach (string line in File.ReadAllLines(Environment.GetEnvironmentVariable("JALROFEN_STATE")))
            {
                string[] field = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (field.Length >= 6 && field[0] == "device" && string.Equals(field[4], inf, StringComparison.OrdinalIgnoreCase))
                    rows.Add(new ManagementObject(new Dictionary<string, object> { { "DeviceID", field[1] }, { "IsSigned", field[5] == "signed" } }));
            }
            return new ManagementObjectCollection(rows);
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> rows;
        internal ManagementObjectCollection(List<ManagementObject> rows) { this.rows = rows; }
        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(rows.GetEnumerator()); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            List<ManagementObject>.Enumerator rows;
            internal ManagementObjectEnumerator(List<ManagementObject>.Enumerator rows) { this.rows = rows; }
            public ManagementBaseObject Current { get { return rows.Current; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return rows.MoveNext(); }
            public void Reset() { throw new NotSupportedException(); }
            public void Dispose() { }
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        readonly Dictionary<string, object> properties;
        internal ManagementBaseObject(Dictionary<string, object> properties) { this.properties = properties; }
        public object this[string propertyName] { get { return properties[propertyName]; } }
        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties) : base(properties) { }
    }
}
