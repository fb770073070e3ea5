/*
 * The contract between the host and the plug-ins it loads, and the data that crosses it: the
 * platform record that the native kernel library fills, the command request, the loaded plug-in
 * record and the status event that the UI polls.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace CS_CommonAPI
{
    /// <summary>Reply of the host's command server to one request.</summary>
    public delegate byte[] DataResponse(Struct_RequestData RequestData);
    /// <summary>Call from a plug-in back to the host ("Kernel") or to another plug-in by name.</summary>
    public delegate byte[] CommandHandler(string ComponentName, byte[] CommandData);

    public interface IPlugin_SDK
    {
        void ComponentID(int ID);
        string ComponentName();
        string[] DisplayName();
        int MainEntry();
        void Release();
        void Transfer_StructData(Struct_PlatformInfo PlatformInfo);
        byte[] Transfer_Command(byte[] SourceData);
        void Transfer_ToAPI(CommandHandler FeedBackHandler);
        void USB_Event_Arrived(USBEventType EventType, string DeviceID);
        void Power_Event_Arrived(PowerEventType EventType);
        void ProcessChange_Event_Arrived(string Type, string Process_Name, int Process_ID);
    }

    /// <summary>
    /// A WPF page plug-in of the product's UI program. Only that program touches this contract, so
    /// the host and the API plug-ins never load WPF through it.
    /// </summary>
    public interface IPlugin_UI
    {
        void ComponentID(int ID);
        string ComponentName();
        string[] FeatureName();
        string[] DisplayName();
        int MainEntry();
        void MapToContent(string DisplayName, System.Windows.Controls.Grid Grid_Content);
        void Release();
        void Transfer_StructData(Struct_PlatformInfo PlatformInfo);
        byte[] Transfer_Command(byte[] SourceData);
        void Transfer_ToUI(CommandHandler FeedBackHandler);
        void Execute_Command(EventHandler FeedBackHandler);
    }

    public struct Struct_RequestData
    {
        public int ID;
        public byte[] Data;
    }

    /// <summary>A loaded plug-in. Only the data members go out as JSON.</summary>
    [DataContract]
    public class Struct_IPlugin_SDK
    {
        [DataMember] public string ComponentName;
        [DataMember] public int ID;
        [DataMember] public int Level;
        [DataMember] public int Permission;
        [DataMember] public int Type;
        [DataMember] public int Initialized;
        public Assembly _Assembly;
        public IPlugin_SDK _IPlugin;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct Struct_CPU_Information
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Processor;
        public int CoreAndThread;
    }

    /// <summary>
    /// Platform record shared by the host and its plug-ins. GetPlatformInfo of the native kernel
    /// library fills it by reference, so every string is a fixed UTF-16 buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct Struct_PlatformInfo
    {
        public uint Platform_Type;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Platform_Manufacturer;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Model;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string MKT;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string SN;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string PCB_Ver;
        public uint OS_LCID;
        public uint UI_Platform;
        [MarshalAs(UnmanagedType.Bool)] public bool Is64Bit;
        [MarshalAs(UnmanagedType.Bool)] public bool IsIntel;
        [MarshalAs(UnmanagedType.Bool)] public bool IsPrestige;
        [MarshalAs(UnmanagedType.Bool)] public bool IsTMode;
        public Struct_CPU_Information CPU_Information;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Path_DC_Root;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Path_DC_Data;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Path_DC_Download;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Path_DC_Log;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Path_ProgramData;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Path_Reg_Root;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string WebSiteTargetUrl;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string WebDataTargetUrl;
    }

    /// <summary>Startup and job progress: two IDs and rows of text.</summary>
    [DataContract]
    public class EventStatus
    {
        [DataMember] public int ID_1;
        [DataMember] public int ID_2;
        [DataMember] public string[][] Content;
    }

    /// <summary>One package of a live update, as the UI hands it in and the update flow marks it.</summary>
    [DataContract]
    public class InstallData
    {
        [DataMember] public string Component;
        [DataMember] public string DisplayStr;
        [DataMember] public string FileName;
        [DataMember] public string WebPath;
        [DataMember] public string Parameter;
        [DataMember] public string CRC;
        [DataMember] public long Size;
        [DataMember] public int iType;
        [DataMember] public int InstallReboot;
        [DataMember] public int IsProcessed;
    }

    /// <summary>Platform type that the kernel library reports (PlatformInfo.Platform_Type): 1 notebook, 2 board, 3 all-in-one.</summary>
    public enum Enum_Platform
    {
        Non_Support = 0,
        NB = 1,
        AION = 3,
        NBR7 = 4,
        NBR8 = 5,
        ONEG2 = 6,
        X5ACR = 7,
        SKIKER = 8
    }

    /// <summary>UI platform of a plug-in (PlatformInfo.UI_Platform).</summary>
    public enum enumPlatform_Type
    {
        plat_WPF_Standard = 1,
        plat_WinForm = 2,
        plat_QtQuick = 3
    }

    public enum Error_Code
    {
        WPF_UI_Loaded = 1
    }

    /// <summary>EventType of Win32_PowerManagementEvent.</summary>
    public enum PowerEventType
    {
        ResumeAutomatic = 18
    }

    public enum USBEventType
    {
        Arrive = 1,
        Removal = 2
    }

    public enum eIsProcess
    {
        Init = 0,
        DownloadFinish,
        DownloadFailed,
        VerifyFailed,
        ExecuteSuccess,
        ExecuteFailed,
        ExecuteFailedRebootToUse,
        ExecuteDeleteSuccess,
        ExecuteSuccessButDeleteFailed,
        ExecuteFailedDeleteSuccess,
        ExecuteFailedButDeleteFailed
    }

    public enum PackageInstallStatus
    {
        NotInstalled = 1,
        Installed = 2,
        UpdateAvailable = 3
    }
}
