/*
 * Implements a host plugin for a recovery-image tool: the host passes platform data, calls
 * MainEntry to decide whether the feature applies, and then sends UTF-8 text commands through
 * Transfer_Command. MainEntry checks for a recovery ISO folder under the Windows directory. It
 * also keeps the BurnRecovery.exe copy in RE_DRIVE\RECOVERY no older than the one under the
 * data-center root. Commands can read, write or delete values under a fixed HKLM key, launch the
 * tool, open a help page, or read fields of the shared BurnRecovery object, and each reply is
 * UTF-8 text or null. DataCenter holds the state these entry points share.
 */
using System;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Collections.Concurrent;
using Microsoft.Win32;

using CS_CommonAPI;
namespace API_Dynamic
{
    /// <summary>
    /// Static state shared by the PluginClass entry points, filled in by the host calls
    /// ComponentID, Transfer_StructData and Transfer_ToAPI and by MainEntry.
    /// </summary>
    static class DataCenter
    {
        internal static int ComponentID;
        internal static string ComponentName = "Burn Recovery";
        internal static string[] DisplayName = { "Backup" };
        /// <summary>
        /// Created by MainEntry; the GetTimeTicks and UpdateAll commands read it, so they need
        /// MainEntry to have run first.
        /// </summary>
        internal static BurnRecovery _burnRecovery = null;
        /// <summary>
        /// Set by Transfer_StructData; until then MainEntry and ExecuteBurnRecovery see its default
        /// value.
        /// </summary>
        internal static Struct_PlatformInfo PlatformInfo;
        internal static bool Running = true;
        internal static CommandHandler Transfer_ToAPI = null;
    }
    public class PluginClass : IPlugin_SDK
    {
        public void ComponentID(int ID)
        {
            DataCenter.ComponentID = ID;
        }
        public string ComponentName()
        {
            return DataCenter.ComponentName;
        }
        public string[] DisplayName()
        {
            return DataCenter.DisplayName;
        }
        /// <summary>
        /// Returns 0 when the feature does not apply or the ISO folder is missing. It returns 1
        /// after the copy step on platform type 2, or on type 3 with the SDK IsMIA flag at 1, and
        /// 4005 on platform type 1 when the folder exists. Copy failures are only logged, so they
        /// still yield 1.
        /// </summary>
        public int MainEntry()
        {
            DataCenter._burnRecovery = new BurnRecovery();
            DataCenter._burnRecovery.Process_Main();
            string _RecoveryRoot = "";

            // Example: Platform_Type 3 with IsMIA 0 fails this test and also the type-1 test, so
            // the method returns 0.
            int IsMIA = C_Registry.GetKeyIntValue("Component\\SDK", "IsMIA");
            if ((DataCenter.PlatformInfo.Platform_Type == 2) || ((DataCenter.PlatformInfo.Platform_Type == 3) && (IsMIA == 1)))
            {
                _RecoveryRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\RE_DRIVE\RECOVERYCD_ISO";
                try
                {
                    // Any exception while probing the folder is treated the same as a missing
                    // folder.
                    if (!Directory.Exists(_RecoveryRoot))
                    {
                        return 0;
                    }
                }
                catch 
                {
                    return 0;
                }
                // Created if absent, this folder holds the copy of BurnRecovery.exe that
                // ExecuteBurnRecovery prefers to launch.
                string _ReWMRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\RE_DRIVE\RECOVERY";
                try
                {                    
                    if (!Directory.Exists(_ReWMRoot))
                        Directory.CreateDirectory(_ReWMRoot); //Create Path
                    
                    //Check Define file version or path. 
                    if (File.Exists(DataCenter.PlatformInfo.Path_DC_Root + @"Burn Recovery\BurnRecovery.exe") && File.Exists(_ReWMRoot + @"\BurnRecovery.exe"))
                    {
                        FileVersionInfo dcVersionInfo = FileVersionInfo.GetVersionInfo(DataCenter.PlatformInfo.Path_DC_Root + @"Burn Recovery\BurnRecovery.exe");
                        FileVersionInfo reVersionInfo = FileVersionInfo.GetVersionInfo(_ReWMRoot + @"\BurnRecovery.exe");

                        // A FileVersion string that System.Version cannot parse throws here and
                        // lands in the catch below, so no copy happens.
                        System.Version dcVer = new System.Version(dcVersionInfo.FileVersion);
                        System.Version reVer = new System.Version(reVersionInfo.FileVersion);
                        if (dcVer>reVer)
                        {
                            System.IO.File.Copy(DataCenter.PlatformInfo.Path_DC_Root + @"Burn Recovery\BurnRecovery.exe", _ReWMRoot + @"\BurnRecovery.exe", true);
                        }
                    }
                    else
                    {
                        // Reached when either file is missing, so the copy is made without
                        // comparing versions; a missing source makes Copy throw into the catch.
                        System.IO.File.Copy(DataCenter.PlatformInfo.Path_DC_Root + @"Burn Recovery\BurnRecovery.exe", _ReWMRoot + @"\BurnRecovery.exe", true);
                    }
                }
                catch (Exception ex)
                {
                    // The error is only written to the console; the method still returns 1.
                    Console.WriteLine(ex.Message);
                }
                return 1;
            }
            else if (DataCenter.PlatformInfo.Platform_Type == 1)
            {
                _RecoveryRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\RE_DRIVE\RECOVERYCD_ISO";
                try
                {
                    if (!Directory.Exists(_RecoveryRoot))
                    {
                        return 0;
                    }
                }
                catch 
                {
                    return 0;
                }
                // Reached only when the ISO folder exists on platform type 1; no copy is made on
                // this path.
                return 4005;
            }
            else
                return 0;
        }
        public void Release()
        {
            //do not remove this function    
        }

        /// <summary>
        /// The host must call this before MainEntry for the platform branches and paths to see real
        /// values.
        /// </summary>
        public void Transfer_StructData(Struct_PlatformInfo PlatformInfo)
        {
            DataCenter.PlatformInfo = PlatformInfo; 
        }
        /// <summary>
        /// Text with semicolons must split into exactly four parts, "Name;valueName;value;mode", or
        /// the reply is "False". Text without semicolons is matched as a plain command. Null or
        /// empty input, and any unmatched command, reply null.
        /// </summary>
        public byte[] Transfer_Command(byte[] SourceData)
        {
            byte[] ReplyMsg;

            if (SourceData != null && SourceData.Length != 0)
            {
                string Command = System.Text.Encoding.UTF8.GetString(SourceData);
                if (Command.Contains(";"))
                {
                    string Response = "";
                    string[] CommandString = Command.Split(';');
                    // Example: "BurnRecoveryRwRegistry;ISOPath;D:\ISO;W" splits into four parts
                    // and writes "D:\ISO\" to the ISOPath value.
                    if (CommandString.Length == 4)
                    {
                        switch (CommandString[0])
                        {
                            case "BurnRecoveryRwRegistry":
                                Response = RWRegistry(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\BurnRecovery", CommandString[1], CommandString[2], CommandString[3]);
                                ReplyMsg = System.Text.Encoding.UTF8.GetBytes(Response);
                                return ReplyMsg;
                            // A four-part command with another name leaves this switch and reaches
                            // the plain-command switch below, which matches none of its cases and
                            // replies null.
                            default:
                                break;
                        }
                    }
                    else
                    {
                        ReplyMsg = System.Text.Encoding.UTF8.GetBytes("False");
                        return ReplyMsg;
                    }
                }

                switch (System.Text.Encoding.UTF8.GetString(SourceData))
                {
                    case "GetTimeTicks":
                        // Reading _burnRecovery requires MainEntry to have created it.
                        ReplyMsg = System.Text.Encoding.UTF8.GetBytes(DataCenter._burnRecovery.CurCounts.ToString());
                        break;
                    case "UpdateAll":
                        string tmpPerf = DataCenter._burnRecovery._perfMonData;
                        Console.WriteLine("Assign monitor data to return value");
                        ReplyMsg = System.Text.Encoding.UTF8.GetBytes(tmpPerf);
                        break;
                    case "RunBurnRecovery":
                        // "True" only means the process started; the reply does not wait for the
                        // tool to finish.
                        bool ExecResult = ExecuteBurnRecovery();
                        if (ExecResult)
                        {
                            ReplyMsg = System.Text.Encoding.UTF8.GetBytes("True");
                        }
                        else
                        {
                            ReplyMsg = System.Text.Encoding.UTF8.GetBytes("False");
                        }
                        break;
                    case "F3RecoveryFAQLink":
                        try 
                        {
                            // The page opens through the protocol handler registered with Windows;
                            // any failure to start it replies "False".
                            System.Diagnostics.Process.Start(@"microsoft-edge:https://www.vendor.example/faq/notebook-1774");
                            ReplyMsg = System.Text.Encoding.UTF8.GetBytes("True");
                        }
                        catch(Exception)
                        {
                            ReplyMsg = System.Text.Encoding.UTF8.GetBytes("False");
                        }
                        break;                        
                    default:
                        ReplyMsg = null;
                        break;
                }
            }
            else
            {
                ReplyMsg = null;
            }

            return ReplyMsg;
        }
        /// <summary>
        /// Mode "W" writes, "R" reads, and any other mode deletes the whole BurnRecovery key; the
        /// returned string becomes the command reply. The delete branch ignores sRegistryPath and
        /// sRegistryValue.
        /// </summary>
        private string RWRegistry(string sRegistryPath, string sRegistryName, string sRegistryValue, string RWriteDelete) 
        {
            if (RWriteDelete == "W")
            {
                 try
                 {
                    // Any value name containing "ISOPath" gets a trailing backslash, so "D:\ISO"
                    // is stored as "D:\ISO\".
                    if (sRegistryName.Contains("ISOPath"))
                        Registry.SetValue(sRegistryPath, sRegistryName, (sRegistryValue + "\\"), RegistryValueKind.String);
                    else
                        Registry.SetValue(sRegistryPath, sRegistryName, sRegistryValue, RegistryValueKind.String);

                    return "True";
                 }
                catch
                 {
                    return "False";
                 }
            }
            else if (RWriteDelete == "R") 
            {
                string registryReadValue="";
                try
                {
                    // A missing value yields the default "Failed"; a missing key makes GetValue
                    // return null, so ToString throws and the reply is "False".
                    registryReadValue = Registry.GetValue(sRegistryPath, sRegistryName, "Failed").ToString();
                    // A string read back can carry a NUL followed by more data; "abc\0xyz" becomes
                    // "abc".
                    if (registryReadValue.Contains("\0"))
                        registryReadValue=registryReadValue.Substring(0, registryReadValue.IndexOf("\0"));
                    
                    return registryReadValue;
                }
                catch
                {
                    return "False";
                }
            }
            else//Delete item of registry
            {
                string BurnRecoveryWOW = @"SOFTWARE\WOW6432Node\BurnRecovery";
                // This opening only tests whether the key exists; an absent key counts as already
                // deleted and replies "True".
                using (RegistryKey KeyNameEx = Registry.LocalMachine.OpenSubKey(BurnRecoveryWOW, true))
                {
                    if (KeyNameEx == null)
                    {
                        return "True";
                    }
                    KeyNameEx.Close();
                    using (RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\", true))
                    using (RegistryKey BurnKey = rootKey.OpenSubKey("BurnRecovery"))
                    {
                        if (BurnKey != null)
                        {
                            try
                            {
                                // DeleteSubKeyTree removes the key with all its values and
                                // subkeys.
                                rootKey.DeleteSubKeyTree("BurnRecovery");
                                return "True"; 
                            }
                            catch
                            {
                                return "False";
                            }
                        }
                    }
                }
                // Reached when the second open finds no BurnRecovery key.
                return "False";
            }
        }
        /// <summary>
        /// Prefers the copy MainEntry maintains under RE_DRIVE\RECOVERY and falls back to the
        /// data-center copy; returns false when neither file exists or the start throws.
        /// </summary>
        public bool ExecuteBurnRecovery()
        {
            string BurnRecoveryPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\RE_DRIVE\RECOVERY\BurnRecovery.exe";
            if (!File.Exists(BurnRecoveryPath))
                BurnRecoveryPath = DataCenter.PlatformInfo.Path_DC_Root + @"Burn Recovery\BurnRecovery.exe";

            bool ExecuteRecovery = false;
            if (System.IO.File.Exists(BurnRecoveryPath))
            {
                try
                {
                    using (Process p = new Process())
                    {
                        p.StartInfo.FileName = BurnRecoveryPath;
                        p.StartInfo.UseShellExecute = false; //是否使用操作系统shell启动
                        p.Start();
                        // A zero timeout returns at once, so this call does not block while the
                        // tool runs.
                        p.WaitForExit(0);
                        ExecuteRecovery = true;
                    }
                }
                catch
                {
                    return ExecuteRecovery;
                }
            }
            return ExecuteRecovery;
        }

        public void Transfer_ToAPI(CommandHandler FeedBackHandler)
        {
            DataCenter.Transfer_ToAPI = FeedBackHandler;
        }

        /// <summary>
        /// USB and power events are only logged to the console, and process changes are ignored.
        /// </summary>
        public void USB_Event_Arrived(USBEventType EventType, string DeviceID)
        {
            Console.WriteLine("USB_Event_Arrived : " + EventType.ToString() + ", " + DeviceID);
        }

        public void Power_Event_Arrived(PowerEventType EventType)
        {
            Console.WriteLine("Power_Event_Arrived : " + EventType.ToString());
        }

        public void ProcessChange_Event_Arrived(string Type, string Process_Name, int Process_ID)
        {

        }
    }
}
