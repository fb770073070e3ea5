/*
 * Shared enums for install state, scan and update categories, console control events and service
 * start modes, plus structs for component entries and native support lists. The support structs
 * carry marshaling attributes that pin strings to BSTR and numbers to 4-byte integers, so their
 * field order and types form the native contract.
 */
using System;
using System.ServiceProcess;
using System.Management;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace PELRAVEL.CentralServer
{
    public enum eInstallStatus
    {
        Not_Support             =   -1,
        Not_Install             =    1,
        /// <summary>
        /// Installed and Incompleted take 2 and 3 by implicit numbering after Not_Install's 1.
        /// </summary>
        Installed,
        Incompleted,
        Updatable               =    4
    }

    public enum Enum_ScanType
    {
        /// <summary>
        /// Later members count up from 1, so LED_FW is 6.
        /// </summary>
        MB_BIOS     = 1,
        VGA_BIOS,
        MB_DRV,
        PELRAVEL_UTL,
        OTHER_UTL,
        LED_FW     
    }

    public enum Enum_UpdateType
    {
        None        = 0,
        Utility     = 1,
        /// <summary>
        /// Utility_Optional through LED_FW take 2 to 6 by implicit numbering.
        /// </summary>
        Utility_Optional,
        Driver,
        VGA_BIOS,
        MB_BIOS,
        LED_FW
    }

    public enum Enum_UpdateStatus
    {
        None        = 0,
        NotNeed     = 1,
        CanUpdate   = 2,
        CanInstall  = 3,
        Install     = 4,
        DependentInstall = 5,
        ForceInstall = 6
    }

    public struct Struct_LoadComponent
    {
        public string ComponentName;
        public string DisplayStr;
        public int    Priority;
        public int    TypeID;
        public string WebPath;
    }

    public struct Struct_SupportItem
    {
        /// <summary>
        /// The enum travels as its 4-byte integer value, so renumbering Enum_ScanType changes what
        /// the native side receives.
        /// </summary>
        [MarshalAs(UnmanagedType.I4)]       public Enum_ScanType Type;
        [MarshalAs(UnmanagedType.I4)]       public int           iType;
        [MarshalAs(UnmanagedType.BStr)]     public string        Name;
        [MarshalAs(UnmanagedType.BStr)]     public string        LocalVersion;
        [MarshalAs(UnmanagedType.BStr)]     public string        OnlineVersion;
        [MarshalAs(UnmanagedType.BStr)]     public string        Size;
        [MarshalAs(UnmanagedType.BStr)]     public string        Description;
        [MarshalAs(UnmanagedType.BStr)]     public string        HardwareId;
        [MarshalAs(UnmanagedType.BStr)]     public string        URL_FileName;
        [MarshalAs(UnmanagedType.BStr)]     public string        URL_FilePath;
        [MarshalAs(UnmanagedType.BStr)]     public string        InstallPath;
        [MarshalAs(UnmanagedType.I4)]       public int           Installed;
        [MarshalAs(UnmanagedType.I4)]       public int           InstallReboot;
        [MarshalAs(UnmanagedType.I4)]       public int           ShowUI;
    }

    public enum CtrlTypes
    {
        CTRL_C_EVENT = 0,
        CTRL_BREAK_EVENT,
        CTRL_CLOSE_EVENT,
        /// <summary>
        /// Values match the Windows console control codes; 3 and 4 are unused, so LOGOFF is set to
        /// 5 and SHUTDOWN follows as 6.
        /// </summary>
        CTRL_LOGOFF_EVENT = 5,
        CTRL_SHUTDOWN_EVENT
    }

    public struct Struct_SupportList
    {
        /// <summary>
        /// Marshaled inline as exactly 50 item slots, with Counts sent after them as a separate
        /// 4-byte field.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 50)]
        public Struct_SupportItem[]      info;
        [MarshalAs(UnmanagedType.I4)]
        public int             Counts;
    }

    internal enum ServiceStartModeEx
    {
        /// <summary>
        /// The first three values match the Windows service start types; DelayedAutomatic uses 99,
        /// outside that set, so it can't collide with them.
        /// </summary>
        Automatic           = 2,            
        Manual              = 3,
        Disabled            = 4,
        DelayedAutomatic    = 99                //Windows Vista/7/8 and later only
    }
}
