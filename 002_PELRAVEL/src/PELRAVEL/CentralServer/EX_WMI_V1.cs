/*
 * Runs WMI queries through System.Management and flattens each result object into dictionaries of
 * property values and CIM types, numbered by their position in the result. The query methods
 * differ only in the namespace they search: root\WMI, root\CIMV2, a namespace below root\CIMV2, or
 * one below root. Two more methods read the raw SMBIOS tables from MSSmBios_RawSMBiosTables; one
 * of them copies the table into an unmanaged buffer that the caller then owns. GetOwner calls a
 * WMI method on the first object a query returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;

namespace PELRAVEL.CentralServer
{
    /// <summary>
    /// One WMI result object. GroupID is its zero-based position in the result, DictData maps each
    /// property name to its value (null when unset), and DictType maps the same name to its CIM
    /// type.
    /// </summary>
    public struct Struct_WMIData
    {
        public int GroupID { get; set; }
        public Dictionary<string, object> DictData { get; set; }
        public Dictionary<string, CimType> DictType { get; set; }
    }

    /// <summary>
    /// SMBIOS version plus the raw table. RAWData is either IntPtr.Zero or a buffer from
    /// Marshal.AllocHGlobal holding DataLen bytes. The caller must free a non-zero pointer with
    /// Marshal.FreeHGlobal.
    /// </summary>
    public struct Struct_RAWBIOSData
    {
        public byte MajorVer { get; set; }
        public byte MinorVer { get; set; }
        public IntPtr RAWData { get; set; }
        public uint DataLen { get; set; }
    }

    public static class EX_WMI_V1
    {
        /// <summary>
        /// Runs the query in root\WMI. An empty or whitespace query returns an empty list without
        /// contacting WMI. Errors such as an invalid query are not caught and reach the caller
        /// while the results are enumerated.
        /// </summary>
        public static List<Struct_WMIData> QueryWMI(string QuerySyntax)
        {
            List<Struct_WMIData> RtnData = new List<Struct_WMIData>();
            if (!string.IsNullOrWhiteSpace(QuerySyntax))
            {
                Struct_WMIData TempData;
                int TempGroup = 0;
                using (ManagementObjectSearcher searcher_temp = new ManagementObjectSearcher(@"root\WMI", QuerySyntax))
                {
                    foreach (ManagementObject data in searcher_temp.Get())
                    {
                        TempData = new Struct_WMIData();
                        TempData.GroupID = TempGroup;
                        TempData.DictData = new Dictionary<string, object>();
                        TempData.DictType = new Dictionary<string, CimType>();
                        foreach (PropertyData item in data.Properties)
                        {
                            // Property names are unique within one object, so these Add calls do
                            // not meet duplicate keys.
                            TempData.DictData.Add(item.Name, item.Value);
                            TempData.DictType.Add(item.Name, item.Type);
                        }
                        RtnData.Add(TempData);
                        // The counter goes up once per object, so the first result has GroupID 0
                        // and the second has 1.
                        TempGroup++;
                    }
                }
            }
            return RtnData;
        }

        /// <summary>
        /// Same as QueryWMI, but runs in root\CIMV2.
        /// </summary>
        public static List<Struct_WMIData> QueryCIMV2(string QuerySyntax)
        {
            List<Struct_WMIData> RtnData = new List<Struct_WMIData>();
            if (!string.IsNullOrWhiteSpace(QuerySyntax))
            {
                Struct_WMIData TempData;
                int TempGroup = 0;

                using (ManagementObjectSearcher searcher_temp = new ManagementObjectSearcher(@"root\CIMV2", QuerySyntax))
                {
                    foreach (ManagementObject data in searcher_temp.Get())
                    {
                        TempData = new Struct_WMIData();
                        TempData.GroupID = TempGroup;
                        TempData.DictData = new Dictionary<string, object>();
                        TempData.DictType = new Dictionary<string, CimType>();
                        foreach (PropertyData item in data.Properties)
                        {
                            TempData.DictData.Add(item.Name, item.Value);
                            TempData.DictType.Add(item.Name, item.Type);
                        }
                        RtnData.Add(TempData);
                        TempGroup++;
                    }
                }
            }
            return RtnData;
        }

        /// <summary>
        /// Appends ExternalPath below root\CIMV2\, so "Sub" searches root\CIMV2\Sub. Only the query
        /// is checked for emptiness, not the path.
        /// </summary>
        public static List<Struct_WMIData> QueryCIMV2(string ExternalPath, string QuerySyntax)
        {
            List<Struct_WMIData> RtnData = new List<Struct_WMIData>();
            if (!string.IsNullOrWhiteSpace(QuerySyntax))
            {
                Struct_WMIData TempData;
                int TempGroup = 0;

                using (ManagementObjectSearcher searcher_temp = new ManagementObjectSearcher(@"root\CIMV2\" + ExternalPath, QuerySyntax))
                {
                    foreach (ManagementObject data in searcher_temp.Get())
                    {
                        TempData = new Struct_WMIData();
                        TempData.GroupID = TempGroup;
                        TempData.DictData = new Dictionary<string, object>();
                        TempData.DictType = new Dictionary<string, CimType>();
                        foreach (PropertyData item in data.Properties)
                        {
                            TempData.DictData.Add(item.Name, item.Value);
                            TempData.DictType.Add(item.Name, item.Type);
                        }
                        RtnData.Add(TempData);
                        TempGroup++;
                    }
                }
            }
            return RtnData;
        }

        /// <summary>
        /// Appends ExternalPath below root\, so "StandardCimv2" searches root\StandardCimv2.
        /// </summary>
        public static List<Struct_WMIData> QueryExternal(string ExternalPath, string QuerySyntax)
        {
            List<Struct_WMIData> RtnData = new List<Struct_WMIData>();
            if (!string.IsNullOrWhiteSpace(QuerySyntax))
            {
                Struct_WMIData TempData;
                int TempGroup = 0;

                using (ManagementObjectSearcher searcher_temp = new ManagementObjectSearcher(@"root\" + ExternalPath, QuerySyntax))
                {
                    foreach (ManagementObject data in searcher_temp.Get())
                    {
                        TempData = new Struct_WMIData();
                        TempData.GroupID = TempGroup;
                        TempData.DictData = new Dictionary<string, object>();
                        TempData.DictType = new Dictionary<string, CimType>();
                        foreach (PropertyData item in data.Properties)
                        {
                            TempData.DictData.Add(item.Name, item.Value);
                            TempData.DictType.Add(item.Name, item.Type);
                        }
                        RtnData.Add(TempData);
                        TempGroup++;
                    }
                }
            }
            return RtnData;
        }

        /// <summary>
        /// Reads the version, size and table from the first instance only. It returns false only
        /// when an exception occurs. It returns true with RAWData still IntPtr.Zero when there is
        /// no instance, the size is 0 or the table is missing.
        /// </summary>
        public static bool QueryRAWBIOSData(out Struct_RAWBIOSData RAWBIOSData)
        {
            RAWBIOSData = new Struct_RAWBIOSData();
            RAWBIOSData.RAWData = IntPtr.Zero;
            try
            {
                byte[] SMBiosData = null;
                using (ManagementObjectSearcher searcher_temp = new ManagementObjectSearcher(@"root\WMI", @"SELECT SmbiosMajorVersion, SmbiosMinorVersion, SMBiosData, Size FROM MSSmBios_RawSMBiosTables"))
                {
                    foreach (ManagementObject data in searcher_temp.Get())
                    {
                        foreach (PropertyData item in data.Properties)
                        {
                            switch (item.Name)
                            {
                                case "SmbiosMajorVersion": RAWBIOSData.MajorVer = Convert.ToByte(item.Value); break;
                                case "SmbiosMinorVersion": RAWBIOSData.MinorVer = Convert.ToByte(item.Value); break;
                                case "SMBiosData" : SMBiosData = (byte[])item.Value; break;
                                case "Size": RAWBIOSData.DataLen = Convert.ToUInt32(item.Value); break; 
                            }
                        }
                        if (RAWBIOSData.DataLen > 0 && SMBiosData != null)
                        {
                            // DataLen bytes are copied, so the table array must be at least that
                            // long; otherwise Marshal.Copy throws and the method returns false.
                            RAWBIOSData.RAWData = Marshal.AllocHGlobal((int)RAWBIOSData.DataLen);
                            Marshal.Copy(SMBiosData, 0, RAWBIOSData.RAWData, (int)RAWBIOSData.DataLen);
                        }
                        // Stops after the first instance.
                        break;
                    }
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the SMBiosData array of the last instance enumerated. It returns null when there
        /// is no instance or anything fails.
        /// </summary>
        public static byte[] QueryBIOSData()
        {
            byte[] SMBiosData = null;
            try
            {

                using (ManagementObjectSearcher searcher_temp = new ManagementObjectSearcher(@"root\WMI", @"SELECT SMBiosData FROM MSSmBios_RawSMBiosTables"))
                {
                    foreach (ManagementObject data in searcher_temp.Get())
                    {
                        foreach (PropertyData item in data.Properties)
                        {
                            switch (item.Name)
                            {
                                case "SMBiosData": SMBiosData = (byte[])item.Value; break;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return SMBiosData;
        }

        /// <summary>
        /// Runs "SELECT * FROM {ClassName} WHERE {Filter}" in root\CIMV2 and calls GetOwner on the
        /// first match; for example, ClassName "Win32_Process" with Filter "ProcessId = 1234". It
        /// returns an empty string when nothing matches, the call reports failure or anything
        /// throws.
        /// </summary>
        public static string GetOwner(string ClassName, string Filter)
        {

            try
            {
                using (ManagementObjectSearcher wmiData = new ManagementObjectSearcher(@"root\CIMV2", @"SELECT * FROM " + ClassName + " WHERE " + Filter))
                using (ManagementObjectCollection wmiResults = wmiData.Get())
                {
                    ManagementObject wmiObject = wmiResults.OfType<ManagementObject>().FirstOrDefault();
                    if (wmiObject != null)
                    {
                        object[] ownerInfo = new string[2];
                        // The method fills the two-element argument array with the user name and
                        // then the domain. A return value of 0 means success.
                        int ack = Convert.ToInt32(wmiObject.InvokeMethod("GetOwner", ownerInfo));
                        if (ack == 0)
                        {
                            return string.Join(@"\", ownerInfo.Reverse().ToArray());
                        }
                    }
                }
            }
            catch
            {
            }

            return "";
        }
}
}
