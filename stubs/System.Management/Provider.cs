/*
 * The WMI classes of the stand-in, read from this machine and the device description file (the
 * setting PELRAVEL_DEVICE, lines of Key=Value). Power and USB events, which this machine does not
 * give, are told to the stand-in as files in the folder that the setting PELRAVEL_WMI_EVENTS names:
 * lines of Key=Value, with Class= the event class (Win32_PowerManagementEvent with EventType=,
 * __InstanceCreationEvent or __InstanceDeletionEvent with PNPDeviceID=). root\DEFAULT SystemRestore
 * keeps its restore points in the store file that the setting PELRAVEL_RESTORE_STORE names, one a
 * line: sequence number, creation time, event type, restore point type, description, separated by
 * tabs; the Srclient stand-in removes points from the same file. System protection is on or off
 * as Windows records it, in the registry value RPSessionInterval (1 or 0) under ProtectionKey.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace System.Management
{
    internal static class Provider
    {
        internal static Dictionary<string, string> ReadPairs(string FilePath)
        {
            Dictionary<string, string> pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (FilePath != null && File.Exists(FilePath))
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) pairs[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            return pairs;
        }

        private static string Device(string Key)
        {
            string value;
            return ReadPairs(Environment.GetEnvironmentVariable("PELRAVEL_DEVICE")).TryGetValue(Key, out value) ? value : "";
        }

        private static string Read(string FilePath)
        {
            try { return File.ReadAllText(FilePath).Trim(); }
            catch { return ""; }
        }

        private static string Hex(string Value) { return Value.Replace("0x", "").ToUpperInvariant(); }

        private static Dictionary<string, object> Row(params object[] pairs)
        {
            Dictionary<string, object> row = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) row[(string)pairs[i]] = pairs[i + 1];
            return row;
        }

        private static string PciID(string Folder)
        {
            return string.Format(@"PCI\VEN_{0}&DEV_{1}&SUBSYS_{2}{3}", Hex(Read(Folder + "/vendor")), Hex(Read(Folder + "/device")), Hex(Read(Folder + "/subsystem_device")), Hex(Read(Folder + "/subsystem_vendor")));
        }

        private static IEnumerable<string> Folders(string Path)
        {
            return Directory.Exists(Path) ? Directory.GetDirectories(Path).Concat(Directory.GetFiles(Path)).OrderBy(x => x) : Enumerable.Empty<string>();
        }

        private static IEnumerable<Dictionary<string, object>> Processes()
        {
            foreach (string dir in Folders("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
                string name = Read(dir + "/comm");
                if (name.Length > 0) yield return Row("ProcessId", (uint)pid, "Name", name);
            }
        }

        private static IEnumerable<Dictionary<string, object>> UsbDevices()
        {
            foreach (string dir in Folders("/sys/bus/usb/devices"))
            {
                string vid = Read(dir + "/idVendor");
                if (vid.Length == 0) continue;
                string serial = Read(dir + "/serial");
                string id = string.Format(@"USB\VID_{0}&PID_{1}\{2}", Hex(vid), Hex(Read(dir + "/idProduct")), serial.Length > 0 ? serial : Path.GetFileName(dir));
                yield return Row("PNPDeviceID", id, "DeviceID", id);
            }
        }

        internal static IEnumerable<Dictionary<string, object>> Instances(string Scope, string ClassName)
        {
            // The scope is not consulted, so every class here is answered in any namespace, while
            // WMI finds a class only in its own namespace.
            switch (ClassName.ToLowerInvariant())
            {
                case "win32_processor":
                    string model = File.ReadAllLines("/proc/cpuinfo").Where(x => x.StartsWith("model name")).Select(x => x.Substring(x.IndexOf(':') + 1).Trim()).FirstOrDefault() ?? "";
                    // This is one row for the whole machine with its total logical processor
                    // count, while Win32_Processor has one instance per processor socket.
                    return new[] { Row("Name", model, "NumberOfLogicalProcessors", (uint)Environment.ProcessorCount) };
                case "win32_computersystemproduct":
                    return new[] { Row("Name", Device("Model"), "IdentifyingNumber", Device("Serial"), "Vendor", Device("Manufacturer")) };
                case "win32_baseboard":
                    return new[] { Row("Product", Device("Board"), "SerialNumber", Device("Serial"), "Version", Device("PCB_Ver"), "Manufacturer", Device("Manufacturer")) };
                case "win32_operatingsystem":
                    uint lcid;
                    return new[] { Row("OSLanguage", uint.TryParse(Device("LCID"), out lcid) ? lcid : 1033u, "Version", Environment.OSVersion.Version.ToString(),
                        "InstallDate", ManagementDateTimeConverter.ToDmtfDateTime(Directory.GetCreationTime("/etc"))) };
                case "win32_videocontroller":
                    // Name is built from the PCI address, not from the adapter's model name that
                    // Win32_VideoController gives.
                    return Folders("/sys/bus/pci/devices").Where(x => Read(x + "/class").StartsWith("0x03")).Select(x => Row("Name", "Display adapter " + Path.GetFileName(x), "PNPDeviceID", PciID(x))).ToList();
                case "win32_networkadapter":
                    return Folders("/sys/class/net").Select(x =>
                    {
                        bool physical = Directory.Exists(x + "/device");
                        return Row("Name", Path.GetFileName(x), "MACAddress", Read(x + "/address").ToUpperInvariant(), "PhysicalAdapter", physical,
                            "PNPDeviceID", physical ? PciID(x + "/device") : @"ROOT\NET\" + Path.GetFileName(x).ToUpperInvariant());
                    }).ToList();
                case "msft_physicaldisk":
                    return Folders("/sys/block").Where(x => Directory.Exists(x + "/device"))
                        .Select(x => Row("Model", Read(x + "/device/model"), "MediaType", (ushort)(Read(x + "/queue/rotational") == "1" ? 3 : 4))).ToList();
                case "win32_usbcontrollerdevice":
                    // Only Dependent is filled; Win32_USBControllerDevice also carries the
                    // Antecedent controller.
                    return UsbDevices().Select(x => Row("Dependent", string.Format("\\\\{0}\\root\\cimv2:Win32_PnPEntity.DeviceID=\"{1}\"", Environment.MachineName, ((string)x["DeviceID"]).Replace("\\", "\\\\")))).ToList();
                case "systemrestore":
                    return RestorePoints().Select(x => Row("SequenceNumber", uint.Parse(x[0]), "CreationTime", x[1], "EventType", uint.Parse(x[2]),
                        "RestorePointType", uint.Parse(x[3]), "Description", x[4])).ToList();
                case "mssmbios_rawsmbiostables":
                    byte[] table, entry;
                    try
                    {
                        table = File.ReadAllBytes("/sys/firmware/dmi/tables/DMI");
                        entry = File.ReadAllBytes("/sys/firmware/dmi/tables/smbios_entry_point");
                    }
                    catch { return new Dictionary<string, object>[0]; }
                    bool v3 = entry.Length > 8 && entry[0] == '_' && entry[1] == 'S' && entry[4] == '3';
                    return new[] { Row("SmbiosMajorVersion", v3 ? entry[7] : entry[6], "SmbiosMinorVersion", v3 ? entry[8] : entry[7], "SMBiosData", table, "Size", (uint)table.Length) };
            }
            throw new ManagementException("Invalid class " + ClassName);
        }

        private static string Store
        {
            get { return Environment.GetEnvironmentVariable("PELRAVEL_RESTORE_STORE") ?? Path.Combine(Path.GetTempPath(), "pelravel-restore-points.txt"); }
        }

        private static List<string[]> RestorePoints()
        {
            return File.Exists(Store) ? File.ReadAllLines(Store).Where(x => x.Length > 0).Select(x => x.Split('\t')).ToList() : new List<string[]>();
        }

        /// <summary>SystemRestore's methods; ReturnValue 0 is success, as WMI answers.</summary>
        internal static Dictionary<string, object> InvokeStatic(string Scope, string ClassName, string MethodName, Dictionary<string, object> Input)
        {
            if (!ClassName.Equals("SystemRestore", StringComparison.OrdinalIgnoreCase)) throw new ManagementException("Invalid class " + ClassName);
            uint result = 0;
            lock (typeof(Provider))
            {
                switch (MethodName)
                {
                    case "CreateRestorePoint":
                        if (Protection(null) == 0) { result = 1058; break; } // ERROR_SERVICE_DISABLED
                        // Each call adds a point, without the once-a-day limit that Windows
                        // applies by default to created restore points.
                        uint next = RestorePoints().Select(x => uint.Parse(x[0])).DefaultIfEmpty(0u).Max() + 1;
                        File.AppendAllText(Store, string.Join("\t", next, ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now), Input["EventType"], Input["RestorePointType"],
                            Convert.ToString(Input["Description"]).Replace('\t', ' ').Replace('\n', ' ')) + "\n");
                        break;
                    case "Restore":
                        // The restore itself happens at the next start of Windows; here it is recorded.
                        if (RestorePoints().Any(x => x[0] == Convert.ToString(Input["SequenceNumber"]))) File.WriteAllText(Store + ".restore", Convert.ToString(Input["SequenceNumber"]));
                        else result = 13; // ERROR_INVALID_DATA
                        break;
                    case "Enable":
                        // The Drive argument that Enable and Disable take in WMI is ignored, since
                        // protection is one machine-wide value here.
                        Protection(1);
                        break;
                    case "Disable":
                        Protection(0);
                        break;
                    default:
                        throw new ManagementException("Invalid method " + ClassName + "." + MethodName);
                }
            }
            return Row("ReturnValue", result);
        }

        private const string ProtectionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";

        /// <summary>Records protection on (1) or off (0) when Value is given; answers the recorded value, -1 when none is.</summary>
        private static int Protection(int? Value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ProtectionKey))
            {
                if (Value == null) return Convert.ToInt32(key.GetValue("RPSessionInterval", -1));
                key.SetValue("RPSessionInterval", Value.Value, RegistryValueKind.DWord);
                // Written at once, for the service's reads from another process.
                key.Flush();
                return Value.Value;
            }
        }

        /// <summary>A poll that answers the events of the query that came about since the last poll.</summary>
        internal static Func<List<ManagementBaseObject>> EventSource(string Query)
        {
            if (Query.Contains("Win32_ProcessStartTrace") || Query.Contains("Win32_ProcessStopTrace"))
            {
                bool start = Query.Contains("Win32_ProcessStartTrace");
                Dictionary<uint, string> known = Processes().ToDictionary(x => (uint)x["ProcessId"], x => (string)x["Name"]);
                return () =>
                {
                    // Starts and stops come from comparing /proc snapshots a poll apart, so a
                    // process that starts and ends between polls is never reported, and
                    // ProcessName is the Linux comm name, at most 15 characters.
                    Dictionary<uint, string> now = Processes().ToDictionary(x => (uint)x["ProcessId"], x => (string)x["Name"]);
                    IEnumerable<KeyValuePair<uint, string>> changed = start ? now.Where(x => !known.ContainsKey(x.Key)) : known.Where(x => !now.ContainsKey(x.Key));
                    List<ManagementBaseObject> events = changed.Select(x => new ManagementBaseObject(start ? "Win32_ProcessStartTrace" : "Win32_ProcessStopTrace",
                        Row("ProcessName", x.Value, "ProcessID", x.Key))).ToList();
                    known = now;
                    return events;
                };
            }
            // A query that names neither process nor power events gets both creation and deletion
            // events, and its WHERE clause is not applied.
            string[] classes = Query.Contains("Win32_PowerManagementEvent") ? new[] { "Win32_PowerManagementEvent" } : new[] { "__InstanceCreationEvent", "__InstanceDeletionEvent" };
            return () =>
            {
                List<ManagementBaseObject> events = new List<ManagementBaseObject>();
                string folder = Environment.GetEnvironmentVariable("PELRAVEL_WMI_EVENTS");
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return events;
                foreach (string file in Directory.GetFiles(folder).OrderBy(x => x))
                {
                    Dictionary<string, string> pairs = ReadPairs(file);
                    string eventClass;
                    if (!pairs.TryGetValue("Class", out eventClass) || !classes.Contains(eventClass)) continue;
                    // Each event file is deleted once read, so when two watchers share a class
                    // only the one that polls first gets the event.
                    File.Delete(file);
                    if (eventClass == "Win32_PowerManagementEvent")
                        events.Add(new ManagementBaseObject(eventClass, Row("EventType", ushort.Parse(pairs["EventType"], CultureInfo.InvariantCulture))));
                    else
                        events.Add(new ManagementBaseObject(eventClass, Row("TargetInstance", new ManagementBaseObject("Win32_PnPEntity", Row("PNPDeviceID", pairs["PNPDeviceID"], "DeviceID", pairs["PNPDeviceID"])))));
                }
                return events;
            };
        }
    }
}
