/*
 * Declares native entry points called through P/Invoke: two kernel32 locale queries, User32
 * FindWindow, and exports of API_Kernel.dll using stdcall with UTF-16 strings, plus a
 * device-interface GUID. Binding happens at first call, so a missing API_Kernel.dll surfaces as an
 * exception from whichever import is called first, not when the class loads.
 */
using CS_CommonAPI;
using System;
using System.Runtime.InteropServices;

namespace PELRAVEL.CentralServer
{
    static class Define_Dll
    {
        /// <summary>
        /// Returns the system default language as a 16-bit value, matching the native LANGID size.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern ushort GetSystemDefaultLangID();
        /// <summary>
        /// Returns a 32-bit unsigned locale identifier.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint GetUserDefaultLCID();

        /// <summary>
        /// Either argument may be null to match any class or any window title.
        /// </summary>
        [DllImport("User32.dll")]
        internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        /*API_Kernel.dll*/
        [DllImport("API_Kernel.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern void InitAPI();
        [DllImport("API_Kernel.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern void DestoryAPI();
        /// <summary>
        /// The struct is passed by reference and filled in by the native side.
        /// </summary>
        [DllImport("API_Kernel.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern void GetPlatformInfo(ref Struct_PlatformInfo Out_PlatformInfo);
        /// <summary>
        /// RAWData must point to a caller-owned buffer of DataLen bytes that stays valid for the
        /// duration of the call.
        /// </summary>
        [DllImport("API_Kernel.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern void Init_SMBIOSData(Byte MajorVer, Byte MinorVer, IntPtr RAWData, UInt32 DataLen);
        /* Run */
        [DllImport("API_Kernel.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern bool Task_Run(string RunExePath, string RunArguments, bool ThreadMode = false);

        /* Keyboard Device */
        [DllImport("API_Kernel.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int IsDeviceExist(Guid GUID, string[] DeviceID, int DeviceID_Counts);

        /// <summary>
        /// GUID value whose type fits the GUID parameter of IsDeviceExist, which is marshaled as a
        /// 16-byte struct.
        /// </summary>
        public static Guid GUID_DEVINTERFACE_HID = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        /* KW */
        [DllImport("API_Kernel.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int Init_CC_Engine_Data();
        /// <summary>
        /// Only the address comes back through the out parameter; reading the data requires
        /// marshaling from that pointer.
        /// </summary>
        [DllImport("API_Kernel.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern void Map_CC_Engine_Data(out IntPtr Ptr_CC_Engine_Data);
        [DllImport("API_Kernel.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int SendCommand(string Command);      
    }
}
