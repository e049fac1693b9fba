// Stand-in for Civil 3D's user-defined properties (UDP) of COGO points: classifications holding named properties.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Civil.DatabaseServices
{
    public abstract class UDP
    {
        public string Name { get; internal set; }
        public string Description { get; internal set; }
    }

    public class UDPString : UDP { public string DefaultValue { get; internal set; } = ""; }

    public class UDPEnumeration : UDP
    {
        public string[] GetAcceptableValues() => Values.ToArray();
        internal List<string> Values { get; } = new List<string>();
    }

    public class AttributeTypeInfoString
    {
        public AttributeTypeInfoString(string name) { Name = name; }
        public string Name { get; }
        public string Description { get; set; }
        public string DefaultValue { get; set; } = "";
    }

    public class UDPClassification
    {
        internal UDPClassification(string name) { Name = name; }
        public string Name { get; }
        public UDPCollection UDPs { get; } = new UDPCollection();

        public UDPString CreateUDP(AttributeTypeInfoString info)
        {
            foreach (UDP u in UDPs) if (string.Equals(u.Name, info.Name, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("UDP exists: " + info.Name);
            var udp = new UDPString { Name = info.Name, Description = info.Description, DefaultValue = info.DefaultValue ?? "" };
            UDPs.Items.Add(udp);
            return udp;
        }
    }

    public class UDPCollection : IEnumerable<UDP>
    {
        internal List<UDP> Items { get; } = new List<UDP>();
        public int Count => Items.Count;
        public IEnumerator<UDP> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class UDPClassificationCollection : IEnumerable<UDPClassification>
    {
        private readonly List<UDPClassification> _items = new List<UDPClassification>();
        public bool Contains(string name) => _items.Exists(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        public UDPClassification this[string name] => _items.Find(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        public UDPClassification Add(string name)
        {
            if (Contains(name)) throw new ArgumentException("Classification exists: " + name);
            var c = new UDPClassification(name);
            _items.Add(c);
            return c;
        }
        public int Count => _items.Count;
        public IEnumerator<UDPClassification> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
