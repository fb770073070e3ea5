/*
 * Keeps this machine's definition data in step with a web site, then drives component updates and
 * installs from it. Sync_DefineData loads the base and data definitions into OnlineBase and
 * OnlineData, downloading them when it can and falling back to local copies. Sync_API_Level_ID
 * then fills OnlineData.List_API from OnlineBase for the current UI platform. AutoUpdate,
 * Override_Define and GetAvailableModule look entries up by name in that list, so they need both
 * calls to have run first. Progress goes out through the shared DataCenter.NewEventStatus fields
 * (ID_1, ID_2, Content). InstallData saves a chosen package list to a file, and LU_RunInstall
 * works through that file on its own thread, saving it after each item.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ServiceProcess;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using CS_CommonAPI;

namespace PELRAVEL.CentralServer
{
    class C_OnlineData
    {
        /// <summary>
        /// Working definition set. Sync_DefineData builds it and empties List_API, and
        /// Sync_API_Level_ID fills List_API. AutoUpdate, Download_UpdateDat, Override_Define and
        /// GetAvailableModule dereference it without a null check, so Sync_DefineData must have
        /// returned true before any of them is called.
        /// </summary>
        internal Define_OnlineData OnlineData = null;
        /// <summary>
        /// Parsed base definitions, taken from the download, the local Define_Base.dat or the
        /// platform backup, in that order. Its List_API is the source for Sync_API_Level_ID, and
        /// its shared lists are attached to OnlineData.
        /// </summary>
        internal Define_BaseData OnlineBase = null;
        String Path_Define_Data = "";
        String Compare_MKT = "";
        String Compare_Model = "";
        String Compare_ModelPCB = "";
        /// <summary>
        /// Worker created by LU_RunInstall. Each call makes a new thread and overwrites this
        /// reference.
        /// </summary>
        Thread Thread_LU_Update = null;
        /// <summary>
        /// Display name of the item LU_RunInstall is downloading. It is set before each download
        /// starts.
        /// </summary>
        String CurDownloadName = "";
        /// <summary>
        /// Last progress value after clamping to 0..100 by CallBack_Percentage. LU_RunInstall
        /// copies it into the status slot when a download fails and when an install starts.
        /// </summary>
        long CurPercentage = 0;

        /// <summary>
        /// Builds the local Define_Data.dat path and caches the platform's MKT, model, and model
        /// plus the first character of the PCB version.
        /// </summary>
        internal C_OnlineData()
        {
            Path_Define_Data = DataCenter.PlatformInfo.Path_DC_Data + "Define_Data.dat";

            // Compare_MKT and Compare_Model are set before the Substring call. If PCB_Ver is
            // empty, Substring(0, 1) throws and the catch leaves only Compare_ModelPCB at "". With
            // Model "A" and PCB_Ver "2.1" the result is "A_2".
            try
            {
                Compare_MKT = DataCenter.PlatformInfo.MKT;
                Compare_Model = DataCenter.PlatformInfo.Model;
                Compare_ModelPCB = DataCenter.PlatformInfo.Model + "_" + DataCenter.PlatformInfo.PCB_Ver.Substring(0, 1);
            }
            catch { }
        }

        /// <summary>
        /// Reads the IsPreInstall registry value and returns 2 for the values it handles (1, 2 and
        /// 101) and 0 for any other. Value 1 is moved to 2, and value 101 is moved to 102 after the
        /// backup files are removed.
        /// </summary>
        internal int Change_DefineData()
        {
            switch (C_Registry.GetKeyIntValue("Component\\SDK", "IsPreInstall"))
            {
                case 1:
                    // Writing 2 means the next call takes the case 2 branch, which only returns 2
                    // and changes nothing.
                    C_Registry.SetKeyValue("Component\\SDK", "IsPreInstall", 2, Microsoft.Win32.RegistryValueKind.DWord);
                    return 2;
                case 2:
                    return 2;
                // Deletes both platform backups of the base file. Once they are gone, the
                // last-resort restore in Sync_DefineData has nothing to copy back until a later
                // successful download recreates one.
                case 101:
                    try
                    {
                        if (File.Exists(DataCenter.PlatformInfo.Path_DC_Data + "Define_Base.N"))
                        {
                            File.Delete(DataCenter.PlatformInfo.Path_DC_Data + "Define_Base.N");
                        }

                        if (File.Exists(DataCenter.PlatformInfo.Path_DC_Data + "Define_Base.M"))
                        {
                            File.Delete(DataCenter.PlatformInfo.Path_DC_Data + "Define_Base.M");
                        }
                    }
                    catch(Exception ex)
                    {
                        C_Log.Print("Failed to change define data.");
                        C_Log.Print(ex.ToString());
                    }

                    // Runs even when the deletion above threw. Because 102 has no case, every
                    // later call falls through and returns 0.
                    C_Registry.SetKeyValue("Component\\SDK", "IsPreInstall", 102, Microsoft.Win32.RegistryValueKind.DWord);
                    return 2;
            }

            return 0;
        }

        /// <summary>
        /// Returns true when a base definition could be parsed from some source, and then
        /// OnlineData is non-null with List_API empty. Order of sources for the base: fresh
        /// download, then the current Define_Base.dat, then the platform backup copied over it. The
        /// data definition comes only from the download, otherwise an empty object is used.
        /// </summary>
        internal bool Sync_DefineData()
        {
            bool IsOnlineBaseAvailable = false;
            bool IsOnlineDataAvailable = false;
            String strContent = "";
            int iIndex = -1;

            try
            {
                // Starts as offline, so it stays false unless the URL refresh below succeeds.
                // Later branches here and in Download_UpdateDat test this flag.
                DataCenter.NetworkAvailable = false;

                // Passes the platform info to the plugin named "Support", when one is loaded,
                // before the URL refresh. The step is skipped when no such plugin is present.
                iIndex = DataCenter.DynamicLoading.List_IPlugin_SDK.FindIndex(x => x.ComponentName.Equals("Support"));
                if (iIndex > -1)
                {
                    DataCenter.DynamicLoading.List_IPlugin_SDK[iIndex]._IPlugin.Transfer_StructData(DataCenter.PlatformInfo);
                }

                // A true result is taken as network available. Both files are then downloaded
                // under temporary "_Online" names so the existing local files are untouched until
                // the new ones parse.
                if (DataCenter._BaseData.Refresh_WebSiteTargetUrl())
                {
                    DataCenter.NetworkAvailable = true;
                    
                    // The NB platform reads from an "NB" sub-path. The base file comes from
                    // CS_CommonAPI.DataCenter.WebSiteTargetUrl, while the data file comes from
                    // PlatformInfo.WebSiteTargetUrl.
                    if (CS_CommonAPI.DataCenter.Platform_Type == Enum_Platform.NB)
                    {
                        IsOnlineBaseAvailable = C_Web.Download(CS_CommonAPI.DataCenter.WebSiteTargetUrl + "/DefineData/NB/Define_Base.dat", DataCenter.PlatformInfo.Path_DC_Data, "Define_Base_Online.dat");
                        IsOnlineDataAvailable = C_Web.Download(DataCenter.PlatformInfo.WebSiteTargetUrl + "/NB/Define_Data_v4.dat", DataCenter.PlatformInfo.Path_DC_Data, "Define_Data_Online.dat");
                    }
                    else
                    {
                        IsOnlineBaseAvailable = C_Web.Download(CS_CommonAPI.DataCenter.WebSiteTargetUrl + "/DefineData/Define_Base.dat", DataCenter.PlatformInfo.Path_DC_Data, "Define_Base_Online.dat");
                        IsOnlineDataAvailable = C_Web.Download(DataCenter.PlatformInfo.WebSiteTargetUrl + "/Define_Data_v4.dat", DataCenter.PlatformInfo.Path_DC_Data, "Define_Data_Online.dat");
                    }
                }
                else
                {
                    C_Log.Print("No network available.");
                }

                // A downloaded file that is empty or whitespace is not parsed, and OnlineBase
                // keeps whatever value it already had.
                if (IsOnlineBaseAvailable)
                {
                    strContent = C_File.GetFileContent(DataCenter.PlatformInfo.Path_DC_Data + "Define_Base_Online.dat");
                    if (!String.IsNullOrWhiteSpace(strContent))
                    {
                        OnlineBase = C_JSON.JSONDeSerializer<Define_BaseData>(strContent);
                        if (OnlineBase == null)
                        {
                            C_Log.Print("Failed to parse online base data.");
                        }
                    }
                }
                else
                {
                    OnlineBase = null;
                }

                // Falls back to the local Define_Base.dat. Clearing IsOnlineBaseAvailable also
                // stops the replace step below from overwriting the local file with a download
                // that failed to parse.
                if (OnlineBase == null)
                {
                    IsOnlineBaseAvailable = false;
                    strContent = C_File.GetFileContent(DataCenter.PlatformInfo.Path_DC_Data + "Define_Base.dat");
                    if (!String.IsNullOrWhiteSpace(strContent))
                    {
                        OnlineBase = C_JSON.JSONDeSerializer<Define_BaseData>(strContent);
                        if (OnlineBase == null)
                        {
                            C_Log.Print("Failed to parse online base data.");
                        }
                    }
                }

                // Data has no local fallback. If it was not downloaded, OnlineData is set to null
                // and replaced with an empty object further down.
                if (IsOnlineDataAvailable)
                {
                    strContent = C_File.GetFileContent(DataCenter.PlatformInfo.Path_DC_Data + "Define_Data_Online.dat");
                    if (!String.IsNullOrWhiteSpace(strContent))
                    {
                        OnlineData = C_JSON.JSONDeSerializer<Define_OnlineData>(strContent);
                        if (OnlineData == null)
                        {
                            C_Log.Print("Failed to parse online data.");
                        }
                    }
                }
                else
                {
                    OnlineData = null;
                }

                // Promotes the parsed download to Define_Base.dat. It deletes first because
                // File.Move throws when the destination exists. The result is then copied to the
                // .N backup on NB and to .M otherwise. Errors are swallowed, since OnlineBase is
                // already parsed in memory.
                if (IsOnlineBaseAvailable && (OnlineBase != null))
                {
                    try
                    {
                        File.Delete(DataCenter.PlatformInfo.Path_DC_Data + "Define_Base.dat");
                        File.Move(DataCenter.PlatformInfo.Path_DC_Data + "Define_Base_Online.dat", DataCenter.PlatformInfo.Path_DC_Data + "Define_Base.dat");

                        if (CS_CommonAPI.DataCenter.Platform_Type == Enum_Platform.NB)
                        {
                            File.Copy(DataCenter.PlatformInfo.Path_DC_Data + "Define_Base.dat", DataCenter.PlatformInfo.Path_DC_Data + "Define_Base.N", true);
                        }
                        else
                        {
                            File.Copy(DataCenter.PlatformInfo.Path_DC_Data + "Define_Base.dat", DataCenter.PlatformInfo.Path_DC_Data + "Define_Base.M", true);
                        }
                    }
                    catch { }
                }

                // Temporary downloads are removed on every run. After a successful promotion the
                // base temp file has already been moved, so only leftovers from failures remain
                // here.
                if (File.Exists(DataCenter.PlatformInfo.Path_DC_Data + "Define_Base_Online.dat"))
                {
                    try
                    {
                        File.Delete(DataCenter.PlatformInfo.Path_DC_Data + "Define_Base_Online.dat");
                    }
                    catch { }
                }

                if (File.Exists(DataCenter.PlatformInfo.Path_DC_Data + "Define_Data_Online.dat"))
                {
                    try
                    {
                        File.Delete(DataCenter.PlatformInfo.Path_DC_Data + "Define_Data_Online.dat");
                    }
                    catch { }
                }

                // Last resort when neither source parsed: the platform's backup is copied over
                // Define_Base.dat and parsed again. If no backup exists, whatever Define_Base.dat
                // holds is parsed a second time.
                if (OnlineBase == null)
                {
                    try
                    {
                        if (CS_CommonAPI.DataCenter.Platform_Type == Enum_Platform.NB)
                        {
                            if (File.Exists(DataCenter.PlatformInfo.Path_DC_Data + "Define_Base.N"))
                            {
                                File.Copy(DataCenter.PlatformInfo.Path_DC_Data + "Define_Base.N", DataCenter.PlatformInfo.Path_DC_Data + "Define_Base.dat", true);
                            }
                        }
                        else
                        {
                            if (File.Exists(DataCenter.PlatformInfo.Path_DC_Data + "Define_Base.M"))
                            {
                                File.Copy(DataCenter.PlatformInfo.Path_DC_Data + "Define_Base.M", DataCenter.PlatformInfo.Path_DC_Data + "Define_Base.dat", true);
                            }
                        }
                        
                        if (File.Exists(DataCenter.PlatformInfo.Path_DC_Data + "Define_Base.dat"))
                        {
                            strContent = C_File.GetFileContent(DataCenter.PlatformInfo.Path_DC_Data + "Define_Base.dat");
                            if (!String.IsNullOrWhiteSpace(strContent))
                            {
                                OnlineBase = C_JSON.JSONDeSerializer<Define_BaseData>(strContent);
                                if (OnlineBase == null)
                                {
                                    C_Log.Print("Failed to parse online base data (backup).");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        C_Log.Print("Failed to restore online base data.");
                        C_Log.Print(ex.ToString());
                    }
                }

                // Without base definitions the caller gets false. OnlineData may still have been
                // replaced by the download at this point.
                if (OnlineBase == null)
                {
                    return false;
                }

                if (OnlineData == null)
                {
                    OnlineData = new Define_OnlineData();
                }

                try
                {
                    // List_API is reset to an empty list. Sync_API_Level_ID must run afterwards to
                    // fill it, or every name lookup in the later methods returns -1.
                    OnlineData.List_API = new List<Define_ID>();
                    // These settings always come from the base definitions, whichever source
                    // supplied them, and overwrite anything the data file carried.
                    OnlineData.PlatformRules = OnlineBase.PlatformRules;
                    OnlineData.List_UninstallApp = OnlineBase.List_UninstallApp;
                    OnlineData.List_Store = OnlineBase.List_Store;
                    OnlineData.List_LU_Type = OnlineBase.List_LU_Type;
                    OnlineData.CloudSetting = OnlineBase.CloudSetting;

                    // When the URL refresh failed, every OnlineVer in both package lists is
                    // blanked, so any version comparison here has no online value to use.
                    if (!DataCenter.NetworkAvailable)
                    {
                        if (OnlineData != null)
                        {
                            if (OnlineData.List_Common_SDK != null)
                            {
                                for (int i = 0; i < OnlineData.List_Common_SDK.Count; i++)
                                {
                                    OnlineData.List_Common_SDK[i].OnlineVer = "";
                                }
                            }

                            if (OnlineData.List_Package != null)
                            {
                                for (int i = 0; i < OnlineData.List_Package.Count; i++)
                                {
                                    OnlineData.List_Package[i].OnlineVer = "";
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Returns false even though OnlineData has already been partly updated above.
                    C_Log.Print("Failed to parse online data (ID).");
                    C_Log.Print(ex.ToString());
                    return false;
                }

                return true;
            }
            catch(Exception ex)
            {
                // Any other exception ends the sync as failed, with the network flag left at
                // whatever it was when the exception was thrown.
                C_Log.Print("Failed to parse online data (Unknow).");
                C_Log.Print(ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Appends to OnlineData.List_API one flattened Define_ID for each OnlineBase entry enabled
        /// on the current UI platform, choosing that platform's ID and Level. Each call appends, so
        /// it relies on Sync_DefineData having emptied the list first.
        /// </summary>
        internal void Sync_API_Level_ID()
        {
            try
            {
                // Sorts the list by Priority, highest first. Priorities 3, 9, 5 become 9, 5, 3, so
                // List_API ends up in the same descending order. List.Sort is not stable, so
                // entries with equal priorities have no fixed order.
                OnlineBase.List_API.Sort(delegate(Define_ID_v2 x, Define_ID_v2 y)
                {
                    return (-(x.Priority.CompareTo(y.Priority)));
                });

                foreach (Define_ID_v2 tmp in OnlineBase.List_API)
                {
                    // Bit (UI_Platform - 1) of the entry's platform mask decides inclusion. With
                    // UI_Platform 3 the test value is 2^2 = 4, and a mask of 5 (binary 101) gives
                    // 5 & 4 = 4, so the entry is included.
                    UInt32 tmpCompare = tmp.UI_Platform & Convert.ToUInt32(Math.Pow(2, DataCenter.PlatformInfo.UI_Platform-1));
                    if (tmpCompare != 0)
                    {
                        Define_ID parse = new Define_ID();
                        parse.Name = tmp.Name;
                        parse.DisplayStr = tmp.DisplayStr;
                        parse.WebPath = tmp.WebPath;

                        // Per-platform arrays are indexed from 0. UI_Platform 3 takes ID[2] when
                        // the list has at least 3 entries, and element 0 otherwise.
                        if ((DataCenter.PlatformInfo.UI_Platform > 0) && (DataCenter.PlatformInfo.UI_Platform <= tmp.ID.Count))
                        {
                            parse.ID = tmp.ID[Convert.ToInt32(DataCenter.PlatformInfo.UI_Platform - 1)];
                        }
                        else
                        {
                            parse.ID = tmp.ID[0];
                        }

                        // Same selection as for ID: Level[UI_Platform - 1] when it exists, else
                        // Level[0].
                        if ((DataCenter.PlatformInfo.UI_Platform > 0) && (DataCenter.PlatformInfo.UI_Platform <= tmp.Level.Count))
                        {
                            parse.Level = tmp.Level[Convert.ToInt32(DataCenter.PlatformInfo.UI_Platform - 1)];
                        }
                        else
                        {
                            parse.Level = tmp.Level[0];
                        }

                        parse.Permission = tmp.Permission;
                        parse.UI_Platform = tmp.UI_Platform;
                        parse.Priority = tmp.Priority;

                        OnlineData.List_API.Add(parse);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception, including a null OnlineBase, stops the loop. Entries appended
                // before it stay in List_API.
                C_Log.Print("Failed to parse online data (api id).");
                C_Log.Print(ex.ToString());
            }
        }

        /// <summary>
        /// Installs newer versions of the supported common SDK components, in priority order. Each
        /// component's result code goes into NewEventStatus.Content[1] at its index in the sorted
        /// list, and its component name goes into Content[0].
        /// </summary>
        internal void AutoUpdate()
        {
            // Without a component list, it reports an event and returns before touching the
            // registry or Content.
            if (OnlineData.List_Common_SDK == null)
            {
                DataCenter.NewEventStatus.ID_1 = 501;
                DataCenter.NewEventStatus.ID_2 = 2;
                return;
            }

            String strFilePath = "";
            String strCmdLine = "";
            bool blTmp = false;
            C_Registry.SetKeyValue("Component\\SDK", "UpdateStatus", 2, Microsoft.Win32.RegistryValueKind.DWord);
            // Both rows are sized to the component count before sorting, but they are written
            // after sorting, so index i always refers to the sorted position. Unsupported
            // components leave their slots null.
            DataCenter.NewEventStatus.Content = new String[2][];
            DataCenter.NewEventStatus.Content[0] = new String[OnlineData.List_Common_SDK.Count];
            DataCenter.NewEventStatus.Content[1] = new String[OnlineData.List_Common_SDK.Count];

            int iTmp = 0;
            for (int i = 0; i < OnlineData.List_Common_SDK.Count; i++)
            {
                // The entry named "SDK" gets priority 9999 so the descending sort places it ahead
                // of the others. That holds unless another entry is 9999 or higher.
                if (OnlineData.List_Common_SDK[i].DisplayStr.Equals("SDK"))
                {
                    OnlineData.List_Common_SDK[i].Priority = 9999;
                    continue;
                }

                // Other entries take the Priority of the List_API entry whose Name equals their
                // DisplayStr. Entries with no match keep the priority they were loaded with.
                iTmp = OnlineData.List_API.FindIndex(x => x.Name.Equals(OnlineData.List_Common_SDK[i].DisplayStr));
                if (iTmp > -1)
                {
                    OnlineData.List_Common_SDK[i].Priority = OnlineData.List_API[iTmp].Priority;
                }
            }

            OnlineData.List_Common_SDK.Sort(delegate(Define_Package x, Define_Package y)
            {
                return (-(x.Priority.CompareTo(y.Priority)));
            });

            for (int i = 0; i < OnlineData.List_Common_SDK.Count; i++)
            {
                try
                {
                    // IsSupport is written back onto the component, so later readers see the
                    // parsed result.
                    OnlineData.List_Common_SDK[i].IsSupport = DataCenter._Common.ParseIsSupport(OnlineData.List_Common_SDK[i].Support);
                    if (OnlineData.List_Common_SDK[i].IsSupport)
                    {
                        DataCenter.NewEventStatus.Content[0][i] = OnlineData.List_Common_SDK[i].Component;
                        OnlineData.List_Common_SDK[i].LocalVer = C_Registry.GetKeyValue("Component\\" + OnlineData.List_Common_SDK[i].Component, "Version");
                        for (int j = 0; j < 4; j++)
                        {
                            if (OnlineData.List_Common_SDK[i].Array_LocalVer[j] < OnlineData.List_Common_SDK[i].Array_OnlineVer[j])
                            {
                                OnlineData.List_Common_SDK[i].UpdateStatus = Enum_UpdateStatus.CanUpdate;
                                break;
                            }
                        }

                        strFilePath = DataCenter.PlatformInfo.Path_DC_Download + OnlineData.List_Common_SDK[i].File;
                        strCmdLine = OnlineData.List_Common_SDK[i].File.Replace(".exe", "");

                        // An old file of the same name is removed before any download, so the hash
                        // check and the install only ever see the file fetched on this run.
                        if (File.Exists(strFilePath))
                        {
                            File.Delete(strFilePath);
                        }

                        // For a component that downloads, Content[1][i] moves through "0001",
                        // "0003", "0004", then "0005" or "7002". A failed download leaves it at
                        // "0001".
                        if (OnlineData.List_Common_SDK[i].UpdateStatus == Enum_UpdateStatus.CanUpdate)
                        {
                            DataCenter.NewEventStatus.ID_1 = 501;
                            DataCenter.NewEventStatus.ID_2 = 3;
                            DataCenter.NewEventStatus.Content[1][i] = "0001";
                            blTmp = C_Web.Download(DataCenter.PlatformInfo.WebSiteTargetUrl + OnlineData.List_Common_SDK[i].WebPath + OnlineData.List_Common_SDK[i].File, DataCenter.PlatformInfo.Path_DC_Download, OnlineData.List_Common_SDK[i].File);
                            if (blTmp)
                            {
                                DataCenter.NewEventStatus.ID_1 = 501;
                                DataCenter.NewEventStatus.ID_2 = 3;
                                DataCenter.NewEventStatus.Content[1][i] = "0003";

                                // An empty CRC skips verification. On a mismatch, continue skips
                                // both the install and the file deletion, and the file is only
                                // removed when it is deleted before the next download.
                                if (!String.IsNullOrWhiteSpace(OnlineData.List_Common_SDK[i].CRC))
                                {
                                    if (!C_File.GetSHA256(strFilePath).Equals(OnlineData.List_Common_SDK[i].CRC))
                                    {
                                        DataCenter.NewEventStatus.Content[1][i] = "7001";
                                        continue;
                                    }
                                }
                                
                                // The condition never becomes true, so this blocks the calling
                                // thread for about 200 ms before the installer starts.
                                System.Threading.SpinWait.SpinUntil(() => false, 200);

                                DataCenter.NewEventStatus.ID_1 = 501;
                                DataCenter.NewEventStatus.ID_2 = 3;
                                DataCenter.NewEventStatus.Content[1][i] = "0004";
                                // An exit code of 0 counts as success. Any other value is logged
                                // with its code and reported as "7002".
                                iTmp = C_Task.ExecuteTask(strFilePath, OnlineData.List_Common_SDK[i].Parameter, true, 0);
                                if (iTmp == 0)
                                {
                                    DataCenter.NewEventStatus.Content[1][i] = "0005";
                                    C_Log.Print(String.Format("Auto Update {0} is done [{1}].", OnlineData.List_Common_SDK[i].Component, iTmp));
                                }
                                else
                                {
                                    DataCenter.NewEventStatus.Content[1][i] = "7002";
                                    C_Log.Print(String.Format("Auto Update {0} failed. [{1}]", OnlineData.List_Common_SDK[i].Component, iTmp));
                                }

                                System.Threading.SpinWait.SpinUntil(() => false, 200);

                                // Deletion failures are ignored. The stale file is removed before
                                // the next download of the same name.
                                try
                                {
                                    File.Delete(strFilePath);
                                }
                                catch { }
                            }
                        }
                        else
                        {
                            // The component is supported but no part of its version is lower, so
                            // it is marked "0002" and nothing is downloaded.
                            DataCenter.NewEventStatus.ID_1 = 501;
                            DataCenter.NewEventStatus.ID_2 = 3;
                            DataCenter.NewEventStatus.Content[1][i] = "0002";
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception for one component marks only that slot "7002", and the loop
                    // carries on with the next component.
                    DataCenter.NewEventStatus.ID_1 = 501;
                    DataCenter.NewEventStatus.ID_2 = 3;
                    DataCenter.NewEventStatus.Content[1][i] = "7002";
                    C_Log.Print(String.Format("Auto Update {0} , error : {1}", OnlineData.List_Common_SDK[i].Component, ex.ToString()));
                }
            }
        }

        /// <summary>
        /// Makes sure each file in List_UpdateDat exists locally with the expected SHA-256 value,
        /// downloading it from WebDataTargetUrl when it is missing or differs. It then posts a
        /// closing event.
        /// </summary>
        internal void Download_UpdateDat()
        {
            DataCenter.NewEventStatus.ID_1 = 701;
            DataCenter.NewEventStatus.ID_2 = 1;         //Send event of "Start download update dat file."

            // When offline or without a list, no file is checked, but the closing event below is
            // still posted.
            if ((DataCenter.NetworkAvailable) && (OnlineData.List_UpdateDat != null))
            {
                bool blExist = false;
                String strFilePath = "";

                for (int i = 0; i < OnlineData.List_UpdateDat.Count; i++)
                {
                    blExist = false;
                    strFilePath = DataCenter.PlatformInfo.Path_DC_Root + OnlineData.List_UpdateDat[i].LocalPath + OnlineData.List_UpdateDat[i].File;

                    // Here blExist means "needs download": true when the file is missing or its
                    // hash differs from CRC.
                    if (File.Exists(strFilePath))
                    {
                        blExist = !(C_File.GetSHA256(strFilePath).Equals(OnlineData.List_UpdateDat[i].CRC));
                    }
                    else
                    {
                        blExist = true;
                    }

                    if (blExist)
                    {
                        // Makes up to three attempts (j = 1, 2, 3), stopping at the first success.
                        // If all three fail, blExist ends false.
                        for (int j = 1; j < 4; j++)
                        {
                            blExist = C_Web.Download(DataCenter.PlatformInfo.WebDataTargetUrl + OnlineData.List_UpdateDat[i].WebPath + OnlineData.List_UpdateDat[i].File, DataCenter.PlatformInfo.Path_DC_Root + OnlineData.List_UpdateDat[i].LocalPath, OnlineData.List_UpdateDat[i].File);
                            if (blExist)
                            {
                                C_Log.Print("Download " + OnlineData.List_UpdateDat[i].File + " update file .");
                                break;
                            }
                            else
                            {
                                C_Log.Print("Download " + OnlineData.List_UpdateDat[i].File + " update file failed (" + j.ToString() + ").");
                            }
                        }
                    }

                    // After this point the flag is true only when a download happened and
                    // succeeded. It is false both for a file that was already current and for one
                    // whose three attempts failed.
                    Console.WriteLine("Download File : " + OnlineData.List_UpdateDat[i].File + ", " + blExist.ToString());
                }
                        
            }

            // The closing event depends on DataCenter.ProcessReady.
            if (DataCenter.ProcessReady)
            {
                DataCenter.NewEventStatus.ID_1 = 8888;
                DataCenter.NewEventStatus.ID_2 = 8888;
            }
            else
            {
                DataCenter.NewEventStatus.ID_1 = 701;
                DataCenter.NewEventStatus.ID_2 = 2;         //Send event of "Finish download update dat file.".
            }
        }

        /// <summary>
        /// Applies ID, Level and Permission from OnlineData.List_API to each loaded SDK plugin,
        /// matching by name, and mirrors them into the registry. It then drops plugins with no
        /// match and orders the rest by ID.
        /// </summary>
        internal void Override_Define()
        {
            int iIndex = -1;
            DataCenter.NewEventStatus.ID_1 = 1002;
            DataCenter.NewEventStatus.ID_2 = 1;         //Send event of "Override Plugin define data."
            // Both rows are sized to the plugin count before any removal. They hold, for each
            // original plugin in its original order, the List_API index found (or "-1") and the
            // component name.
            DataCenter.NewEventStatus.Content = new String[2][];
            DataCenter.NewEventStatus.Content[0] = new String[DataCenter.DynamicLoading.List_IPlugin_SDK.Count];
            DataCenter.NewEventStatus.Content[1] = new String[DataCenter.DynamicLoading.List_IPlugin_SDK.Count];

            for (int i = 0; i < DataCenter.DynamicLoading.List_IPlugin_SDK.Count; i++)
            {
                // Returns -1 when no API entry has this plugin's name, for example when
                // Sync_API_Level_ID filtered it out for this UI platform.
                iIndex = OnlineData.List_API.FindIndex(x => x.Name.Equals(DataCenter.DynamicLoading.List_IPlugin_SDK[i].ComponentName));

                DataCenter.NewEventStatus.Content[0][i] = iIndex.ToString();
                DataCenter.NewEventStatus.Content[1][i] = DataCenter.DynamicLoading.List_IPlugin_SDK[i].ComponentName;

                if (iIndex > -1)
                {
                    DataCenter.DynamicLoading.List_IPlugin_SDK[i].ID = OnlineData.List_API[iIndex].ID;
                    // The same three values are written under the component's registry key, so the
                    // registry matches the in-memory plugin.
                    C_Registry.SetKeyValue("Component\\" + DataCenter.DynamicLoading.List_IPlugin_SDK[i].ComponentName, "ID", OnlineData.List_API[iIndex].ID, Microsoft.Win32.RegistryValueKind.DWord);

                    DataCenter.DynamicLoading.List_IPlugin_SDK[i].Level = OnlineData.List_API[iIndex].Level;
                    C_Registry.SetKeyValue("Component\\" + DataCenter.DynamicLoading.List_IPlugin_SDK[i].ComponentName, "Level", OnlineData.List_API[iIndex].Level, Microsoft.Win32.RegistryValueKind.DWord);

                    DataCenter.DynamicLoading.List_IPlugin_SDK[i].Permission = OnlineData.List_API[iIndex].Permission;
                    C_Registry.SetKeyValue("Component\\" + DataCenter.DynamicLoading.List_IPlugin_SDK[i].ComponentName, "Permission", OnlineData.List_API[iIndex].Permission, Microsoft.Win32.RegistryValueKind.DWord);
                    // Permission bits from every matched plugin are ORed into one total. Nothing
                    // here resets it, so bits from earlier calls remain.
                    DataCenter.DynamicLoading.Permission |= OnlineData.List_API[iIndex].Permission;
                }
                else
                {
                    // Plugins without a match get ID -1 so the RemoveAll below drops them.
                    DataCenter.DynamicLoading.List_IPlugin_SDK[i].ID = -1;
                }

            }

            // Removes every plugin whose ID is negative, which includes any whose matching API
            // entry carried a negative ID.
            DataCenter.DynamicLoading.List_IPlugin_SDK.RemoveAll(x => x.ID < 0);

            // Ascending by ID, so the lowest ID comes first.
            DataCenter.DynamicLoading.List_IPlugin_SDK.Sort(delegate(Struct_IPlugin_SDK x, Struct_IPlugin_SDK y)
            {
                return (x.ID.CompareTo(y.ID));
            });

            // Recomputed after removal and sorting, because both change the indices. The result is
            // -1 when no "Engine" plugin survived.
            DataCenter.IPlugin_Engine_Index = DataCenter.DynamicLoading.List_IPlugin_SDK.FindIndex(x => x.ComponentName.Equals("Engine"));
            
            DataCenter.NewEventStatus.ID_2 = 2;         //Send event of "Override Plugin define data done."
        }

        /// <summary>
        /// Builds one entry for each supported package that has a matching List_API entry. Each
        /// entry gets the platform's display string, the installed version from the registry and an
        /// install status.
        /// </summary>
        internal List<Define_Package_NB> GetAvailableModule()
        {
            C_Log.Print("Get available module.");

            List<Define_Package_NB> List_Results = new List<Define_Package_NB>();
            Define_Package_NB Obj_Define_Package_NB = null;
            int iIndex = -1;

            // Any exception is swallowed and the caller gets the entries gathered so far. If
            // List_API or List_Package is null, the result is an empty list.
            try
            {
                if ((OnlineData.List_API != null) && (OnlineData.List_Package != null))
                {
                    Obj_Define_Package_NB = null;
                    for (int i = 0; i < OnlineData.List_Package.Count; i++)
                    {
                        // IsSupport is written back onto the package as well as used for the
                        // filter.
                        OnlineData.List_Package[i].IsSupport = DataCenter._Common.ParseIsSupport(OnlineData.List_Package[i].Support);
                        if (OnlineData.List_Package[i].IsSupport)
                        {
                            Obj_Define_Package_NB = new Define_Package_NB();
                            Obj_Define_Package_NB.Component = OnlineData.List_Package[i].Component;
                            iIndex = OnlineData.List_API.FindIndex(x => x.Name.Equals(OnlineData.List_Package[i].Component));
                            // Supported packages whose Component matches no List_API name are
                            // skipped and not returned.
                            if (iIndex > -1)
                            {
                                // DisplayStr here is an array per platform. UI_Platform 2 picks
                                // element 1 when the array has at least 2 elements, and element 0
                                // otherwise.
                                if ((DataCenter.PlatformInfo.UI_Platform > 0) && (DataCenter.PlatformInfo.UI_Platform <= OnlineData.List_API[iIndex].DisplayStr.Length))
                                {
                                    Obj_Define_Package_NB.DisplayStr = OnlineData.List_API[iIndex].DisplayStr[Convert.ToInt32(DataCenter.PlatformInfo.UI_Platform - 1)];
                                }
                                else
                                {
                                    Obj_Define_Package_NB.DisplayStr = OnlineData.List_API[iIndex].DisplayStr[0];
                                }

                                Obj_Define_Package_NB.File = OnlineData.List_Package[i].File;
                                Obj_Define_Package_NB.CRC = OnlineData.List_Package[i].CRC;
                                Obj_Define_Package_NB.Parameter = OnlineData.List_Package[i].Parameter;
                                Obj_Define_Package_NB.Size = OnlineData.List_Package[i].Size;
                                Obj_Define_Package_NB.Description = OnlineData.List_Package[i].Description;
                                Obj_Define_Package_NB.LocalVer = C_Registry.GetKeyValue("Component\\" + OnlineData.List_Package[i].Component, "Version");
                                // An empty or missing registry Version means NotInstalled. Any
                                // value means Installed, which the check below may raise to
                                // UpdateAvailable.
                                if (String.IsNullOrWhiteSpace(Obj_Define_Package_NB.LocalVer))
                                {
                                    Obj_Define_Package_NB.InstallStatus = (int)PackageInstallStatus.NotInstalled;
                                }
                                else
                                {
                                    Obj_Define_Package_NB.InstallStatus = (int)PackageInstallStatus.Installed;
                                }
                                Obj_Define_Package_NB.OnlineVer = OnlineData.List_Package[i].OnlineVer;
                                Obj_Define_Package_NB.WebPath = OnlineData.List_Package[i].WebPath;
                                Obj_Define_Package_NB.InstallReboot = OnlineData.List_Package[i].InstallReboot;

                                if (Obj_Define_Package_NB.InstallStatus == (int)PackageInstallStatus.Installed)
                                {
                                    for (int j = 0; j < 4; j++)
                                    {
                                        if (Obj_Define_Package_NB.Array_LocalVer[j] < Obj_Define_Package_NB.Array_OnlineVer[j])
                                        {
                                            Obj_Define_Package_NB.InstallStatus = (int)PackageInstallStatus.UpdateAvailable;
                                            break;
                                        }
                                    }
                                }

                                List_Results.Add(Obj_Define_Package_NB);
                            }
                        }
                    }
                }
            }
            catch {}

            return List_Results;
        }

        /// <summary>
        /// Progress callback passed to C_Web.DownloadEx. It clamps the value to 0..100, so 150
        /// becomes 100 and -5 becomes 0, stores it, and publishes it.
        /// </summary>
        internal void CallBack_Percentage(long lValue)
        {
            if (lValue < 0)
            {
                lValue = 0;
            }
            else if (lValue > 100)
            {
                lValue = 100;
            }

            CurPercentage = lValue;

            // Needs Content[0] to have at least three slots, which LU_RunInstall allocates before
            // any download starts.
            DataCenter.NewEventStatus.Content[0][2] = Convert.ToString(CurPercentage);
        }

        /// <summary>
        /// Saves the install list as JSON for LU_RunInstall to pick up. It then sends custom
        /// command 201 to the named Windows service if that service is running, and finally sends
        /// the release command.
        /// </summary>
        internal void InstallData(List<InstallData> List_InstallData)
        {
            C_Registry.SetKeyValue("Component\\SDK", "UpdateStatus", 2, Microsoft.Win32.RegistryValueKind.DWord);
            String strFilePath = "";
            
            // The folder sits at the drive root of Path_DC_Root. A root path on "D:\" gives a
            // folder under "D:\", whatever the rest of Path_DC_Root is.
            strFilePath = Path.GetPathRoot(DataCenter.PlatformInfo.Path_DC_Root);
            strFilePath += "PELRAVEL\\OneDC\\";

            // LU_RunInstall reads this same file name from the same folder, so both methods must
            // build identical paths.
            String strJSONContent = C_JSON.JSONSerializer<List<InstallData>>(List_InstallData);
            C_File.WriteStrToFile(strFilePath, "InstallData.dat", strJSONContent);

            try
            {
                List<ServiceController> ServiceArray = ServiceController.GetServices().ToList();
                // ExecuteCommand sends a custom control code to the service, and only when it is
                // in the Running state. Lookup or command errors are swallowed.
                ServiceController service = ServiceArray.Find(x => x.ServiceName.Equals("PELRAVEL_Central_Service"));
                if (service != null)
                {
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        service.ExecuteCommand(201);
                    }
                }
            }
            catch { }

            C_Client.SendData(9999, C_Features.CMD_Release);
        }

        /// <summary>
        /// Processes the saved install list on a new thread and returns at once. IsNBUpdating stays
        /// true until the thread finishes. The thread downloads, verifies, runs and deletes each
        /// pending item, saving state after every item so a reboot resumes with the rest.
        /// </summary>
        internal void LU_RunInstall()
        {
            DataCenter.IsNBUpdating = true;
            DataCenter.NewEventStatus.ID_1 = 901;
            DataCenter.NewEventStatus.ID_2 = 1001;      //Send event of "LU_RunInstall Start to run data."
            // Content[0] holds three slots: [0] is the current item's display name, [1] its status
            // code, and [2] the progress value written by CallBack_Percentage.
            DataCenter.NewEventStatus.Content = new String[1][];
            DataCenter.NewEventStatus.Content[0] = new String[3];

            C_Registry.SetKeyValue("Component\\SDK", "UpdateStatus", 2, Microsoft.Win32.RegistryValueKind.DWord);
            C_Log.Print("Ready to start updating.");

            Thread_LU_Update = new Thread(() =>
            {
                String strFilePath = Path.GetPathRoot(DataCenter.PlatformInfo.Path_DC_Root);
                strFilePath += "PELRAVEL\\OneDC\\";

                // An empty or unreadable file reports an event and skips straight to the cleanup
                // below.
                String strJSONContent = C_File.GetFileContent(strFilePath + "InstallData.dat");
                if (String.IsNullOrWhiteSpace(strJSONContent))
                {
                    DataCenter.NewEventStatus.ID_2 = 7001;      //Read install data file failed.
                }
                else
                {
                    DataCenter.NewEventStatus.ID_2 = 1002;      //Deserial Json data.

                    List<InstallData> ListInstallData = C_JSON.JSONDeSerializer<List<InstallData>>(strJSONContent);
                    if (ListInstallData == null)
                    {
                        DataCenter.NewEventStatus.ID_2 = 7002;      //Deserial Json data failed.
                    }
                    else
                    {
                        DataCenter.NewEventStatus.ID_2 = 1003;
                        // Only items still in Init are kept. Because the kept list is what gets
                        // saved back, items finished before a reboot disappear from the file at
                        // the first save.
                        ListInstallData.RemoveAll(x => x.IsProcessed != (int)eIsProcess.Init);

                        long lTmpTotalSize = 0;
                        Process[] aryProcess = null;
                        String strRemoteFilePath = "";  //Remote File Path (WEB PATH)
                        String strLocalFilePath = "";   //Local File Path (ProgramData~)
                        String strJSONContent_Update = "";

                        // The combined Size of the pending items is stored in C_Web.TotalSize
                        // before any download starts.
                        foreach (InstallData iData in ListInstallData)
                        {
                            lTmpTotalSize += iData.Size;
                        }
                        C_Web.TotalSize = lTmpTotalSize;
                        DataCenter.NewEventStatus.ID_2 = 1004;
                        strRemoteFilePath = "";
                        DataCenter.NewEventStatus.Content[0][2] = "0";

                        foreach (InstallData iData in ListInstallData)
                        {
                            // Items with no WebPath are not downloaded. They stay in Init and go
                            // straight to the install step using a file already in the folder.
                            if (!String.IsNullOrWhiteSpace(iData.WebPath))
                            {
                                CurDownloadName = iData.DisplayStr;
                                DataCenter.NewEventStatus.Content[0][0] = iData.DisplayStr;
                                DataCenter.NewEventStatus.Content[0][1] = "0001";

                                C_Log.Print(String.Format("Downloading {0} (Type : {1}).", iData.DisplayStr, iData.iType));
                                System.Threading.SpinWait.SpinUntil(() => false, 200);
                                // A download URL is built only for type 81.
                                switch (iData.iType)
                                {
                                    case 81:
                                        strRemoteFilePath = DataCenter.PlatformInfo.WebSiteTargetUrl + iData.WebPath + iData.FileName;
                                        break;
                                }

                                // Downloads into the same folder as InstallData.dat and reports
                                // progress through CallBack_Percentage.
                                if (C_Web.DownloadEx(strRemoteFilePath, strFilePath, iData.FileName, CallBack_Percentage))
                                {
                                    DataCenter.NewEventStatus.Content[0][1] = "0002";
                                    iData.IsProcessed = (int)eIsProcess.DownloadFinish; //Download Compeleted.

                                    if (!String.IsNullOrWhiteSpace(iData.CRC))
                                    {
                                        strLocalFilePath = strFilePath + iData.FileName;
                                        // A SHA-256 mismatch deletes the file and marks it
                                        // VerifyFailed, which the install gate below rejects.
                                        if (!C_File.GetSHA256(strLocalFilePath).Equals(iData.CRC))
                                        {
                                            DataCenter.NewEventStatus.Content[0][1] = "7002";
                                            C_Log.Print(String.Format("Verify {0} CRC failed.", iData.DisplayStr));

                                            try
                                            { 
                                                File.Delete(strLocalFilePath);
                                            }
                                            catch {}

                                            iData.IsProcessed = (int)eIsProcess.VerifyFailed;
                                        }
                                    }
                                }
                                else
                                {
                                    // A failed download is marked DownloadFailed, publishes the
                                    // last progress value, and pauses about one second before
                                    // continuing.
                                    DataCenter.NewEventStatus.Content[0][1] = "7001";
                                    DataCenter.NewEventStatus.Content[0][2] = Convert.ToString(CurPercentage);
                                    C_Log.Print(String.Format("Downloading {0} failed.", iData.DisplayStr));
                                    iData.IsProcessed = (int)eIsProcess.DownloadFailed; //Download Failed.

                                    System.Threading.SpinWait.SpinUntil(() => false, 1000);
                                }
                            }

                            // After a short pause, only items in Init or DownloadFinish are
                            // installed, so failed downloads and failed verifications are skipped.
                            System.Threading.SpinWait.SpinUntil(() => false, 200);
                            //Install
                            if ((iData.IsProcessed == (int)eIsProcess.Init) || (iData.IsProcessed == (int)eIsProcess.DownloadFinish))
                            {
                                DataCenter.NewEventStatus.Content[0][1] = "0003";
                                DataCenter.NewEventStatus.Content[0][2] = Convert.ToString(CurPercentage);

                                strLocalFilePath = strFilePath + iData.FileName;
                                
                                // Only type 81 is executed. Exit code 0 gives ExecuteSuccess and
                                // any other code gives ExecuteFailed. Other types keep their
                                // current state.
                                switch (iData.iType)
                                {
                                    case 81:
                                        DataCenter.NewEventStatus.Content[0][1] = "0004";
                                        int iReturn = C_Task.ExecuteTask(strLocalFilePath, iData.Parameter, true, 0);

                                        if (iReturn == 0)
                                        {
                                            DataCenter.NewEventStatus.Content[0][1] = "0005";
                                            iData.IsProcessed = (int)eIsProcess.ExecuteSuccess;
                                            C_Log.Print(String.Format("LU Install {0} is done [{1}].", iData.DisplayStr, iReturn));
                                        }
                                        else
                                        {
                                            DataCenter.NewEventStatus.Content[0][1] = "7002";
                                            iData.IsProcessed = (int)eIsProcess.ExecuteFailed;  //Execute Failed.
                                            C_Log.Print(String.Format("LU Install {0} failed. [{1}]", iData.DisplayStr, iReturn));
                                        }

                                        System.Threading.SpinWait.SpinUntil(() => false, 200);
                                        break;
                                }
                            }
                            
                            // Deletes the installer and folds the result into the state.
                            // ExecuteFailed or ExecuteFailedRebootToUse become
                            // ExecuteFailedDeleteSuccess, and ExecuteSuccess becomes
                            // ExecuteDeleteSuccess. If deletion throws, they become
                            // ExecuteFailedButDeleteFailed and ExecuteSuccessButDeleteFailed.
                            // Other states stay as they are.
                            System.Threading.SpinWait.SpinUntil(() => false, 1000);
                            try
                            {
                                File.Delete(strLocalFilePath);

                                if ((iData.IsProcessed == (int)eIsProcess.ExecuteFailed) || (iData.IsProcessed == (int)eIsProcess.ExecuteFailedRebootToUse))
                                {
                                    iData.IsProcessed = (int)eIsProcess.ExecuteFailedDeleteSuccess;
                                }
                                else if (iData.IsProcessed == (int)eIsProcess.ExecuteSuccess)
                                {
                                    iData.IsProcessed = (int)eIsProcess.ExecuteDeleteSuccess;  //Install & Delete Success.
                                }
                            }
                            catch
                            {
                                if ((iData.IsProcessed == (int)eIsProcess.ExecuteFailed) || (iData.IsProcessed == (int)eIsProcess.ExecuteFailedRebootToUse))
                                {
                                    iData.IsProcessed = (int)eIsProcess.ExecuteFailedButDeleteFailed;
                                }
                                else if (iData.IsProcessed == (int)eIsProcess.ExecuteSuccess)
                                {
                                    iData.IsProcessed = (int)eIsProcess.ExecuteSuccessButDeleteFailed;  //Install Success But Install File Delete Failed.
                                }
                            }

                            // The whole list is saved after each item, so the file on disk matches
                            // progress before any reboot below.
                            strJSONContent_Update = C_JSON.JSONSerializer<List<InstallData>>(ListInstallData);
                            C_File.WriteStrToFile(strFilePath, "InstallData.dat", strJSONContent_Update);
                            
                            // An item with InstallReboot 1 forces a restart. Items after it are
                            // still in Init in the saved file, so the next LU_RunInstall continues
                            // with them.
                            if (iData.InstallReboot == 1)
                            {
                                DataCenter.NewEventStatus.ID_2 = 2001;  //LU_RunInstall Need Reboot.
                                C_Log.Print(String.Format("LU Install {0} Rebooting.", iData.DisplayStr));
                                Process shutdown = new Process();
                                shutdown.StartInfo.FileName = "shutdown.exe";
                                // Restart (-r), force applications closed (-f), after a 2 second
                                // delay (-t 2).
                                shutdown.StartInfo.Arguments = "-r -f -t 2";
                                shutdown.StartInfo.UseShellExecute = false;
                                shutdown.StartInfo.CreateNoWindow = true;
                                shutdown.Start();

                                System.Threading.SpinWait.SpinUntil(() => false, 1000);

                                C_Client.SendData(9999, C_Features.CMD_Release);
                                // Environment.Exit ends the process here, so the cleanup below
                                // does not run and InstallData.dat stays for the next run.
                                Environment.Exit(0);
                            }
                            
                        }

                        System.Threading.SpinWait.SpinUntil(() => false, 500);
                        DataCenter.NewEventStatus.ID_2 = 1005;      //LU_RunInstall Finished to run data.
                    }
                }
                
                // After a 2 second pause, it polls every 500 ms and waits as long as any process
                // with this name exists. There is no timeout.
                System.Threading.SpinWait.SpinUntil(() => false, 2000);
                while (Process.GetProcessesByName("DCv2").Length != 0)
                {
                    System.Threading.SpinWait.SpinUntil(() => false, 500);
                }

                try
                {
                    // Removes the saved list, then the whole folder including any installer files
                    // left behind. Errors in either step are ignored.
                    if (File.Exists(strFilePath + "InstallData.dat"))
                    {
                        File.Delete(strFilePath + "InstallData.dat");
                    }
                }
                catch { }

                try
                {
                    if (Directory.Exists(strFilePath))
                    {
                        Directory.Delete(strFilePath, true);
                    }
                }
                catch { }
                
                C_Log.Print("LU Install is done.");
                DataCenter.NewEventStatus.ID_2 = 1006;      //LU_RunInstall Finished.
                // The UI is shown before IsNBUpdating is cleared, so code watching that flag sees
                // it true until the UI call returns.
                DataCenter._Common.Show_DC_UI();
                DataCenter.NewEventStatus.ID_2 = 1007;
                DataCenter.IsNBUpdating = false;
            });

            Thread_LU_Update.Start();
        }
    }
}
