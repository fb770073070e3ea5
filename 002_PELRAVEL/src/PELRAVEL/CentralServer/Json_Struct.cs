/*
 * Defines the data contracts for online update and support configuration. Define_OnlineData and
 * Define_BaseData are the roots; they bundle API definitions, FAQ entries, platform rules, update
 * files, uninstall entries, store links, update types, packages and cloud settings. Each
 * DataMember name is the key in the serialized data, and it can differ from the C# property name.
 * Define_Package and Define_Package_NB also turn dotted version strings into four-element int
 * arrays whenever a version property is set, so versions can be compared part by part. Members
 * without DataMember hold state that is set only at run time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CS_CommonAPI;

namespace PELRAVEL.CentralServer
{
    /// <summary>
    /// With no Name given, the contract takes the class name.
    /// </summary>
    [DataContract]
    public class WebBaseUrl
    {
        [DataMember(Name = "ModifiedDate")]
        public string ModifiedDate
        {
            get;
            set;
        }

        [DataMember(Name = "DefineVer")]
        public string DefineVer
        {
            get;
            set;
        }

        [DataMember(Name = "PreInstallVer")]
        public string PreInstallVer
        {
            get;
            set;
        }

        /// <summary>
        /// Serialized under the key UrlContent but exposed as List_UrlContent. Each entry pairs a
        /// Mode number with a WebUrl.
        /// </summary>
        [DataMember(Name = "UrlContent")]
        public List<UrlContent> List_UrlContent
        {
            get;
            set;
        }

        [DataContract(Name = "UrlContent")]
        public class UrlContent
        {
            [DataMember(Name = "Mode")]
            public int Mode
            {
                get;
                set;
            }

            [DataMember(Name = "WebUrl")]
            public string WebUrl
            {
                get;
                set;
            }
        }
    }

    /// <summary>
    /// One entry of the Define_ID list in Define_OnlineData. Define_ID_v2 has the same shape except
    /// that ID and Level are lists.
    /// </summary>
    [DataContract]
    public class Define_ID
    {
        [DataMember(Name = "Name")]
        public string Name
        {
            get;
            set;
        }

        [DataMember(Name = "DisplayStr")]
        public string[] DisplayStr
        {
            get;
            set;
        }

        [DataMember(Name = "TypeID")]
        public int TypeID
        {
            get;
            set;
        }

        [DataMember(Name = "WebPath")]
        public string WebPath
        {
            get;
            set;
        }

        [DataMember(Name = "ID")]
        public int ID
        {
            get;
            set;
        }

        [DataMember(Name = "Level")]
        public int Level
        {
            get;
            set;
        }

        [DataMember(Name = "Permission")]
        public int Permission
        {
            get;
            set;
        }

        /// <summary>
        /// The serialized key contains a space, so it cannot match a property name and has to be
        /// mapped here.
        /// </summary>
        [DataMember(Name = "UI Platform")]
        public uint UI_Platform
        {
            get;
            set;
        }

        [DataMember(Name = "Priority")]
        public int Priority
        {
            get;
            set;
        }
    }

    /// <summary>
    /// An FAQ entry described by four strings: Type, MKT, ProductName and Model.
    /// </summary>
    [DataContract]
    public class Define_FAQ
    {
        [DataMember(Name = "Type")]
        public string Type
        {
            get;
            set;
        }

        [DataMember(Name = "MKT")]
        public string MKT
        {
            get;
            set;
        }

        [DataMember(Name = "ProductName")]
        public string ProductName
        {
            get;
            set;
        }

        [DataMember(Name = "Model")]
        public string Model
        {
            get;
            set;
        }
    }

    /// <summary>
    /// A file to update: its name, a CRC string, and its local and web locations.
    /// </summary>
    [DataContract]
    public class Define_UpdateDat
    {
        [DataMember(Name = "File")]
        public string File
        {
            get;
            set;
        }

        [DataMember(Name = "CRC")]
        public string CRC
        {
            get;
            set;
        }

        [DataMember(Name = "LocalPath")]
        public string LocalPath
        {
            get;
            set;
        }

        [DataMember(Name = "WebPath")]
        public string WebPath
        {
            get;
            set;
        }
    }

    /// <summary>
    /// An application to remove, given by component, file, parameter string and iType.
    /// </summary>
    [DataContract]
    public class Define_UninstallApp
    {
        [DataMember(Name = "Component")]
        public string Component
        {
            get;
            set;
        }

        [DataMember(Name = "File")]
        public string File
        {
            get;
            set;
        }

        [DataMember(Name = "Parameter")]
        public string Parameter
        {
            get;
            set;
        }

        [DataMember(Name = "iType")]
        public int iType
        {
            get;
            set;
        }
    }

    /// <summary>
    /// A store link. DeviceID holds the device ID strings listed for the entry.
    /// </summary>
    [DataContract]
    public class Define_Store
    {
        [DataMember(Name = "iType")]
        public int iType
        {
            get;
            set;
        }

        [DataMember(Name = "DisplayStr")]
        public string DisplayStr
        {
            get;
            set;
        }

        [DataMember(Name = "Url")]
        public string Url
        {
            get;
            set;
        }

        [DataMember(Name = "Description")]
        public string Description
        {
            get;
            set;
        }

        [DataMember(Name = "DeviceID")]
        public List<string> DeviceID
        {
            get;
            set;
        }
    }

    [DataContract]
    public class Define_LU_Type
    {
        [DataMember(Name = "TypeID")]
        public int TypeID
        {
            get;
            set;
        }

        [DataMember(Name = "TypeName")]
        public string TypeName
        {
            get;
            set;
        }

        [DataMember(Name = "Level")]
        public int Level
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Support rules attached to a package through Define_Package.Support. They hold allow and deny
    /// lists for platform, language ID, device type and device ID. DeviceID and DenyDeviceID are
    /// arrays of arrays, so each outer element carries its own list of IDs.
    /// </summary>
    [DataContract]
    public class SupportContent
    {
        /// <summary>
        /// OnlyIntel and DenyNB are unsigned numbers, not bools, so the serialized data carries
        /// numbers for them.
        /// </summary>
        [DataMember(Name = "OnlyIntel")]
        public uint OnlyIntel
        {
            get;
            set;
        }

        [DataMember(Name = "DenyNB")]
        public uint DenyNB
        {
            get;
            set;
        }

        [DataMember(Name = "Platform")]
        public string Platform
        {
            get;
            set;
        }

        [DataMember(Name = "Allow")]
        public string[] Allow
        {
            get;
            set;
        }

        [DataMember(Name = "Deny")]
        public string[] Deny
        {
            get;
            set;
        }

        [DataMember(Name = "AllowLangID")]
        public uint[] AllowLangID
        {
            get;
            set;
        }

        [DataMember(Name = "DenyLangID")]
        public uint[] DenyLangID
        {
            get;
            set;
        }

        [DataMember(Name = "DeviceType")]
        public string[] DeviceType
        {
            get;
            set;
        }

        [DataMember(Name = "DeviceID")]
        public string[][] DeviceID
        {
            get;
            set;
        }

        [DataMember(Name = "DenyDeviceType")]
        public string[] DenyDeviceType
        {
            get;
            set;
        }

        [DataMember(Name = "DenyDeviceID")]
        public string[][] DenyDeviceID
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Describes one installable package. UpdateType, the Array_ version members, IsSupport,
    /// Installed, UpdateStatus and Priority have no DataMember, so they are not part of the
    /// contract and hold only values set at run time.
    /// </summary>
    [DataContract]
    public class Define_Package
    {
        public Enum_UpdateType UpdateType;

        [DataMember(Name = "Modify")]
        public string Modify
        {
            get;
            set;
        }

        [DataMember(Name = "Component")]
        public string Component
        {
            get;
            set;
        }

        [DataMember(Name = "DisplayStr")]
        public string DisplayStr
        {
            get;
            set;
        }

        [DataMember(Name = "TypeID")]
        public int TypeID
        {
            get;
            set;
        }

        [DataMember(Name = "TypeName")]
        public string TypeName
        {
            get;
            set;
        }

        [DataMember(Name = "Level")]
        public int Level
        {
            get;
            set;
        }

        [DataMember(Name = "File")]
        public string File
        {
            get;
            set;
        }

        [DataMember(Name = "CRC")]
        public string CRC
        {
            get;
            set;
        }

        [DataMember(Name = "Parameter")]
        public string Parameter
        {
            get;
            set;
        }

        /// <summary>
        /// Written by the OnlineVer setter. Assigning it directly does not change OnlineVer.
        /// </summary>
        public int[] Array_OnlineVer
        {
            get;
            set;
        }

        /// <summary>
        /// Keeps the raw string even when parsing fails.
        /// </summary>
        string _OnlineVer = "";

        /// <summary>
        /// Setting this also rebuilds Array_OnlineVer by splitting on dots and converting each
        /// part, filling from index 0. For example, "10.2.3" gives [10, 2, 3, 0], and null or empty
        /// leaves all four zero. A non-numeric part, or more than four parts, throws inside the try
        /// and resets the array, so "1.2.x" ends as [0, 0, 0, 0], not [1, 2, 0, 0].
        /// </summary>
        [DataMember(Name = "OnlineVer")]
        public string OnlineVer
        {
            set
            {
                _OnlineVer = value;

                // A new array each time, so parts from an earlier, longer version never remain.
                Array_OnlineVer = new int[4];

                if (string.IsNullOrEmpty(value))
                    return;

                try
                {
                    var t = value.Split('.');

                    for (int i = 0; i < t.Length; i++)
                    {
                        Array_OnlineVer[i] = Convert.ToInt32(t[i]);
                    }
                }
                catch
                {
                    // Replaced, because parts converted before the failure were already written.
                    Array_OnlineVer = new int[4];
                }
            }

            get
            {
                return _OnlineVer;
            }
        }

        public int[] Array_LocalVer
        {
            get;
            set;
        }

        string _LocalVer = "";

        /// <summary>
        /// Parses into Array_LocalVer the same way OnlineVer parses. Null or empty also sets
        /// UpdateStatus to CanInstall; a non-empty value leaves UpdateStatus as it was.
        /// </summary>
        [DataMember(Name = "LocalVer")]
        public string LocalVer
        {
            set
            {
                _LocalVer = value;

                Array_LocalVer = new int[4];

                if (string.IsNullOrEmpty(value))
                {
                    // An empty local version marks the package as installable before the method
                    // returns.
                    UpdateStatus = Enum_UpdateStatus.CanInstall;
                    return;
                }

                try
                {
                    var t = value.Split('.');

                    for (int i = 0; i < t.Length; i++)
                    {
                        Array_LocalVer[i] = Convert.ToInt32(t[i]);
                    }
                }
                catch
                {
                    Array_LocalVer = new int[4];
                }
            }

            get
            {
                return _LocalVer;
            }
        }

        public int[] Array_UpdateMinVer
        {
            get;
            set;
        }

        string _UpdateMinVer = "";

        /// <summary>
        /// The key in the data is exactly UpdateMminVer. Changing this DataMember name would stop
        /// existing data from filling the member.
        /// </summary>
        [DataMember(Name = "UpdateMminVer")]
        public string UpdateMinVer
        {
            // Splits on dots into Array_UpdateMinVer, for example "2.0" gives [2, 0, 0, 0].
            set
            {
                _UpdateMinVer = value;

                Array_UpdateMinVer = new int[4];

                if (string.IsNullOrEmpty(value))
                    return;

                try
                {
                    var t = value.Split('.');

                    for (int i = 0; i < t.Length; i++)
                    {
                        Array_UpdateMinVer[i] = Convert.ToInt32(t[i]);
                    }
                }
                catch
                {
                    Array_UpdateMinVer = new int[4];
                }
            }

            get
            {
                return _UpdateMinVer;
            }
        }

        [DataMember(Name = "Size")]
        public long Size
        {
            get;
            set;
        }

        [DataMember(Name = "Device")]
        public int Device
        {
            get;
            set;
        }

        [DataMember(Name = "WebPath")]
        public string WebPath
        {
            get;
            set;
        }

        [DataMember(Name = "LocalPath")]
        public string LocalPath
        {
            get;
            set;
        }

        [DataMember(Name = "Description")]
        public string Description
        {
            get;
            set;
        }

        [DataMember(Name = "TimeOut")]
        public int TimeOut
        {
            get;
            set;
        }

        public bool IsSupport
        {
            get;
            set;
        }

        [DataMember(Name = "HardwareId")]
        public string HardwareId
        {
            get;
            set;
        }

        public int Installed
        {
            get;
            set;
        }

        [DataMember(Name = "InstallReboot")]
        public int InstallReboot
        {
            get;
            set;
        }

        [DataMember(Name = "ShowUI")]
        public int ShowUI
        {
            get;
            set;
        }

        public Enum_UpdateStatus UpdateStatus
        {
            get;
            set;
        }

        /// <summary>
        /// Stays null when the data has no Support key.
        /// </summary>
        [DataMember(Name = "Support")]
        public SupportContent Support
        {
            get;
            set;
        }

        public int Priority
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Cloud sync settings. The keys AllowLangID, DenyLangID, FilterFormat1 and FilterFormat2 are
    /// exposed under List_ names.
    /// </summary>
    [DataContract]
    public class CloudSetting
    {
        [DataMember(Name = "AllowLangID")]
        public List<uint> List_AllowLangID
        {
            get;
            set;
        }

        [DataMember(Name = "DenyLangID")]
        public List<uint> List_DenyLangID
        {
            get;
            set;
        }

        [DataMember(Name = "SyncMode")]
        public int SyncMode
        {
            get;
            set;
        }

        [DataMember(Name = "SyncCycle")]
        public int SyncCycle
        {
            get;
            set;
        }

        [DataMember(Name = "FilterFormat1")]
        public List<string> List_FilterFormat1
        {
            get;
            set;
        }

        [DataMember(Name = "FilterFormat2")]
        public List<string> List_FilterFormat2
        {
            get;
            set;
        }

        [DataMember(Name = "Cloud_URL")]
        public string Cloud_URL
        {
            get;
            set;
        }

        [DataMember(Name = "Cloud_ID")]
        public string Cloud_ID
        {
            get;
            set;
        }
    }

    [DataContract]
    public class PlatformRules
    {
        /// <summary>
        /// Kept as a plain long, so deserialization does no date parsing.
        /// </summary>
        [DataMember(Name = "Date")]
        public long Date
        {
            get;
            set;
        }

        [DataMember(Name = "Data")]
        public List<string> Data
        {
            get;
            set;
        }

        [DataMember(Name = "IsCase")]
        public List<uint> IsCase
        {
            get;
            set;
        }

        [DataMember(Name = "DefaultType")]
        public uint DefaultType
        {
            get;
            set;
        }

        [DataMember(Name = "TargetType")]
        public List<uint> TargetType
        {
            get;
            set;
        }

        [DataMember(Name = "TargetCPU")]
        public List<uint> TargetCPU
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Root of the full online data. List_Common_SDK and List_Package both hold Define_Package but
    /// are read from the different keys Define_Common and Define_Package. Permission has no
    /// DataMember, so it is set at run time rather than read from the data.
    /// </summary>
    [DataContract]
    public class Define_OnlineData
    {
        [DataMember(Name = "Define_ID")]
        public List<Define_ID> List_API
        {
            get;
            set;
        }

        [DataMember(Name = "Define_FAQ")]
        public List<Define_FAQ> List_FAQ
        {
            get;
            set;
        }

        [DataMember(Name = "Define_PlatformRules")]
        public PlatformRules PlatformRules
        {
            get;
            set;
        }

        [DataMember(Name = "Define_UpdateDat")]
        public List<Define_UpdateDat> List_UpdateDat
        {
            get;
            set;
        }

        [DataMember(Name = "Define_UninstallApp")]
        public List<Define_UninstallApp> List_UninstallApp
        {
            get;
            set;
        }

        [DataMember(Name = "Define_Store")]
        public List<Define_Store> List_Store
        {
            get;
            set;
        }

        [DataMember(Name = "Define_LU_Type")]
        public List<Define_LU_Type> List_LU_Type
        {
            get;
            set;
        }

        [DataMember(Name = "Define_Common")]
        public List<Define_Package> List_Common_SDK
        {
            get;
            set;
        }

        [DataMember(Name = "Define_Package")]
        public List<Define_Package> List_Package
        {
            get;
            set;
        }

        public int Permission
        {
            get;
            set;
        }

        [DataMember(Name = "Define_CloudSetting")]
        public CloudSetting CloudSetting
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Uses the same keys as Define_OnlineData, but its Define_ID key maps to Define_ID_v2. The
    /// same data therefore needs list-valued ID and Level here and single numbers there.
    /// </summary>
    [DataContract]
    public class Define_BaseData
    {
        [DataMember(Name = "Define_ID")]
        public List<Define_ID_v2> List_API
        {
            get;
            set;
        }

        [DataMember(Name = "Define_PlatformRules")]
        public PlatformRules PlatformRules
        {
            get;
            set;
        }

        [DataMember(Name = "Define_UninstallApp")]
        public List<Define_UninstallApp> List_UninstallApp
        {
            get;
            set;
        }

        [DataMember(Name = "Define_Store")]
        public List<Define_Store> List_Store
        {
            get;
            set;
        }

        [DataMember(Name = "Define_LU_Type")]
        public List<Define_LU_Type> List_LU_Type
        {
            get;
            set;
        }

        [DataMember(Name = "Define_CloudSetting")]
        public CloudSetting CloudSetting
        {
            get;
            set;
        }
    }

    [DataContract]
    public class Define_ID_v2
    {
        [DataMember(Name = "Name")]
        public string Name
        {
            get;
            set;
        }

        [DataMember(Name = "DisplayStr")]
        public string[] DisplayStr
        {
            get;
            set;
        }

        [DataMember(Name = "TypeID")]
        public int TypeID
        {
            get;
            set;
        }

        [DataMember(Name = "WebPath")]
        public string WebPath
        {
            get;
            set;
        }

        /// <summary>
        /// A list here, where Define_ID has a single int.
        /// </summary>
        [DataMember(Name = "ID")]
        public List<int> ID
        {
            get;
            set;
        }

        [DataMember(Name = "Level")]
        public List<int> Level
        {
            get;
            set;
        }

        [DataMember(Name = "Permission")]
        public int Permission
        {
            get;
            set;
        }

        [DataMember(Name = "UI Platform")]
        public uint UI_Platform
        {
            get;
            set;
        }

        [DataMember(Name = "Priority")]
        public int Priority
        {
            get;
            set;
        }
    }

    /// <summary>
    /// A package record with fewer members than Define_Package. It parses OnlineVer and LocalVer
    /// into four-part arrays the same way, but its LocalVer setter sets no status.
    /// </summary>
    [DataContract]
    public class Define_Package_NB
    {
        [DataMember(Name = "Component")]
        public string Component
        {
            get;
            set;
        }

        [DataMember(Name = "DisplayStr")]
        public string DisplayStr
        {
            get;
            set;
        }

        [DataMember(Name = "File")]
        public string File
        {
            get;
            set;
        }

        [DataMember(Name = "CRC")]
        public string CRC
        {
            get;
            set;
        }

        [DataMember(Name = "Parameter")]
        public string Parameter
        {
            get;
            set;
        }

        public int[] Array_OnlineVer
        {
            get;
            set;
        }

        string _OnlineVer = "";

        [DataMember(Name = "OnlineVer")]
        public string OnlineVer
        {
            set
            {
                _OnlineVer = value;

                // Rebuilt on every set, so an empty value clears the earlier parts to zero.
                Array_OnlineVer = new int[4];

                if (string.IsNullOrEmpty(value))
                    return;

                try
                {
                    var t = value.Split('.');

                    for (int i = 0; i < t.Length; i++)
                    {
                        Array_OnlineVer[i] = Convert.ToInt32(t[i]);
                    }
                }
                catch
                {
                    Array_OnlineVer = new int[4];
                }
            }

            get
            {
                return _OnlineVer;
            }
        }

        public int[] Array_LocalVer
        {
            get;
            set;
        }

        string _LocalVer = "";

        /// <summary>
        /// Holds -1 until something assigns it.
        /// </summary>
        [DataMember(Name = "InstallStatus")]
        public int InstallStatus
        {
            get;
            set;
        } = -1;

        /// <summary>
        /// Same split as OnlineVer: "3.1" gives [3, 1, 0, 0] in Array_LocalVer, and a failed
        /// conversion or more than four parts gives all zeros.
        /// </summary>
        [DataMember(Name = "LocalVer")]
        public string LocalVer
        {
            set
            {
                _LocalVer = value;

                Array_LocalVer = new int[4];

                if (string.IsNullOrEmpty(value))
                    return;

                try
                {
                    var t = value.Split('.');

                    for (int i = 0; i < t.Length; i++)
                    {
                        Array_LocalVer[i] = Convert.ToInt32(t[i]);
                    }
                }
                catch
                {
                    Array_LocalVer = new int[4];
                }
            }

            get
            {
                return _LocalVer;
            }
        }

        [DataMember(Name = "Size")]
        public long Size
        {
            get;
            set;
        }

        [DataMember(Name = "WebPath")]
        public string WebPath
        {
            get;
            set;
        }

        [DataMember(Name = "Description")]
        public string Description
        {
            get;
            set;
        }

        [DataMember(Name = "InstallReboot")]
        public int InstallReboot
        {
            get;
            set;
        }
    }
}
