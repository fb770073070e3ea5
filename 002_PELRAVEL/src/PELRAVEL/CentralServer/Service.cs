/*
 * Picks the regional update site, downloads a server-address list and sets the live or test web
 * addresses in DataCenter.PlatformInfo. It also loads the plug-in assemblies registered for the
 * current UI platform and routes byte commands between those plug-ins and the host. ParseComponent
 * builds a priority-sorted load list, sizes the two-row DataCenter.NewEventStatus.Content table
 * and calls LoadComponent once per row. Each load step writes a four-digit status code into that
 * table: codes starting 000 mark progress and codes starting 7 mark a failed step. Init must run
 * first, because every plug-in receives the stored PlatformInfo and FeedBackHandler, and
 * FeedBackHandler forwards to the delegate that Init stores.
 */
using CS_CommonAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Threading;


namespace PELRAVEL.CentralServer
{
    /// <summary>
    /// Resolves the site and data base URLs from the downloaded BaseUrl.dat and the registry
    /// settings, and writes them into DataCenter.PlatformInfo.
    /// </summary>
    internal class C_BaseData
    {
        /// <summary>
        /// Working copy of the root URL; Refresh_WebSiteTargetUrl rewrites it in place, so the
        /// regional swap persists across calls.
        /// </summary>
        private string WebSiteTargetUrl = "";
        /// <summary>
        /// Last list parsed from BaseUrl.dat; it holds one entry per mode, and entry 0 is the
        /// default.
        /// </summary>
        private WebBaseUrl _WebBaseUrl = null;
        internal C_BaseData()
        {
            WebSiteTargetUrl = CS_CommonAPI.DataCenter.WebSiteTargetUrl;
        }
        /// <summary>
        /// Returns true only when BaseUrl.dat downloads and parses; on download or parse failure
        /// both PlatformInfo URLs are blanked.
        /// </summary>
        internal bool Refresh_WebSiteTargetUrl()
        {
            // Any value other than 2 under "Global Site", including a missing value, selects the
            // global host.
            bool bGlobalSite = !(C_Registry.GetKeyIntValue("Component\\SDK", "Global Site") == 2);
            if (bGlobalSite)
            {
                // The two Replace calls swap between the regional hosts, so repeated calls with
                // the same setting leave the URL unchanged.
                WebSiteTargetUrl = WebSiteTargetUrl.Replace("liveupdate-cn.example", "liveupdate.example");
            }
            else
            {
                WebSiteTargetUrl = WebSiteTargetUrl.Replace("liveupdate.example", "liveupdate-cn.example");
            }
            // BaseUrl.dat is saved under Path_DC_Data and then read back from that folder on the
            // next step.
            if (!C_Web.Download(WebSiteTargetUrl + "/BaseUrl.dat", DataCenter.PlatformInfo.Path_DC_Data, "BaseUrl.dat"))
            {
                DataCenter.PlatformInfo.WebSiteTargetUrl = "";
                DataCenter.PlatformInfo.WebDataTargetUrl = "";
                C_Log.Print(string.Format("No network available."));
                return false;
            }
            string JSONData = C_File.GetFileContent(DataCenter.PlatformInfo.Path_DC_Data + "BaseUrl.dat");
            try
            {
                this._WebBaseUrl = C_JSON.JSONDeSerializer<WebBaseUrl>(JSONData);
            }
            catch
            {

                DataCenter.PlatformInfo.WebSiteTargetUrl = "";
                DataCenter.PlatformInfo.WebDataTargetUrl = "";
                C_Log.Print(string.Format("Failed to parse URL data."));
                return false;
            }

            // This branch returns false when deserialization produced null without throwing; the
            // URLs are left as they were.
            if (this._WebBaseUrl != null)
            {
                int Get_CMode = C_Registry.GetKeyIntValue("Component\\SDK", "CMode");
                // Picks the list entry whose Mode equals the registry CMode. FindIndex returns -1
                // when there is no match.
                int Index = this._WebBaseUrl.List_UrlContent.FindIndex(x => x.Mode.Equals(Get_CMode));
                // Both "no match" (-1) and a match on entry 0 fall back to entry 0 with test mode
                // off. For example, CMode 3 matching entry 2 selects entry 2 and sets IsTMode.
                if (Index < 1)
                {
                    DataCenter.PlatformInfo.IsTMode = false;
                    DataCenter.PlatformInfo.WebSiteTargetUrl = WebSiteTargetUrl + this._WebBaseUrl.List_UrlContent[0].WebUrl;
                    // The log shows the mode path with its slashes removed.
                    C_Log.Print(string.Format("Mode : {0}, Global Site : {1}", this._WebBaseUrl.List_UrlContent[0].WebUrl.Replace("/", ""), bGlobalSite));
                }
                else
                {
                    DataCenter.PlatformInfo.IsTMode = true;
                    DataCenter.PlatformInfo.WebSiteTargetUrl = WebSiteTargetUrl + this._WebBaseUrl.List_UrlContent[Index].WebUrl;
                    C_Log.Print(string.Format("Mode : {0}, Global Site : {1}", this._WebBaseUrl.List_UrlContent[Index].WebUrl.Replace("/", ""), bGlobalSite));
                }
                // The data URL is always derived from the chosen site URL, e.g. site + "/Data".
                DataCenter.PlatformInfo.WebDataTargetUrl = DataCenter.PlatformInfo.WebSiteTargetUrl + "/Data";
                return true;
            }
            else
            {
                C_Log.Print(string.Format("Failed to parse URL data (Unknow)."));
                return false;
            }
        }

    }

    /// <summary>
    /// Loads the plug-in DLLs, keeps their instances and relays commands to them by component name.
    /// </summary>
    public class C_DynLoad_SDK
    {
        /// <summary>
        /// Successfully initialised plug-ins; FeedBackHandler and the duplicate check in
        /// LoadComponent look up entries here by ComponentName.
        /// </summary>
        internal List<Struct_IPlugin_SDK> List_IPlugin_SDK = new List<Struct_IPlugin_SDK>();
        public int Permission = 1;
        private string GetFileFullPath = "";
        /// <summary>
        /// Scratch entry that is rebuilt before each Add.
        /// </summary>
        private Struct_IPlugin_SDK IPlugin_SDK_Buffer;
        /// <summary>
        /// Host-side delegate; FeedBackHandler uses it to pass "Kernel" requests back to the host.
        /// </summary>
        private DataResponse Transfer_ToSDK = null;
        private Struct_PlatformInfo PlatformInfo;

        /// <summary>
        /// Components to load, filled by ParseComponent and indexed in step with the columns of
        /// NewEventStatus.Content.
        /// </summary>
        private List<Struct_LoadComponent> List_LoadComponent = new List<Struct_LoadComponent>();
        /// <summary>
        /// Clears the loaded-plug-in list, so a later lookup cannot find a plug-in from an earlier
        /// pass.
        /// </summary>
        internal void Init(Struct_PlatformInfo PlatformInfo, DataResponse FeedBackHandler)
        {
            this.PlatformInfo = PlatformInfo;
            Transfer_ToSDK = FeedBackHandler;

            List_IPlugin_SDK.Clear();
        }

        internal void ParseComponent()
        {
            // Every subkey under "Component" is a candidate, but only names listed in the online
            // API data and enabled for this UI platform are kept.
            string[] GetComponentList = C_Registry.GetSubKeyNames("Component");
            for (int i = 0; i < GetComponentList.Length; i++)
            {
                string ComponentName = GetComponentList[i];
                Define_ID Define_API_Data = DataCenter._OnlineData.OnlineData.List_API.Find(x => x.Name.Equals(ComponentName));
                if (Define_API_Data != null)
                {
                    // UI_Platform n selects bit n-1 of the component's platform mask. For example,
                    // UI_Platform 3 tests mask bit 4 (2^2).
                    uint Value = Define_API_Data.UI_Platform & Convert.ToUInt32(Math.Pow(2, DataCenter.PlatformInfo.UI_Platform - 1));
                    if (Value != 0)
                    {
                        Struct_LoadComponent Buffer = new Struct_LoadComponent();
                        Buffer.ComponentName = ComponentName;
                        // The cast to ulong makes UI_Platform 0 become a huge value, so
                        // out-of-range platforms fall back to DisplayStr[0] instead of indexing at
                        // -1.
                        if (((ulong)(DataCenter.PlatformInfo.UI_Platform - 1)) < (ulong)Define_API_Data.DisplayStr.Length)
                            Buffer.DisplayStr = Define_API_Data.DisplayStr[DataCenter.PlatformInfo.UI_Platform - 1];
                        else
                            Buffer.DisplayStr = Define_API_Data.DisplayStr[0];
                        Buffer.Priority = Define_API_Data.Priority;
                        Buffer.TypeID = Define_API_Data.TypeID;
                        Buffer.WebPath = Define_API_Data.WebPath;
                        List_LoadComponent.Add(Buffer);
                    }
                }
            }
            // The recovery entry is always appended, whatever the registry holds.
            Struct_LoadComponent Buffer_PELRAVELRecovery = new Struct_LoadComponent();
            Buffer_PELRAVELRecovery.ComponentName = "PELRAVEL Recovery";
            Buffer_PELRAVELRecovery.DisplayStr = "PELRAVEL Recovery";
            Buffer_PELRAVELRecovery.Priority = 0;
            Buffer_PELRAVELRecovery.TypeID = 0;
            Buffer_PELRAVELRecovery.WebPath = "null";
            List_LoadComponent.Add(Buffer_PELRAVELRecovery);
            // Sorts by descending priority. For example, priorities 5, 0 and 3 load in the order
            // 5, 3, 0, which puts Recovery (priority 0) after any positive-priority component.
            List_LoadComponent.Sort((x, y) => -(x.Priority.CompareTo(y.Priority)));
            DataCenter.NewEventStatus.ID_1 = 1001;
            DataCenter.NewEventStatus.ID_2 = 1;
            // Row 0 holds display names and row 1 holds status codes, with one column per
            // component; LoadSupport and LoadComponent write into these arrays, so they must exist
            // before either runs.
            DataCenter.NewEventStatus.Content = new string[2][];
            DataCenter.NewEventStatus.Content[0] = new string[List_LoadComponent.Count];
            DataCenter.NewEventStatus.Content[1] = new string[List_LoadComponent.Count];
            for (int i = 0; i < List_LoadComponent.Count; i++)
            {
                LoadComponent(i, List_LoadComponent[i].ComponentName, List_LoadComponent[i].DisplayStr);
                // The condition is always false, so this is a plain 50 ms pause between loads.
                SpinWait.SpinUntil(() => { return false; }, 50);
            }
        }

        /// <summary>
        /// Loads the Support plug-in into column 0 of the status table, so it needs ParseComponent
        /// to have allocated Content first.
        /// </summary>
        internal void LoadSupport()
        {
            try
            {
                DataCenter.NewEventStatus.ID_1 = 1001;
                DataCenter.NewEventStatus.ID_2 = 2;
                DataCenter.NewEventStatus.Content[0][0] = "Support";
                GetFileFullPath = DataCenter.Path_SDK_Root + @"Support\API_Support.dll";
                #region Support
                if (File.Exists(GetFileFullPath))
                {
                    DataCenter.NewEventStatus.ID_1 = 1001;
                    DataCenter.NewEventStatus.ID_2 = 2;
                    DataCenter.NewEventStatus.Content[1][0] = "0001";
                    // Codes for Support: 0001 file found, 0002 assembly loaded, 0003 instance
                    // created, 0004 registered; 7002 missing file, 7003 null assembly, 7004 no
                    // PluginClass type, 7005 MainEntry failed.
                    Assembly Assembly_Content = Assembly.LoadFile(GetFileFullPath);
                    if (Assembly_Content == null)
                    {
                        DataCenter.NewEventStatus.ID_1 = 1001;
                        DataCenter.NewEventStatus.ID_2 = 2;
                        DataCenter.NewEventStatus.Content[1][0] = "7003";
                    }
                    else
                    {
                        DataCenter.NewEventStatus.ID_1 = 1001;
                        DataCenter.NewEventStatus.ID_2 = 2;
                        DataCenter.NewEventStatus.Content[1][0] = "0002";
                        IPlugin_SDK PluginControl_Content = null;
                        // Assembly.CreateInstance returns null when the type name is not found,
                        // and the next check handles that case.
                        PluginControl_Content = (IPlugin_SDK)Assembly_Content.CreateInstance("API_Support.PluginClass");
                        if (PluginControl_Content == null)
                        {
                            DataCenter.NewEventStatus.ID_1 = 1001;
                            DataCenter.NewEventStatus.ID_2 = 2;
                            DataCenter.NewEventStatus.Content[1][0] = "7004";
                        }
                        else
                        {
                            DataCenter.NewEventStatus.ID_1 = 1001;
                            DataCenter.NewEventStatus.ID_2 = 2;
                            DataCenter.NewEventStatus.Content[1][0] = "0003";
                            // The plug-in gets the platform data and the relay callback before
                            // MainEntry, so it can call back into the host during startup.
                            PluginControl_Content.Transfer_StructData(PlatformInfo);
                            PluginControl_Content.Transfer_ToAPI(FeedBackHandler);
                            int Initialized = PluginControl_Content.MainEntry();
                            // A positive MainEntry result means success and is kept as
                            // Initialized; zero or a negative value releases the instance.
                            if (Initialized > 0)
                            {
                                IPlugin_SDK_Buffer = new Struct_IPlugin_SDK();
                                // Support is registered under the name the plug-in reports, not
                                // under "Support", so FeedBackHandler and the duplicate check use
                                // that reported name.
                                IPlugin_SDK_Buffer.ComponentName = PluginControl_Content.ComponentName();
                                IPlugin_SDK_Buffer._Assembly = Assembly_Content;
                                IPlugin_SDK_Buffer._IPlugin = PluginControl_Content;
                                IPlugin_SDK_Buffer.Initialized = Initialized;
                                IPlugin_SDK_Buffer.ID = 0;
                                IPlugin_SDK_Buffer.Level = 0;
                                IPlugin_SDK_Buffer.Permission = 0;
                                IPlugin_SDK_Buffer.Type = 99;
                                List_IPlugin_SDK.Add(IPlugin_SDK_Buffer);
                                DataCenter.NewEventStatus.ID_1 = 1001;
                                DataCenter.NewEventStatus.ID_2 = 2;
                                DataCenter.NewEventStatus.Content[1][0] = "0004";
                            }
                            else
                            {
                                DataCenter.NewEventStatus.ID_1 = 1001;
                                DataCenter.NewEventStatus.ID_2 = 2;
                                DataCenter.NewEventStatus.Content[1][0] = "7005";
                                PluginControl_Content.Release();
                                PluginControl_Content = null;
                            }
                            string Version = C_Registry.GetKeyValue("Component\\Support", "Version");
                            C_Log.Print(string.Format("Load component {0} {1} ({2}), Initialized : {3}.", "Support", Version, Initialized > 0 ? "OK" : "Fail", Initialized));

                        }
                    }
                }
                else
                {
                    DataCenter.NewEventStatus.ID_1 = 1001;
                    DataCenter.NewEventStatus.ID_2 = 2;
                    DataCenter.NewEventStatus.Content[1][0] = "7002";
                    C_Log.Print(string.Format("Load component {0} : File is not exist.", "Support"));
                }
                #endregion
            }
            catch (Exception ex)
            {
                // An exception leaves the status code at whatever step was last reached, and the
                // error goes only to the log.
                DataCenter.NewEventStatus.ID_1 = 1001;
                DataCenter.NewEventStatus.ID_2 = 2;
                C_Log.Print(string.Format("Load component {0} : {1}", "Support", ex.ToString()));
            }
        }

        private void LoadComponent(int Index, string ComponentName, string DisplayStr)
        {
            try
            {
                DataCenter.NewEventStatus.ID_1 = 1001;
                DataCenter.NewEventStatus.ID_2 = 2;
                DataCenter.NewEventStatus.Content[0][Index] = DisplayStr;
                // A component already in the loaded list is marked 0004 without loading it again.
                if (List_IPlugin_SDK.FindIndex(x => x.ComponentName.Equals(ComponentName)) > -1)
                {
                    DataCenter.NewEventStatus.Content[1][Index] = "0004";
                }
                else
                {
                    // The Engine DLL sits directly under Path_SDK_Root; every other component
                    // lives in its own subfolder.
                    if (ComponentName.Equals("Engine"))
                        GetFileFullPath = DataCenter.Path_SDK_Root + @"API_Engine.dll";
                    else
                    {
                        int TypeID = C_Registry.GetKeyIntValue("Component\\" + ComponentName, "Type");
                        // Type 1 components on NBR7 use the API_NB_ prefix. For example, component
                        // Foo resolves to Path_SDK_Root + @"Foo\API_NB_Foo.dll", and elsewhere to
                        // @"Foo\API_Foo.dll".
                        if (TypeID == 1)
                        {
                            switch(CS_CommonAPI.DataCenter.Platform_Type)
                            {
                                case Enum_Platform.NBR7:
                                    GetFileFullPath = DataCenter.Path_SDK_Root + ComponentName + @"\API_NB_" + ComponentName + ".dll";
                                    break;
                                case Enum_Platform.NBR8:
                                case Enum_Platform.AION:
                                    GetFileFullPath = DataCenter.Path_SDK_Root + ComponentName + @"\API_" + ComponentName + ".dll";
                                    break;
                                default:
                                    GetFileFullPath = DataCenter.Path_SDK_Root + ComponentName + @"\API_" + ComponentName + ".dll";
                                    break;
                            }
                        }
                        else
                        {
                            GetFileFullPath = DataCenter.Path_SDK_Root + ComponentName + @"\API_" + ComponentName + ".dll";
                        }
                    }
                    string Version = C_Registry.GetKeyValue("Component\\" + ComponentName, "Version");
                    Console.WriteLine(string.Format("Load component {0} {1} (Start).", ComponentName, Version));
                    if (File.Exists(GetFileFullPath))
                    {
                        DataCenter.NewEventStatus.ID_1 = 1001;
                        DataCenter.NewEventStatus.ID_2 = 2;
                        // Codes here: 0001 file found, 0002 assembly loaded, 0003 MainEntry
                        // succeeded, 0004 processed; 7002 missing file or null assembly, 7003 no
                        // PluginClass type, 7004 MainEntry failed.
                        DataCenter.NewEventStatus.Content[1][Index] = "0001";
                        Assembly Assembly_Content = Assembly.LoadFile(GetFileFullPath);
                        if (Assembly_Content == null)
                        {
                            DataCenter.NewEventStatus.ID_1 = 1001;
                            DataCenter.NewEventStatus.ID_2 = 2;
                            DataCenter.NewEventStatus.Content[1][Index] = "7002";
                        }
                        else
                        {
                            DataCenter.NewEventStatus.ID_1 = 1001;
                            DataCenter.NewEventStatus.ID_2 = 2;
                            DataCenter.NewEventStatus.Content[1][Index] = "0002";
                            IPlugin_SDK PluginControl_Content = null;
                            // Tries the shared type name API_Dynamic.PluginClass first, then the
                            // per-component name API_<ComponentName>.PluginClass.
                            PluginControl_Content = (IPlugin_SDK)Assembly_Content.CreateInstance("API_Dynamic.PluginClass");
                            if (PluginControl_Content == null)
                            {
                                PluginControl_Content = (IPlugin_SDK)Assembly_Content.CreateInstance(string.Format("API_{0}.PluginClass", ComponentName));
                            }
                            if (PluginControl_Content == null)
                            {
                                DataCenter.NewEventStatus.ID_1 = 1001;
                                DataCenter.NewEventStatus.ID_2 = 2;
                                DataCenter.NewEventStatus.Content[1][Index] = "7003";
                            }
                            else
                            {
                                PluginControl_Content.Transfer_StructData(PlatformInfo);
                                PluginControl_Content.Transfer_ToAPI(FeedBackHandler);
                                // As with Support, a positive return is success and is stored as
                                // Initialized.
                                int Initialized = PluginControl_Content.MainEntry();
                                if (Initialized > 0)
                                {
                                    DataCenter.NewEventStatus.ID_1 = 1001;
                                    DataCenter.NewEventStatus.ID_2 = 2;
                                    DataCenter.NewEventStatus.Content[1][Index] = "0003";

                                    IPlugin_SDK_Buffer = new Struct_IPlugin_SDK();
                                    IPlugin_SDK_Buffer.ComponentName = ComponentName;
                                    IPlugin_SDK_Buffer._Assembly = Assembly_Content;
                                    IPlugin_SDK_Buffer._IPlugin = PluginControl_Content;
                                    IPlugin_SDK_Buffer.Initialized = Initialized;
                                    IPlugin_SDK_Buffer.ID = 0;
                                    IPlugin_SDK_Buffer.Level = 0;
                                    IPlugin_SDK_Buffer.Permission = 0;
                                    // Components are registered with Type 81, while Support uses
                                    // 99.
                                    IPlugin_SDK_Buffer.Type = 81;
                                    List_IPlugin_SDK.Add(IPlugin_SDK_Buffer);
                                }
                                else
                                {
                                    DataCenter.NewEventStatus.ID_1 = 1001;
                                    DataCenter.NewEventStatus.ID_2 = 2;
                                    DataCenter.NewEventStatus.Content[1][Index] = "7004";
                                    PluginControl_Content.Release();
                                    PluginControl_Content = null;
                                }
                                C_Log.Print(string.Format("Load component {0} {1} ({2}), Initialized : {3}.", ComponentName, Version, Initialized > 0 ? "OK" : "Fail", Initialized));
                                Console.WriteLine(string.Format("Load component {0} {1} ({2}), Initialized : {3}.", ComponentName, Version, Initialized > 0 ? "OK" : "Fail", Initialized));

                                // This overwrites the previous code, so once an instance was
                                // created the column ends at 0004 whether MainEntry succeeded or
                                // not; the log line above keeps the real outcome.
                                DataCenter.NewEventStatus.ID_1 = 1001;
                                DataCenter.NewEventStatus.ID_2 = 2;
                                DataCenter.NewEventStatus.Content[1][Index] = "0004";
                            }

                        }
                    }
                    else
                    {
                        DataCenter.NewEventStatus.ID_1 = 1001;
                        DataCenter.NewEventStatus.ID_2 = 2;
                        DataCenter.NewEventStatus.Content[1][Index] = "7002";
                        C_Log.Print(string.Format("Load component {0} : File is not exist.", ComponentName));
                        Console.WriteLine(string.Format("Load component {0} : File is not exist.", ComponentName));
                    }
                }
            }
            catch (Exception ex)
            {
                DataCenter.NewEventStatus.ID_1 = 1001;
                DataCenter.NewEventStatus.ID_2 = 2;
                C_Log.Print(string.Format("Load component {0} : {1}", ComponentName, ex.ToString()));
                Console.WriteLine(string.Format("Load component {0} : {1}", ComponentName, ex.ToString()));
            }

        }
        /// <summary>
        /// Routes a plug-in's command by target name: "Kernel" goes to the host wrapped as request
        /// ID 9999, and other names go to the matching loaded plug-in's Transfer_Command.
        /// </summary>
        private byte[] FeedBackHandler(string ComponentName, byte[] CommandData)
        {
            switch (ComponentName)
            {
                case "Kernel":
                    CS_CommonAPI.Struct_RequestData Buffer = new CS_CommonAPI.Struct_RequestData();
                    Buffer.ID = 9999;
                    Buffer.Data = CommandData;
                    return Transfer_ToSDK.Invoke(Buffer);
                default:
                    int Index = List_IPlugin_SDK.FindIndex(x => x.ComponentName.Equals(ComponentName));
                    if (Index > -1)
                        return List_IPlugin_SDK[Index]._IPlugin.Transfer_Command(CommandData);
                    break;
            }
            // An unknown target, including a name that failed to load, gets a one-byte zero array
            // rather than null.
            return new byte[1];
        }
    }
}
