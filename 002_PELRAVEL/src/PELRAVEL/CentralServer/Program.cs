/*
 * Runs the startup sequence of the background host and, when started with an argument, acts
 * instead as a short-lived client that signals the running instance and exits. Without arguments
 * it takes a named mutex so only one instance runs, starts a heartbeat thread and fills the shared
 * DataCenter.PlatformInfo from paths, firmware data, WMI and the registry. It then starts the
 * local command server and moves through online-data loading, interface-type selection, preinstall
 * or update flows, component loading and event watchers. Before each stage it writes a
 * "code,message" string to DataCenter.CurSDKStatus and IDs to NewEventStatus, so the current stage
 * is kept in shared state. The order matters, because later stages read fields that earlier ones
 * set.
 */
using CS_CommonAPI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace PELRAVEL.CentralServer
{
    public class Program
    {
        #region - Variable -

        /// <summary>
        /// Name of the system-wide mutex that Main uses to keep to one instance. Any process that
        /// opens a mutex with the same name sees it as already held.
        /// </summary>
        private static string AppGuid = "{47E850BD-D198-4CE9-BB70-83D9C7BD638B}";
        /// <summary>
        /// Stays in a static field for the whole life of the process, so the single-instance hold
        /// lasts as long as the host runs.
        /// </summary>
        private static System.Threading.Mutex _Mutex = null;

        #endregion - Variable -

        #region - Function -

        /// <summary>
        /// Any argument makes this a one-shot client that ends in Environment.Exit(0). An unknown
        /// argument matches no case and simply exits. With no argument it becomes the long-running
        /// host, and the method returns once startup is done or stops early.
        /// </summary>
        public static void Main(string[] args)
        {
            // Filled by reference from WMI further down and passed on only if that query succeeds.
            Struct_RAWBIOSData _RAWBIOSData = new Struct_RAWBIOSData();
            // Helper runs never take the mutex, so they can run while the main instance holds it.
            if (args.Length > 0)
            {
                switch (args[0])
                {
                    case "Release":
                        // Scheduled tasks are removed before the running instance is released. The
                        // Uninstall case below skips this step.
                        C_Task.DeleteAllTask();
                        // Counts processes with the name in the call and sends the release command
                        // once a second for as long as more than one exists. There is no limit on
                        // retries, so this waits until the other instance has gone.
                        while (Process.GetProcessesByName("PELRAVEL.CentralServer").Length > 1)
                        {
                            CS_CommonAPI.C_Client.SendData(9999, C_Features.CMD_Release);
                            SpinWait.SpinUntil(() => { return false; }, 1000);
                        }
                        break;

                    case "ToolRelease":
                        C_Task.DeleteAllTask();
                        while (Process.GetProcessesByName("PELRAVEL.CentralServer").Length > 1)
                        {
                            CS_CommonAPI.C_Client.SendData(9999, C_Features.CMD_Release);
                            SpinWait.SpinUntil(() => { return false; }, 1000);
                        }
                        break;

                    case "Uninstall":
                        while (Process.GetProcessesByName("PELRAVEL.CentralServer").Length > 1)
                        {
                            CS_CommonAPI.C_Client.SendData(9999, C_Features.CMD_Uninstall);
                            SpinWait.SpinUntil(() => { return false; }, 1000);
                        }
                        break;

                    // Session logon and unlock both send the same resume command once, with no
                    // loop or wait.
                    case "SESSION_LOGON":
                    case "SESSION_UNLOCK":
                        CS_CommonAPI.C_Client.SendData(9999, C_Features.CMD_Service_ResumeAutomatic);
                        break;
                }
                Environment.Exit(0);
            }
            else
            {
                // The constructor asks for initial ownership, and the zero-timeout WaitOne then
                // tells whether this process really holds it. If another process already holds it,
                // WaitOne returns false at once and this second instance closes its handle and
                // exits.
                _Mutex = new System.Threading.Mutex(true, AppGuid);
                if (!_Mutex.WaitOne(0, false))
                {
                    _Mutex.Close();
                    _Mutex.Dispose();
                    Environment.Exit(0);
                }
            }

            // The heartbeat thread starts before any path or registry root is set, and it keeps
            // running until Main sets IsRunCounts to false.
            new Thread(Run_Counts).Start();

            // Parse platform information.
            DataCenter.PlatformInfo.Path_DC_Root = AppDomain.CurrentDomain.BaseDirectory;
            // All derived folders end with a backslash, so later code can append file or folder
            // names directly, such as Path_DC_Root + "PreInstall\\".
            DataCenter.PlatformInfo.Path_DC_Data = DataCenter.PlatformInfo.Path_DC_Root + "Data\\";
            DataCenter.PlatformInfo.Path_DC_Download = DataCenter.PlatformInfo.Path_DC_Root + "Download\\";
            DataCenter.PlatformInfo.Path_DC_Log = DataCenter.PlatformInfo.Path_DC_Root + "Log\\";
            DataCenter.PlatformInfo.Path_ProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\PELRAVEL\\";
            DataCenter.PlatformInfo.Is64Bit = Environment.Is64BitOperatingSystem;

            // Detect PELRAVEL Display ID
            EX_Task.ExecuteTask(DataCenter.PlatformInfo.Path_DC_Root + "PELRAVEL.NotifyServer.exe", "Detect_DisplayID", "DisplayID", true, 1);

            // On a 64-bit OS the registry root points at the Wow6432Node branch, which is the
            // 32-bit view of the SOFTWARE key.
            if (DataCenter.PlatformInfo.Is64Bit)
            {
                DataCenter.PlatformInfo.Path_Reg_Root = "Software\\Wow6432Node\\PELRAVEL\\One Dragon Center";
            }
            else
            {
                DataCenter.PlatformInfo.Path_Reg_Root = "Software\\PELRAVEL\\One Dragon Center";
            }

            // Init API reference.
            C_Log.Init(DataCenter.PlatformInfo.Path_DC_Log, "One Dragon Center", "DC");
            C_Log.Print("=============================================================");

            string str_Version = "";
            str_Version = Assembly.GetEntryAssembly().GetName().Version.ToString() + " (Debug)";
            Console.WriteLine("SDK Version : " + str_Version);
            C_Log.Print("SDK Version : " + str_Version);
            // Clears any "SDK Status" value left from an earlier run. The online-data failure
            // branch below writes 9001 there, so a stale failure code does not outlive a restart.
            C_Registry.DeleteKey("Component\\SDK", "SDK Status");


            // Update SDK
            try
            {
                // Builds the install-data path on the root of the drive that holds the base
                // directory. For a base directory of C:\Apps\Host\, GetPathRoot gives C:\ and the
                // file is looked for under C:\ in the fixed folder appended next.
                string updatedir = Path.GetPathRoot(DataCenter.PlatformInfo.Path_DC_Root);
                updatedir = updatedir + "PELRAVEL\\OneDC\\InstallData.dat";

                // Update mode is considered only when UpdateStatus is 2. Either the install-data
                // file existing or a non-blank UnComponent value turns it on. Any exception here
                // is swallowed, and the host then runs in normal mode.
                if (C_Registry.GetKeyIntValue("Component\\SDK", "UpdateStatus") == 2)
                {
                    if (File.Exists(updatedir))
                    {
                        C_Log.Print("Update mode : True");
                        DataCenter.IsUpdateMode = true;
                    }

                    DataCenter.UnComponent = C_Registry.GetKeyValue("Component\\Support", "UnComponent");
                    if (!string.IsNullOrWhiteSpace(DataCenter.UnComponent))
                    {
                        C_Log.Print("UnComponent mode : True");
                        DataCenter.IsUpdateMode = true;
                    }
                }
            }
            catch
            {

            }

            // When not updating, UpdateStatus is set to 1 for the length of startup. It is reset
            // to 0 later, but only on the path that does not need a reboot.
            if (!DataCenter.IsUpdateMode)
            {
                C_Registry.SetKeyValue("Component\\SDK", "UpdateStatus", 1);
            }

            // Blocks, checking once a second, until a process named explorer exists, so the rest
            // of startup waits for a user shell. SpinUntil with a condition that is always false
            // just waits for the full timeout.
            while (Process.GetProcessesByName("explorer").Length == 0)
            {
                SpinWait.SpinUntil(() => { return false; }, 1000);
            }

            // The command server starts here with C_Features.DataResponse as its handler, before
            // platform detection. Requests can therefore arrive while the status fields below are
            // still changing.
            CS_CommonAPI.C_Server.Start(C_Features.DataResponse);

            try
            {
                // Removes log files last written more than a month ago. Each delete has its own
                // try, so one locked file does not stop the rest.
                DirectoryInfo directoryInfo = new DirectoryInfo(DataCenter.Path_SDK_Root + "Log\\One Dragon Center\\");
                if (directoryInfo != null)
                {
                    FileInfo[] fileInfo = directoryInfo.GetFiles();
                    foreach (FileInfo f in fileInfo)
                    {
                        try
                        {
                            if (f.LastWriteTime < DateTime.Now.AddMonths(-1))
                            {
                                f.Delete();
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }

            // Load API.

            DataCenter.CurSDKStatus = "1001,Parse platform information.";
            // NewEventStatus is rebuilt at each stage with two IDs and a jagged Content array
            // whose first row holds the stage message.
            DataCenter.NewEventStatus.ID_1 = 101;
            DataCenter.NewEventStatus.ID_2 = 1;
            DataCenter.NewEventStatus.Content = new string[1][];
            DataCenter.NewEventStatus.Content[0] = new string[] { "Parse platform information." };

            // The library API is set up before the SMBIOS data is handed to it and before
            // GetPlatformInfo fills PlatformInfo by reference.
            Define_Dll.InitAPI();

            // Parse SMBIOS data.
            C_Log.Print("Parse BIOS RAWData.");
            // If the raw firmware query fails, Init_SMBIOSData is skipped and GetPlatformInfo
            // still runs.
            if (EX_WMI_V1.QueryRAWBIOSData(out _RAWBIOSData))
            {
                Define_Dll.Init_SMBIOSData(_RAWBIOSData.MajorVer, _RAWBIOSData.MinorVer, _RAWBIOSData.RAWData, _RAWBIOSData.DataLen);
            }

            // Get platform information
            C_Log.Print("Parse Platform Information.");
            Define_Dll.GetPlatformInfo(ref DataCenter.PlatformInfo);


            // Converts the numeric platform type to Enum_Platform through its string form. A
            // numeric string parses even when it matches no named member.
            Enum.TryParse<Enum_Platform>(DataCenter.PlatformInfo.Platform_Type.ToString(), out CS_CommonAPI.DataCenter.Platform_Type);
            // If the manufacturer string contains neither of the two names, matched
            // case-insensitively, the machine is marked Non_Support. Manufacturer, type and PCB
            // version are then reset so later stages see no platform data.
            if (DataCenter.PlatformInfo.Platform_Manufacturer.IndexOf("micro-star", System.StringComparison.OrdinalIgnoreCase) < 0
                    && DataCenter.PlatformInfo.Platform_Manufacturer.IndexOf("pelravel", System.StringComparison.OrdinalIgnoreCase) < 0
                )
            {
                CS_CommonAPI.DataCenter.Platform_Type = Enum_Platform.Non_Support;
                DataCenter.PlatformInfo.Platform_Manufacturer = "";
                DataCenter.PlatformInfo.Platform_Type = 0;
                DataCenter.PlatformInfo.PCB_Ver = "0.0";
            }

            // The final platform type, including Non_Support, is stored in the registry.
            C_Registry.SetKeyValue("Component\\SDK", "Platform_Type", CS_CommonAPI.DataCenter.Platform_Type);

            // Detect Monitor
            EX_Task.ExecuteTask(DataCenter.PlatformInfo.Path_DC_Root + "PELRAVEL.NotifyServer.exe", "Detect_Monitor", "Detect_Monitor", true, 1);

            // Notebooks wait a fixed 10 seconds here before the common helpers are created.
            if (CS_CommonAPI.DataCenter.Platform_Type == Enum_Platform.NB)
            {
                Console.WriteLine("Waiting for 10 seconds.");
                SpinWait.SpinUntil(() => { return false; }, 10000);
            }

            // _BaseData and _Common are created only after PlatformInfo is filled. Parse_DisplayID
            // runs after the display-ID helper was started near the top of Main.
            DataCenter._BaseData = new C_BaseData();
            DataCenter._Common = new C_Common();
            DataCenter._Common.Parse_DisplayID();

            // Get Device State
            try
            {
                // Only logs every value under the Device key. A read failure is logged and startup
                // goes on.
                Dictionary<string, object> dic = C_Registry.GetSubKeyValues("Device");
                foreach (var i in dic)
                {
                    C_Log.Print(string.Format("  {0} : {1}.", i.Key, i.Value));
                }
            }
            catch (Exception e)
            {
                C_Log.Print(e.ToString());
            }

            // Auto update is on unless the store AutoDownload value is exactly 2. Any other value
            // turns it on.
            DataCenter.SDK_AutoUpdate = (C_Registry.GetExternKeyIntValue("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsStore\\WindowsUpdate", "AutoDownload") != 2);
            C_Log.Print("Check SDK auto update status : " + DataCenter.SDK_AutoUpdate.ToString());
            C_Log.Print("Check window update status.");
            DataCenter._WSUS = new C_WSUS();
            DataCenter._WSUS.UpdateCurrentStatus();


            // Detect UWP
            int UI_Launch = C_Registry.GetKeyIntValue("", "UI Launch");
            // A "UI Launch" value of 2 triggers UWP detection here. A value of 1 is handled later,
            // when the UI is opened after the platform type is known.
            if (UI_Launch == 2)
            {
                C_ExFeatures.DetectUWPApp();
            }

            // Get CPU Name.
            DataCenter.CurSDKStatus = "1006,Parse processor information.";
            DataCenter.NewEventStatus.ID_1 = 201;
            DataCenter.NewEventStatus.ID_2 = 2;
            DataCenter.NewEventStatus.Content = new string[1][];
            DataCenter.NewEventStatus.Content[0] = new string[] { "Parse processor information." };

            // Only the first row returned by WMI is used. If the query returns no rows, Processor,
            // IsIntel and CoreAndThread stay as they were.
            List<Struct_WMIData> processors = EX_WMI_V1.QueryCIMV2("Select Name, NumberOfLogicalProcessors FROM Win32_Processor");
            if (processors.Count > 0)
            {
                if (processors[0].DictData.TryGetValue("Name", out object Name) == true)
                {
                    DataCenter.PlatformInfo.CPU_Information.Processor = Convert.ToString(Name);
                    // IsIntel is set when the upper-cased processor name contains "INTEL", and is
                    // written to the registry as DWord 1 or 0.
                    DataCenter.PlatformInfo.IsIntel = DataCenter.PlatformInfo.CPU_Information.Processor.ToUpper().Contains("INTEL");
                    C_Registry.SetKeyValue("MB", "IsIntel", DataCenter.PlatformInfo.IsIntel ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                }
                else
                {
                    DataCenter.PlatformInfo.CPU_Information.Processor = "UnKnow";
                }
                C_Log.Print("CPU Processor : " + DataCenter.PlatformInfo.CPU_Information.Processor);

                if (processors[0].DictData.TryGetValue("NumberOfLogicalProcessors", out object logical) == true)
                {
                    DataCenter.PlatformInfo.CPU_Information.CoreAndThread = Convert.ToInt32(logical);
                }
            }

            // intelgen stays 0 unless a supported notebook is found. With 0, any online rule whose
            // TargetCPU is above 0 can never pass its CPU check.
            int intelgen = 0;
            if (CS_CommonAPI.DataCenter.Platform_Type == Enum_Platform.NB)
            {
                // Parse Notebook UI Type
                C_NB_Features NB_Feature = new C_NB_Features();
                // A supported notebook starts with UI type 2 and collects its CPU generation, its
                // product name as MKT, its serial number and its model. The online rules match
                // against MKT later.
                if (NB_Feature.IsSupport())
                {
                    C_Log.Print("NB platform is support.");
                    DataCenter.PlatformInfo.UI_Platform = 2;

                    intelgen = C_NB_Features.GetIntelProcessorGeneration("", "", "");
                    C_Log.Print("CPU Generation : " + intelgen.ToString() + ".");
                    List<Struct_WMIData> products = EX_WMI_V1.QueryCIMV2("SELECT * FROM Win32_ComputerSystemProduct");
                    if (products.Count > 0)
                    {
                        if (products[0].DictData.TryGetValue("Name", out object mobile) == true)
                        {
                            DataCenter.PlatformInfo.MKT = mobile.ToString();
                        }
                        if (products[0].DictData.TryGetValue("IdentifyingNumber", out object serialnumber) == true)
                        {
                            DataCenter.PlatformInfo.SN = serialnumber.ToString();
                        }
                           
                    }

                    DataCenter.PlatformInfo.Model = C_Registry.GetExternKeyValue(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName");
                }
                else
                {
                    C_Log.Print("NB platform is not support.");
                    // An unsupported notebook is downgraded to Non_Support with UI type 0 and
                    // flagged in PatchInfo.
                    DataCenter.PlatformInfo.UI_Platform = 0;

                    CS_CommonAPI.DataCenter.Platform_Type = Enum_Platform.Non_Support;
                    DataCenter.PlatformInfo.Platform_Type = 0;
                    DataCenter.PlatformInfo.PCB_Ver = "0.0";
                    DataCenter.PatchInfo.IsNotSupportNB = true;
                }
            }
            else
            {
                // Every non-notebook platform, including Non_Support, starts with UI type 1.
                DataCenter.PlatformInfo.UI_Platform = 1;
            }

            // Init Online Data.

            DataCenter.CurSDKStatus = "1002,Parse online information.";
            DataCenter.NewEventStatus.ID_1 = 201;
            DataCenter.NewEventStatus.ID_2 = 1;
            DataCenter.NewEventStatus.Content = new string[1][];
            DataCenter.NewEventStatus.Content[0] = new string[] { "Parse online information." };
            DataCenter._OnlineData = new C_OnlineData();

            // The result decides the later branch: 2 runs the preinstall flow, and any other value
            // allows the auto-update check.
            int result = DataCenter._OnlineData.Change_DefineData();

            DataCenter._OnlineData.Sync_DefineData();

            // With no online data, startup stops after recording status 9001 in memory and in the
            // registry. No components, watchers or ready state follow.
            if (DataCenter._OnlineData.OnlineData == null)
            {
                DataCenter.CurSDKStatus = "9001,Parse online data fails.";
                DataCenter.NewEventStatus.ID_1 = 9001;
                DataCenter.NewEventStatus.ID_2 = 1;
                DataCenter.NewEventStatus.Content = new string[1][];
                DataCenter.NewEventStatus.Content[0] = new string[] { "Parse online data fails." };
                C_Registry.SetKeyValue("Component\\SDK", "SDK Status", 9001, RegistryValueKind.DWord);
            }
            else
            {
                // Parse UI platform type.
                int IsPNP = C_Registry.GetKeyIntValue("Component\\SDK", "IsPrestige");
                // Sets the priority order for the UI type: a positive Is_UI_Platform registry
                // override comes first, then a positive IsPrestige value, which forces type 2, and
                // only then the online rules. The two registry paths skip the normalising switch
                // below.
                int Is_UI_Platform = C_Registry.GetKeyIntValue("Component\\SDK", "Is_UI_Platform");

                if (Is_UI_Platform > 0)
                {
                    DataCenter.PlatformInfo.UI_Platform = Convert.ToUInt32(Is_UI_Platform);
                    // With the override, IsPrestige is true only for type 2. For example, an
                    // override of 3 gives UI_Platform 3 and IsPrestige false.
                    DataCenter.PlatformInfo.IsPrestige = DataCenter.PlatformInfo.UI_Platform == 2;
                }
                else if (IsPNP > 0)
                {
                    DataCenter.PlatformInfo.IsPrestige = true;
                    DataCenter.PlatformInfo.UI_Platform = 2;
                }
                else
                {
                    try
                    {
                        if (DataCenter._OnlineData.OnlineData != null)
                        {
                            if (DataCenter._OnlineData.OnlineData.PlatformRules != null)
                            {
                                // Rules are used only when Date is positive and all four lists are
                                // present. DefaultType is then applied before any rule is tried.
                                if (DataCenter._OnlineData.OnlineData.PlatformRules.Date > 0)
                                {
                                    if (DataCenter._OnlineData.OnlineData.PlatformRules.Data != null
                                        && DataCenter._OnlineData.OnlineData.PlatformRules.IsCase != null
                                        && DataCenter._OnlineData.OnlineData.PlatformRules.TargetType != null
                                        && DataCenter._OnlineData.OnlineData.PlatformRules.TargetCPU != null)
                                    {
                                        DataCenter.PlatformInfo.UI_Platform = DataCenter._OnlineData.OnlineData.PlatformRules.DefaultType;
                                        if (!(DataCenter._OnlineData.OnlineData.PlatformRules.Data.Count != DataCenter._OnlineData.OnlineData.PlatformRules.IsCase.Count
                                            && DataCenter._OnlineData.OnlineData.PlatformRules.Data.Count != DataCenter._OnlineData.OnlineData.PlatformRules.TargetType.Count)
                                            || DataCenter._OnlineData.OnlineData.PlatformRules.Data.Count == DataCenter._OnlineData.OnlineData.PlatformRules.TargetCPU.Count)
                                        {
                                            // Data, IsCase, TargetType and TargetCPU are read at
                                            // the same index i. A rule that throws, such as an
                                            // invalid pattern or a missing entry, is logged and
                                            // the next index is tried.
                                            for (int i = 0; i < DataCenter._OnlineData.OnlineData.PlatformRules.Data.Count; i++)
                                            {
                                                try
                                                {
                                                    Regex _Regex = null;
                                                    // IsCase 1 gives a case-sensitive pattern. Any other
                                                    // value matches without regard to case.
                                                    switch (DataCenter._OnlineData.OnlineData.PlatformRules.IsCase[i])
                                                    {
                                                        case 1:
                                                            _Regex = new Regex(DataCenter._OnlineData.OnlineData.PlatformRules.Data[i], RegexOptions.Compiled);
                                                            break;
                                                        default:
                                                            _Regex = new Regex(DataCenter._OnlineData.OnlineData.PlatformRules.Data[i], RegexOptions.IgnoreCase | RegexOptions.Compiled);
                                                            break;
                                                    }
                                                    Match _Match = _Regex.Match(DataCenter.PlatformInfo.MKT);
                                                    // The first pattern that matches MKT ends the loop,
                                                    // even if its CPU check fails. For example, with
                                                    // TargetCPU[i] = 12 and intelgen = 11 the type stays
                                                    // at DefaultType and later rules are never tried.
                                                    if (_Match.Success)
                                                    {
                                                        // A TargetCPU of 0 means any processor. Otherwise
                                                        // the detected generation must be at least that
                                                        // value.
                                                        if (DataCenter._OnlineData.OnlineData.PlatformRules.TargetCPU[i] == 0
                                                            || intelgen >= DataCenter._OnlineData.OnlineData.PlatformRules.TargetCPU[i]
                                                        )
                                                        {
                                                            DataCenter.PlatformInfo.UI_Platform = DataCenter._OnlineData.OnlineData.PlatformRules.TargetType[i];
                                                            C_Log.Print(string.Format("Match platform rules [{0}] : ", i));
                                                        }
                                                        break;
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                    C_Log.Print("Parse prestige rules error : " + e.ToString());
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Normalises the result: 1 and 3 are non-prestige and 2 is prestige. Any
                        // other value, such as 0, becomes 2 on notebooks and 1 otherwise.
                        switch (DataCenter.PlatformInfo.UI_Platform)
                        {
                            case 1:
                            case 3:
                                DataCenter.PlatformInfo.IsPrestige = false;
                                break;
                            case 2:
                                DataCenter.PlatformInfo.IsPrestige = true;
                                break;
                            default:
                                DataCenter.PlatformInfo.IsPrestige = (CS_CommonAPI.DataCenter.Platform_Type == Enum_Platform.NB) ? true : false;
                                DataCenter.PlatformInfo.UI_Platform = (uint)((DataCenter.PlatformInfo.IsPrestige == true) ? 2 : 1);
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        C_Log.Print("Parse prestige data rules error : " + e.ToString());
                    }
                }

                // PrestigeStatus is stored as 1 for prestige and 2 otherwise, never 0.
                C_Registry.SetKeyValue("Component\\SDK", "PrestigeStatus", DataCenter.PlatformInfo.IsPrestige ? 1 : 2, RegistryValueKind.DWord);
                C_Registry.SetKeyValue("Component\\SDK", "UI_Platform", DataCenter.PlatformInfo.UI_Platform, RegistryValueKind.DWord);

                C_Log.Print("Platform Type : " + CS_CommonAPI.DataCenter.Platform_Type);
                C_Log.Print("MKT : " + DataCenter.PlatformInfo.MKT);
                C_Log.Print("Model : " + DataCenter.PlatformInfo.Model);
                C_Log.Print("PCB Ver : " + DataCenter.PlatformInfo.PCB_Ver);
                C_Log.Print("IsPrestige : " + DataCenter.PlatformInfo.IsPrestige);
                C_Log.Print("UIPlatform : " + DataCenter.PlatformInfo.UI_Platform);
                C_Log.Print("Platform Serial Number : " + DataCenter.PlatformInfo.SN);
                // Runs only after UI_Platform and IsPrestige are final and written.
                DataCenter._OnlineData.Sync_API_Level_ID();

                // A "UI Launch" value of 1 opens the UI first and then, after a 50 ms pause,
                // starts the notify helper with CheckLaunchUI.
                if (UI_Launch == 1)
                {
                    DataCenter._Common.Show_DC_UI();
                    SpinWait.SpinUntil(() => { return false; }, 50);

                    C_Task.ExecuteTask(DataCenter.PlatformInfo.Path_DC_Root + "PELRAVEL.NotifyServer.exe", "CheckLaunchUI", true);
                }

                // Preinstall and auto update are exclusive. Auto update runs when the earlier
                // check turned on update mode or the store setting allows automatic downloads.
                if (result == 2)
                {
                    DataCenter.CurSDKStatus = "1004,Run preinstall flow.";
                    DataCenter.NewEventStatus.ID_1 = 301;
                    DataCenter.NewEventStatus.ID_2 = 1;
                    DataCenter.NewEventStatus.Content = new string[1][];
                    DataCenter.NewEventStatus.Content[0] = new string[] { "Run preinstall flow." };
                    Directory.CreateDirectory(DataCenter.PlatformInfo.Path_DC_Root + "PreInstall\\");

                    C_Log.Print("Preinstall Module.");
                    DataCenter._PreInstall = new C_PreInstall();
                    DataCenter._PreInstall.Process_Main();
                }
                else
                {
                    if (DataCenter.IsUpdateMode || DataCenter.SDK_AutoUpdate)
                    {
                        DataCenter.CurSDKStatus = "1003,Parse Auto Update information.";
                        DataCenter.NewEventStatus.ID_1 = 501;
                        DataCenter.NewEventStatus.ID_2 = 1;
                        DataCenter.NewEventStatus.Content = new string[1][];
                        DataCenter.NewEventStatus.Content[0] = new string[] { "Parse Auto Update information." };
                        // Init Component Verion
                        DataCenter._OnlineData.AutoUpdate();
                    }
                }

                // If a preceding flow set IsRunUninstall, startup ends here with a reboot-needed
                // status. Update-state reset, toasts, component loading and watchers are all
                // skipped.
                if (DataCenter.IsRunUninstall == true)
                {
                    DataCenter.CurSDKStatus = "2003,Need to reboot.";
                    DataCenter.NewEventStatus.ID_1 = 8001;
                    DataCenter.NewEventStatus.ID_2 = 1;
                    DataCenter.NewEventStatus.Content = new string[1][];
                    DataCenter.NewEventStatus.Content[0] = new string[] { "Need to reboot." };
                }
                else
                {
                    // Reset Update Mode
                    C_Registry.SetKeyValue("Component\\SDK", "UpdateStatus", 0, RegistryValueKind.DWord);



                    // Downloads update data only when auto update is allowed. This is independent
                    // of the update mode chosen at startup.
                    if (DataCenter.SDK_AutoUpdate)
                    {
                        DataCenter._OnlineData.Download_UpdateDat();
                    }

                    C_Registry.SetKeyValue("Component\\SDK", "IsUpdateMode", DataCenter.IsUpdateMode, RegistryValueKind.DWord);

                    // Toasts are shown only outside update mode, and only for UI types 1 and 2, so
                    // type 3 gets none. The executable path is quoted because the base directory
                    // may contain spaces.
                    if(DataCenter.IsUpdateMode == false && DataCenter.Toast_Show_Eye == true)
                    {
                        switch (DataCenter.PlatformInfo.UI_Platform)
                        {
                            case 1:
                                C_Task.ExecuteTask(string.Format("\"{0}{1}\"", DataCenter.PlatformInfo.Path_DC_Root, "PELRAVEL.NotifyServer.exe"), "ShowToast 1");
                                break;
                            case 2:
                                C_Task.ExecuteTask(string.Format("\"{0}{1}\"", DataCenter.PlatformInfo.Path_DC_Root, "PELRAVEL.NotifyServer.exe"), "ShowToast 2");
                                break;
                        }
                    }

                    // Compares the raw numeric platform type with 1. The second toast passes the
                    // OS locale ID after a comma, for example "ShowToast 21,<LCID>" for UI type 2.
                    if (DataCenter.IsUpdateMode == false && DataCenter.PlatformInfo.Platform_Type == 1)
                    {
                        switch (DataCenter.PlatformInfo.UI_Platform)
                        {
                            case 1:
                                C_Task.ExecuteTask(string.Format("\"{0}{1}\"", DataCenter.PlatformInfo.Path_DC_Root, "PELRAVEL.NotifyServer.exe"), string.Format("ShowToast 11,{0}", DataCenter.PlatformInfo.OS_LCID));
                                break;
                            case 2:
                                C_Task.ExecuteTask(string.Format("\"{0}{1}\"", DataCenter.PlatformInfo.Path_DC_Root, "PELRAVEL.NotifyServer.exe"), string.Format("ShowToast 21,{0}", DataCenter.PlatformInfo.OS_LCID));
                                break;
                        }
                    }

                    // Dynamic Loading.
                    DataCenter.DynamicLoading.Init(DataCenter.PlatformInfo, C_Features.DataResponse);

                    // Update Support.
                    if (DataCenter.IsUpdateMode == true)
                    {
                        // In update mode, notebooks run LU_RunInstall and then poll IsNBUpdating
                        // every 20 ms. Other platforms load the Support component and drive it
                        // with the fixed command arrays below. Dynamic loading was set up first
                        // with PlatformInfo and the same response handler as the server, which
                        // LoadSupport depends on.
                        C_Log.Print("Ready to update module.");
                        DataCenter.CurSDKStatus = "7001,Ready to update module.";
                        DataCenter.NewEventStatus.ID_1 = 901;
                        DataCenter.NewEventStatus.ID_2 = 1;
                        DataCenter.NewEventStatus.Content = new string[2][];
                        DataCenter.NewEventStatus.Content[0] = new string[] { "Ready to update module." };
                        DataCenter.NewEventStatus.Content[1] = new string[1];
                        // cmd1 starts the run when UnComponent is blank and cmd3 when it is not.
                        // cmd2 is then sent repeatedly, and a reply equal to cmd4 ends the wait.
                        byte[] cmd1 = { 5, 3, 1, 8, 1, 0, 2, 2 };
                        byte[] cmd2 = { 5, 3, 1, 8, 1, 0, 2, 3 };
                        byte[] cmd3 = { 5, 3, 1, 8, 1, 0, 2, 5 };
                        byte[] cmd4 = { 5, 3, 1, 8, 1, 0, 3, 1 };

                        if (CS_CommonAPI.DataCenter.Platform_Type == Enum_Platform.NB)
                        {
                            DataCenter.NewEventStatus.ID_1 = 901;
                            DataCenter.NewEventStatus.ID_2 = 2;
                            DataCenter._OnlineData.LU_RunInstall();
                            DataCenter.NewEventStatus.ID_1 = 901;
                            DataCenter.NewEventStatus.ID_2 = 3;

                            // No timeout: the loop ends only when IsNBUpdating becomes false.
                            while (true)
                            {
                                SpinWait.SpinUntil(() => { return false; }, 20);
                                if (!DataCenter.IsNBUpdating) break;
                            }
                            DataCenter.NewEventStatus.ID_1 = 901;
                            DataCenter.NewEventStatus.ID_2 = 4;
                        }
                        else
                        {
                            DataCenter.DynamicLoading.LoadSupport();

                            DataCenter._OnlineData.Override_Define();
                            // The Support plugin is found by exact ComponentName. If it is
                            // missing, ID_2 is set to 7101 and no command is sent.
                            int PlugInIndex = DataCenter.DynamicLoading.List_IPlugin_SDK.FindIndex(x => x.ComponentName.Equals("Support"));

                            if (PlugInIndex > -1)
                            {
                                DataCenter.NewEventStatus.ID_1 = 901;
                                DataCenter.NewEventStatus.ID_2 = 2;
                                if (string.IsNullOrWhiteSpace(DataCenter.UnComponent))
                                {
                                    DataCenter.DynamicLoading.List_IPlugin_SDK[PlugInIndex]._IPlugin.Transfer_Command(cmd1);
                                }
                                else
                                {
                                    DataCenter.DynamicLoading.List_IPlugin_SDK[PlugInIndex]._IPlugin.Transfer_Command(cmd3);
                                }

                                DataCenter.NewEventStatus.ID_1 = 901;
                                DataCenter.NewEventStatus.ID_2 = 3;
                                byte[] output = null;
                                // Polls every 20 ms. Replies of one byte or less are ignored. A
                                // reply equal to cmd4, where CompareBytes returns 0, ends the
                                // wait. Any other reply is read as ASCII JSON and replaces
                                // NewEventStatus as a whole, so the IDs set after the loop land on
                                // that object.
                                while (true)
                                {
                                    SpinWait.SpinUntil(() => { return false; }, 20);
                                    output = DataCenter.DynamicLoading.List_IPlugin_SDK[PlugInIndex]._IPlugin.Transfer_Command(cmd2);
                                    if (output.Length > 1)
                                    {
                                        if (C_API.CompareBytes(output, cmd4) == 0) break;
                                        DataCenter.NewEventStatus = C_JSON.JSONDeSerializer<EventStatus>(Encoding.ASCII.GetString(output));
                                    }
                                }

                                DataCenter.NewEventStatus.ID_1 = 901;
                                DataCenter.NewEventStatus.ID_2 = 4;
                            }
                            else
                            {
                                DataCenter.NewEventStatus.ID_1 = 901;
                                DataCenter.NewEventStatus.ID_2 = 7101;
                            }
                        }
                    }

                    // Parse Component
                    if (DataCenter._OnlineData.OnlineData != null)
                    {
                        DataCenter.CurSDKStatus = "1007,Load components.";
                        DataCenter.NewEventStatus.ID_1 = 1001;
                        DataCenter.NewEventStatus.ID_2 = 1;
                        // Components are parsed and Override_Define is applied again, so their
                        // definitions come after any update.
                        DataCenter.DynamicLoading.ParseComponent();
                        DataCenter._OnlineData.Override_Define();
                    }

                    // Start monitoring processes.
                    DataCenter.CurSDKStatus = "1008,Prepare monitoring process.";
                    DataCenter.NewEventStatus.ID_1 = 1101;
                    DataCenter.NewEventStatus.ID_2 = 1;
                    DataCenter.NewEventStatus.Content = new string[1][];
                    DataCenter.NewEventStatus.Content[0] = new string[] { "Prepare monitoring process." };
                    C_Log.Print("Permission : " + DataCenter.DynamicLoading.Permission);
                    // Permission is a bit mask: 1 starts the power watcher, 2 the USB watcher and
                    // 4 both process start and stop traces. For example, 5 starts power and
                    // process watching but not USB.
                    if ((DataCenter.DynamicLoading.Permission & 1) > 0)
                    {
                        C_Log.Print("Monitor Power Event");
                        C_Watcher.StartWatcher(C_WatcherHandler.PowerEventWatcher_EventArrived);
                    }
                    DataCenter.NewEventStatus.ID_1 = 1101;
                    DataCenter.NewEventStatus.ID_2 = 2;

                    if ((DataCenter.DynamicLoading.Permission & 2) > 0)
                    {
                        C_Log.Print("Monitor USB Event");
                        C_Watcher.StartWatcher(C_WatcherHandler.USBEventWatcher_EventArrived);
                    }
                    DataCenter.NewEventStatus.ID_1 = 1101;
                    DataCenter.NewEventStatus.ID_2 = 3;

                    if ((DataCenter.DynamicLoading.Permission & 4) > 0)
                    {
                        C_Log.Print("Monitor Process Trace");
                        C_Watcher.StartWatcher(C_WatcherHandler.ProcessStartTrace_EventArrived);
                        C_Watcher.StartWatcher(C_WatcherHandler.ProcessStopTrace_EventArrived);
                    }
                    DataCenter.NewEventStatus.ID_1 = 1101;
                    DataCenter.NewEventStatus.ID_2 = 4;

                    try
                    {
                        // A failure to subscribe to display changes is ignored so that startup can
                        // still reach the ready state. The network-change subscription below has
                        // no such guard.
                        SystemEvents.DisplaySettingsChanged += C_WatcherHandler.SystemEvents_DisplaySettingsChanged;
                    }
                    catch
                    {
                    }

                    NetworkChange.NetworkAddressChanged += C_WatcherHandler.NetworkInterfaceChanged;

                    System.Threading.SpinWait.SpinUntil(() => { return false; }, 100);
                    // A 100 ms pause comes before ProcessReady and the ready status are set.
                    // Content gets four rows, and only the first holds text.
                    DataCenter.ProcessReady = true;
                    DataCenter.CurSDKStatus = "8001,PELRAVEL.CentralServer is ready.";
                    DataCenter.NewEventStatus.ID_1 = 8888;
                    DataCenter.NewEventStatus.ID_2 = 8888;
                    DataCenter.NewEventStatus.Content = new string[4][];
                    DataCenter.NewEventStatus.Content[0] = new string[] { "PELRAVEL.CentralServer is ready." };
                    DataCenter.NewEventStatus.Content[1] = null;
                    DataCenter.NewEventStatus.Content[2] = null;
                    DataCenter.NewEventStatus.Content[3] = null;
                    // A notebook SDK_UpdateStatus of 2 is moved to 3, then the host waits in 500
                    // ms steps until the process named in the check has exited. It then opens the
                    // UI and sets the value back to 0.
                    if (C_Registry.GetKeyIntValue("NB", "SDK_UpdateStatus") == 2)
                    {
                        C_Registry.SetKeyValue("NB", "SDK_UpdateStatus", 3);
                        while (System.Diagnostics.Process.GetProcessesByName("DCv2").Length != 0)
                        {
                            System.Threading.SpinWait.SpinUntil(() => { return false; }, 500);
                        }
                        System.Threading.SpinWait.SpinUntil(() => { return false; }, 100);
                        DataCenter._Common.Show_DC_UI();
                        C_Registry.SetKeyValue("NB", "SDK_UpdateStatus", 0);
                    }
                    Console.WriteLine("Waiting for command...");
                    // Stops the heartbeat thread. Main clears IsRunCounts only here, after the
                    // ready state is reached.
                    DataCenter.IsRunCounts = false;
                    C_Log.Print("PELRAVEL.CentralServer is ready.");
                }
            }
        }

        /// <summary>
        /// Writes the current local time once a second to Monitor_Run_Time as a 16-digit number:
        /// year, month, day, hour, minute, second and hundredths. A value that size needs a QWord.
        /// It stops once IsRunCounts is false, checked before each write.
        /// </summary>
        private static void Run_Counts()
        {
            while (DataCenter.IsRunCounts == true)
            {
                C_Registry.SetKeyValue("Component\\SDK", "Monitor_Run_Time", Convert.ToUInt64(DateTime.Now.ToString("yyyyMMddHHmmssff")), RegistryValueKind.QWord);
                System.Threading.SpinWait.SpinUntil(() => { return false; }, 1000);
            }
        }

        #endregion - Function -
    }
}
