/*
 * Stand-in for System.Management (WMI), which mono leaves unimplemented. It has only the members
 * that this project calls. Queries are answered by the Provider from this machine (/proc, /sys)
 * and the device description (the setting PELRAVEL_DEVICE); watchers raise the events that the
 * Provider sees.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace System.Management
{
    public enum CimType
    {
        None = 0, SInt16 = 2, SInt32 = 3, Real32 = 4, Real64 = 5, String = 8, Boolean = 11, Object = 13,
        SInt8 = 16, UInt8 = 17, UInt16 = 18, UInt32 = 19, SInt64 = 20, UInt64 = 21, DateTime = 101, Reference = 102, Char16 = 103
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class PropertyData
    {
        internal PropertyData(string Name, object Value) { this.Name = Name; this.Value = Value; }
        public string Name { get; private set; }
        public object Value { get; set; }
        /// <summary>
        /// The type is read off the stored value, so a null value gives Object and a byte array
        /// gives UInt8, while System.Management takes it from the class definition whatever the
        /// value holds.
        /// </summary>
        public CimType Type
        {
            get
            {
                if (Value is string) return CimType.String;
                if (Value is bool) return CimType.Boolean;
                if (Value is byte[]) return CimType.UInt8;
                if (Value is byte) return CimType.UInt8;
                if (Value is ushort) return CimType.UInt16;
                if (Value is uint) return CimType.UInt32;
                if (Value is ulong) return CimType.UInt64;
                if (Value is short) return CimType.SInt16;
                if (Value is long) return CimType.SInt64;
                if (Value is int) return CimType.SInt32;
                return CimType.Object;
            }
        }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> Items = new List<PropertyData>();

        internal PropertyDataCollection(IDictionary<string, object> Values)
        {
            foreach (KeyValuePair<string, object> pair in Values) Items.Add(new PropertyData(pair.Key, pair.Value));
        }

        public PropertyData this[string propertyName]
        {
            get
            {
                PropertyData data = Items.Find(x => string.Equals(x.Name, propertyName, StringComparison.OrdinalIgnoreCase));
                if (data == null) throw new ManagementException("Not found: " + propertyName);
                return data;
            }
        }

        internal void Set(string Name, object Value)
        {
            PropertyData data = Items.Find(x => string.Equals(x.Name, Name, StringComparison.OrdinalIgnoreCase));
            if (data == null) Items.Add(new PropertyData(Name, Value));
            else data.Value = Value;
        }

        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
    }

    public class ManagementPath
    {
        internal ManagementPath(string ClassName) { this.ClassName = ClassName; }
        public string ClassName { get; private set; }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal ManagementBaseObject(string ClassName, IDictionary<string, object> Values)
        {
            ClassPath = new ManagementPath(ClassName);
            Properties = new PropertyDataCollection(Values);
        }

        public ManagementPath ClassPath { get; private set; }
        public PropertyDataCollection Properties { get; private set; }

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
            // Setting a name the object lacks adds it in this stub, while System.Management throws
            // ManagementException for a property the class does not define.
            set { Properties.Set(propertyName, value); }
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal readonly string Scope;

        internal ManagementObject(string Scope, string ClassName, IDictionary<string, object> Values) : base(ClassName, Values) { this.Scope = Scope; }

        /// <summary>No instance method of the queried classes is reached; each call is refused.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            throw new ManagementException("Invalid method " + methodName);
        }
    }

    public class ObjectGetOptions { }
    public class InvokeMethodOptions { }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string scope, string path, ObjectGetOptions options) : base(scope, path, new Dictionary<string, object>()) { }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // Any method name gets an object with no properties, and the indexer's setter then
            // adds each parameter the caller sets; System.Management instead gives the method's
            // declared in-parameters.
            return new ManagementBaseObject("__PARAMETERS", new Dictionary<string, object>());
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            Dictionary<string, object> input = new Dictionary<string, object>();
            if (inParameters != null)
                foreach (PropertyData data in inParameters.Properties) input[data.Name] = data.Value;
            return new ManagementBaseObject("__PARAMETERS", Provider.InvokeStatic(Scope, ClassPath.ClassName, methodName, input));
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> Items;
        internal ManagementObjectCollection(List<ManagementObject> Items) { this.Items = Items; }
        public int Count { get { return Items.Count; } }
        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string Scope;
        private readonly string Query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            Scope = scope;
            Query = queryString;
        }

        /// <summary>Answers "SELECT a, b | * FROM Class".</summary>
        public ManagementObjectCollection Get()
        {
            string[] parts = Query.Trim().Split(new[] { ' ' }, 2);
            if (parts.Length < 2 || !parts[0].Equals("SELECT", StringComparison.OrdinalIgnoreCase)) throw new ManagementException("Invalid query");
            int from = parts[1].IndexOf(" FROM ", StringComparison.OrdinalIgnoreCase);
            if (from < 0) throw new ManagementException("Invalid query");
            string[] select = parts[1].Substring(0, from).Split(',').Select(x => x.Trim()).ToArray();
            string className = parts[1].Substring(from + 6).Trim();
            List<ManagementObject> result = new List<ManagementObject>();
            foreach (Dictionary<string, object> instance in Provider.Instances(Scope, className))
            {
                Dictionary<string, object> values = select.Length == 1 && select[0] == "*" ? instance
                    : instance.Where(x => select.Contains(x.Key, StringComparer.OrdinalIgnoreCase)).ToDictionary(x => x.Key, x => x.Value);
                result.Add(new ManagementObject(Scope, className, values));
            }
            return new ManagementObjectCollection(result);
        }

        public void Dispose() { }
    }

    public static class ManagementDateTimeConverter
    {
        public static DateTime ToDateTime(string dmtfDate)
        {
            // Only the first 14 characters are read, so the microseconds and the UTC offset are
            // dropped rather than applied to give local time as System.Management does.
            return DateTime.ParseExact(dmtfDate.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        public static string ToDmtfDateTime(DateTime date)
        {
            // The fraction and offset are always written as zero, while System.Management writes
            // the microseconds and the local UTC offset in minutes.
            return date.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".000000+000";
        }
    }

    public class WqlEventQuery
    {
        public WqlEventQuery(string queryOrEventClassName) { QueryString = queryOrEventClassName; }
        public string QueryString { get; private set; }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject NewEvent) { this.NewEvent = NewEvent; }
        public ManagementBaseObject NewEvent { get; private set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher : IDisposable
    {
        private readonly WqlEventQuery Query;
        private volatile bool Running = false;

        public ManagementEventWatcher(WqlEventQuery query) { Query = query; }

        public event EventArrivedEventHandler EventArrived;

        /// <summary>Checks once a second for the events of the query and raises each one.</summary>
        public void Start()
        {
            Func<List<ManagementBaseObject>> poll = Provider.EventSource(Query.QueryString);
            Running = true;
            new System.Threading.Thread(() =>
            {
                while (Running)
                {
                    System.Threading.Thread.Sleep(1000);
                    foreach (ManagementBaseObject e in poll())
                    {
                        EventArrivedEventHandler handler = EventArrived;
                        if (Running && handler != null) handler(this, new EventArrivedEventArgs(e));
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { Running = false; }

        public void Dispose() { Stop(); }
    }
}
