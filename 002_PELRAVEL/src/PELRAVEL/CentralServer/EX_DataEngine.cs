/*
 * Gathers this PC's hardware, operating system and installed-program inventory, counts feature
 * actions per day, and posts both as JSON to a cloud endpoint. SyncAccount stores the account ID
 * and MAC list, and on its first call starts one thread that runs SyncCloudData and then
 * Post_ActionData. SyncCloudData builds Cloud_URL and Cloud_ID from the online cloud settings,
 * then runs the language and sync-mode checks before ParseLocalData collects the inventory and
 * hands it to Post_AzureData. CollectAction and Post_ActionData share ActionData.dat and serialize
 * their writes to it through balanceLock.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using CS_CommonAPI;
using System.Collections.Generic;

namespace PELRAVEL.CentralServer
{
    /// <summary>
    /// Static state holds the account and endpoint values, so every post uses whatever SyncAccount
    /// and SyncCloudData stored last.
    /// </summary>
    internal static class EX_DataEngine
    {
        #region Crypt_Key_Generator

        /// <summary>
        /// Reorders the characters of InStr. For KeyType 2, the first half fills odd slots from the
        /// end backwards and the second half fills even slots from the end backwards. Example
        /// "ABCDEF": A, B and C go to slots 5, 3 and 1, and D, E and F go to slots 4, 2 and 0,
        /// giving "FCEBDA".
        /// </summary>
        private static string StrToKey(int KeyType, string InStr)
        {
            // One slot per input character. Any KeyType other than 2 leaves every slot unfilled.
            string[] Customer_Key = new string[InStr.Length];

            int Pos_1 = 0;
            int Pos_2 = 0;
            int kt = KeyType;

            switch (kt)
            {
                case 2:

                    // The halves only line up with the slots when the length is even, because the
                    // second pass steps down from Length-2 to slot 0.
                    int MyQuotient = InStr.Length / 2;

                    Pos_1 = InStr.Length - 1;
                    Pos_2 = InStr.Length - 2;

                    for (int i = 0; i < MyQuotient; i++)
                    {
                        Customer_Key[Pos_1] = InStr.Substring(i, 1);
                        Pos_1 -= 2;
                    }

                    for (int i = MyQuotient; i < InStr.Length; i++)
                    {
                        Customer_Key[Pos_2] = InStr.Substring(i, 1);
                        Pos_2 -= 2;
                    }

                    break;
            }

            // Join treats each slot as a one-character string and concatenates them in slot order.
            return string.Join("", Customer_Key);
        }

        #endregion

        #region DataEngine (Cloud Sync)

        /// <summary>
        /// Set on the first SyncAccount call, so the sync thread starts once per process.
        /// </summary>
        internal static bool IsSynced = false;
        /// <summary>
        /// Account ID sent with inventory and action data. PostData also overwrites it with each
        /// registration email.
        /// </summary>
        internal static string UserID = "";
        /// <summary>
        /// MAC strings taken from SyncAccount's input and copied into action data by CollectAction.
        /// </summary>
        internal static string[] UserMAC = null;
        /// <summary>
        /// Set by SyncCloudData and used by every post. It stays empty until cloud settings with
        /// both values have been read.
        /// </summary>
        internal static string Cloud_URL = "";
        /// <summary>
        /// Function key sent in the x-functions-key header. It is built from the configured
        /// Cloud_ID by StrToKey with "==" appended.
        /// </summary>
        internal static string Cloud_ID = "";

        /// <summary>
        /// Data is comma-separated: the first field is the account ID and the rest are MAC strings.
        /// Example "U1,AA,BB" gives UserID "U1" and UserMAC ["AA","BB"]. Later calls still update
        /// these fields but start no new thread.
        /// </summary>
        internal static void SyncAccount(string Data)
        {
            //Skip no USER_ID data.
            if (string.IsNullOrWhiteSpace(Data)) { return; }

            string[] Sync_Data = Data.Split(',');

            // Split always returns at least one element, so UserID is always taken from the first
            // field here.
            if (Sync_Data.Length != 0)
            {
                UserID = Sync_Data[0];

                if (Sync_Data.Length > 1)
                {
                    UserMAC = new string[(Sync_Data.Length - 1)];
                    Array.Copy(Sync_Data, 1, UserMAC, 0, (Sync_Data.Length - 1));
                }
                else
                {
                    UserMAC = new string[0];
                }
            }

            // This check and the flag set are not locked, so concurrent first calls could each
            // start a thread.
            if (!IsSynced)
            {
                IsSynced = true;
                // The thread runs SyncCloudData before Post_ActionData because the action post
                // relies on Cloud_URL and Cloud_ID being set by it.
                new Thread(delegate (object Action)
                {
                    SyncCloudData();
                    Post_ActionData();
                }).Start();
            }
        }

        /// <summary>
        /// Runs a series of gates; the inventory is uploaded only if all of them pass. Cloud_ID and
        /// Cloud_URL are assigned before the language and mode checks, so Post_ActionData can still
        /// post action data when those checks stop the inventory upload.
        /// </summary>
        internal static void SyncCloudData()
        {
            //Check Cloud_ID and Cloud_URL.
            if (DataCenter._OnlineData.OnlineData.CloudSetting == null) { return; }
            if (string.IsNullOrWhiteSpace(DataCenter._OnlineData.OnlineData.CloudSetting.Cloud_ID)) { return; }
            if (string.IsNullOrWhiteSpace(DataCenter._OnlineData.OnlineData.CloudSetting.Cloud_URL)) { return; }

            // The configured ID is passed through StrToKey's reordering before it is used as the
            // key.
            Cloud_ID = StrToKey(2, DataCenter._OnlineData.OnlineData.CloudSetting.Cloud_ID) + "==";
            Cloud_URL = "https://" + DataCenter._OnlineData.OnlineData.CloudSetting.Cloud_URL;

            //Check Language Filter (Allow).
            if (DataCenter._OnlineData.OnlineData.CloudSetting.List_AllowLangID != null && DataCenter._OnlineData.OnlineData.CloudSetting.List_AllowLangID.Count > 0)
            {
                // A non-empty allow list admits only the OS LCIDs it contains. A null or empty
                // list allows every language.
                if (!DataCenter._OnlineData.OnlineData.CloudSetting.List_AllowLangID.Contains(DataCenter.PlatformInfo.OS_LCID))
                {
                    return;
                }
            }

            //Check Language Filter (Deny).
            if (DataCenter._OnlineData.OnlineData.CloudSetting.List_DenyLangID != null && DataCenter._OnlineData.OnlineData.CloudSetting.List_DenyLangID.Count > 0)
            {
                // The deny list is checked after the allow list. An LCID that appears in both
                // lists is therefore still blocked.
                if (DataCenter._OnlineData.OnlineData.CloudSetting.List_DenyLangID.Contains(DataCenter.PlatformInfo.OS_LCID))
                {
                    return;
                }
            }

            //Check Sync Mode.
            switch (DataCenter._OnlineData.OnlineData.CloudSetting.SyncMode)
            {
                //  0 : Stop Any Data Sync.
                case 0:
                    return;

                //  1 : Sync Only Failed History Data.
                case 1:
                    // Mode 1 uploads only while the CloudStatus value is 1000 or more. A
                    // successful Post_AzureData deletes that value, so later runs skip the upload
                    // until it is set again.
                    int CloudStatus = C_Registry.GetKeyIntValue("Component\\SDK", "CloudStatus");
                    if (CloudStatus < 1000) { return; }

                    break;

                // Modes 2 and 3 stop here the same way as mode 0. Any value not listed falls
                // through to the cycle check.
                case 2:
                    return;

                case 3:
                    return;
            }

            //Skip Cloud Sync Cycle Setting.
            if (DataCenter._OnlineData.OnlineData.CloudSetting.SyncCycle == 0) { return; }

            //Start Cloud Sync.
            ParseLocalData();

            return;
        }

        /// <summary>
        /// Lists installed program names from the native and WOW6432Node uninstall registry keys.
        /// Each filter entry is a case-insensitive regular expression, and a match against
        /// DisplayName or Publisher drops the program. A program registered under both keys appears
        /// twice.
        /// </summary>
        internal static string[] ParsePrograms(List<string> FilterDisplay = null, List<string> FilterPublisher = null)
        {
            List<string> Programs = new List<string>();

            //Init Filter Collection.
            if (FilterDisplay == null) { FilterDisplay = new List<string>(); }
            if (FilterPublisher == null) { FilterPublisher = new List<string>(); }

            // One try covers both keys. An exception stops the scan, and the names gathered so far
            // are still returned.
            try
            {
                string[] RegUninstall = new string[2] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };
                foreach (string Str_RegUninstall in RegUninstall)
                {
                    foreach (string Str_GUID in C_Registry.GetExternKeyNames(Str_RegUninstall))
                    {
                        //Reset IsFiltered.
                        bool IsFiltered = false;

                        //Get Display Name.
                        string RegPath = Str_RegUninstall + @"\" + Str_GUID;
                        string DisplayName = C_Registry.GetExternKeyValue(RegPath, "DisplayName");
                        // Publisher may be blank. In that case only the display-name filters
                        // apply.
                        string Publisher = C_Registry.GetExternKeyValue(RegPath, "Publisher");

                        //Skip Display Name.
                        if (string.IsNullOrWhiteSpace(DisplayName)) { continue; }

                        //Filter Display Name.
                        foreach (string Filter in FilterDisplay)
                        {
                            Regex RegexPattern = new Regex(Filter, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                            Match MatchResult = RegexPattern.Match(DisplayName);

                            if (MatchResult.Success) { IsFiltered = true; break; }
                        }

                        //Filter Publisher.
                        if (IsFiltered) { continue; }
                        if (!string.IsNullOrWhiteSpace(Publisher))
                        {
                            foreach (string Filter in FilterPublisher)
                            {
                                Regex RegexPattern = new Regex(Filter, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                                Match MatchResult = RegexPattern.Match(Publisher);

                                if (MatchResult.Success) { IsFiltered = true; break; }
                            }
                        }

                        //Skip Filtered Data.
                        if (IsFiltered) { continue; }

                        //Clear Special Characters;
                        DisplayName = DisplayName.Replace("\\", " ");
                        // Strips backslashes and commas so no name carries either character.
                        // Example "Tool, Pro\X" becomes "Tool  Pro X".
                        DisplayName = DisplayName.Replace(",", " ");

                        //Add Program.
                        Programs.Add(DisplayName);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }

            return Programs.ToArray();
        }

        /// <summary>
        /// Parse Local New Device Version User Data.
        /// </summary>
        internal static void ParseLocalData()
        {
            // Each section below has its own try, so one failed query logs an error and leaves
            // only its own fields unset, with null arrays or zero values.
            Azure_UserData UserInfo = new Azure_UserData();

            UserInfo.DataType = "User Data";
            UserInfo.AccountID = UserID;
            UserInfo.Platform_Type = DataCenter.PlatformInfo.Platform_Type;

            //Get Mainboard Information.
            List<Struct_WMIData> WMIResults = null;
            object WMIData;

            try
            {
                // Only the first baseboard row is read. Its Product is stored as MKT and its
                // SerialNumber as Platform_SN.
                WMIResults = EX_WMI_V1.QueryCIMV2(@"SELECT Product, SerialNumber, Version FROM Win32_BaseBoard");
                if (WMIResults.Count > 0)
                {
                    if (WMIResults[0].DictData.TryGetValue("Product", out WMIData)) { UserInfo.MKT = Convert.ToString(WMIData); }
                    if (WMIResults[0].DictData.TryGetValue("SerialNumber", out WMIData)) { UserInfo.Platform_SN = Convert.ToString(WMIData); }
                }
            }
            catch (Exception ex)
            {
                C_Log.Print("Parse baseboard information crash.");
                C_Log.Print(ex.ToString());
            }

            //Get Processor Infomation.
            try
            {
                WMIResults = EX_WMI_V1.QueryCIMV2(@"SELECT Name FROM Win32_Processor");
                if (WMIResults.Count > 0)
                {
                    if (WMIResults[0].DictData.TryGetValue("Name", out WMIData)) { UserInfo.ProcessorName = Convert.ToString(WMIData); }
                }
            }
            catch (Exception ex)
            {
                C_Log.Print("Parse processor information crash.");
                C_Log.Print(ex.ToString());
            }

            //Get Operating System Infomation.
            try
            {
                WMIResults = EX_WMI_V1.QueryCIMV2(@"SELECT OSLanguage, Version, InstallDate FROM Win32_OperatingSystem");
                if (WMIResults.Count > 0)
                {
                    if (WMIResults[0].DictData.TryGetValue("Version", out WMIData))
                    {
                        // Joins the WMI version, the registry UBR and ReleaseId. Example: version
                        // "10.0.19041", UBR 1234 and ReleaseId "2004" give "10.0.19041.1234
                        // (2004)".
                        UserInfo.OS_Ver = string.Format("{0}.{1} ({2})",
                            Convert.ToString(WMIData),
                            C_Registry.GetExternKeyIntValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR"),
                            C_Registry.GetExternKeyValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId"));
                    }


                    // LCID comes from the WMI OSLanguage value, while LangID below comes from
                    // PlatformInfo.OS_LCID. The two sources can differ.
                    if (WMIResults[0].DictData.TryGetValue("OSLanguage", out WMIData)) { UserInfo.LCID = Convert.ToUInt32(WMIData); }
                    // WMI dates use the CIM format "yyyyMMddHHmmss.ffffff+zzz". Cutting at the dot
                    // keeps "yyyyMMddHHmmss".
                    if (WMIResults[0].DictData.TryGetValue("InstallDate", out WMIData)) { UserInfo.OS_InstallDate = Convert.ToString(WMIData).Split('.')[0]; }

                    UserInfo.LangID = DataCenter.PlatformInfo.OS_LCID;
                }
            }
            catch (Exception ex)
            {
                C_Log.Print("Parse operating system information crash.");
                C_Log.Print(ex.ToString());
            }

            //Get VGA information.
            try
            {
                WMIResults = EX_WMI_V1.QueryCIMV2(@"SELECT Name, PNPDeviceID FROM Win32_VideoController");
                // VGA_Name and VGA_Device are parallel arrays with one slot per controller row. A
                // missing property leaves that slot null.
                int Count = WMIResults.Count;

                UserInfo.VGA_Name = new string[Count];
                UserInfo.VGA_Device = new string[Count];

                for (int i = 0; i < Count; i++)
                {
                    if (WMIResults[i].DictData.TryGetValue("Name", out WMIData)) { UserInfo.VGA_Name[i] = Convert.ToString(WMIData); }
                    if (WMIResults[i].DictData.TryGetValue("PNPDeviceID", out WMIData)) { UserInfo.VGA_Device[i] = Convert.ToString(WMIData); }
                }
            }
            catch (Exception ex)
            {
                C_Log.Print("Parse video adapter information crash.");
                C_Log.Print(ex.ToString());
            }

            //Get Monitor Information.
            try
            {
                // Monitor data is read from registry values, not WMI. Monitor_Counts gives how
                // many indexed _0, _1 and so on entries to read.
                int MonitorCounts = C_Registry.GetKeyIntValue("Device", "Monitor_Counts");
                // A count of 0 passes this check and produces empty arrays, the same as a negative
                // count.
                if (MonitorCounts > -1)
                {
                    UserInfo.Monitor_DeviceID = new string[MonitorCounts];
                    UserInfo.Monitor_Resolution = new string[MonitorCounts];
                    UserInfo.Monitor_Rate = new string[MonitorCounts];

                    for (int i = 0; i < MonitorCounts; i++)
                    {
                        UserInfo.Monitor_DeviceID[i] = C_Registry.GetKeyValue("Device", "Monitor_DeviceID_" + i.ToString()).Trim();
                        UserInfo.Monitor_Resolution[i] = C_Registry.GetKeyValue("Device", "Monitor_Resolution_" + i.ToString()).Trim();
                        UserInfo.Monitor_Rate[i] = C_Registry.GetKeyValue("Device", "Monitor_Rate_" + i.ToString()).Trim();
                    }
                }
                else
                {
                    UserInfo.Monitor_DeviceID = new string[0];
                    UserInfo.Monitor_Resolution = new string[0];
                    UserInfo.Monitor_Rate = new string[0];
                }
            }
            catch (Exception ex)
            {
                // The catch also resets all three arrays to empty. A failure partway through the
                // loop therefore sends no monitors at all.
                UserInfo.Monitor_DeviceID = new string[0];
                UserInfo.Monitor_Resolution = new string[0];
                UserInfo.Monitor_Rate = new string[0];

                C_Log.Print("Parse Monitor information crash.");
                C_Log.Print(ex.ToString());
            }

            //Get Network Adapter information.
            try
            {
                WMIResults = EX_WMI_V1.QueryCIMV2(@"SELECT PNPDeviceID, MACAddress, PhysicalAdapter FROM Win32_NetworkAdapter");

                // Filter To Get Physical Network Adapters.
                WMIResults.RemoveAll(x => !Convert.ToBoolean(x.DictData["PhysicalAdapter"]));

                // Exclude Intel MEI NIC.
                WMIResults.RemoveAll(x => Convert.ToString(x.DictData["PNPDeviceID"]).Equals("ROOT\\NET\\0000"));

                int Count = WMIResults.Count;

                UserInfo.Network_Device = new string[Count];
                UserInfo.Network_MAC = new string[Count];

                for (int i = 0; i < Count; i++)
                {
                    if (WMIResults[i].DictData.TryGetValue("PNPDeviceID", out WMIData)) { UserInfo.Network_Device[i] = Convert.ToString(WMIData); }
                    // Colons are removed, so "00:11:22:33:44:55" becomes "001122334455".
                    if (WMIResults[i].DictData.TryGetValue("MACAddress", out WMIData)) { UserInfo.Network_MAC[i] = Convert.ToString(WMIData).Replace(":", ""); }
                }
            }
            catch (Exception ex)
            {
                C_Log.Print("Parse network adapter information crash.");
                C_Log.Print(ex.ToString());
            }

            //Get Physical Disk Infomation.
            try
            {
                // MSFT_PhysicalDisk lives in the Microsoft\Windows\Storage namespace, not CIMV2,
                // so this section uses QueryExternal.
                WMIResults = EX_WMI_V1.QueryExternal(@"Microsoft\Windows\Storage", @"SELECT Model, MediaType FROM MSFT_PhysicalDisk");
                int Count = WMIResults.Count;

                UserInfo.Storage_Device = new string[Count];
                UserInfo.Storage_Type = new string[Count];

                string StrMediaType = "";
                uint MediaType = 0;

                for (int i = 0; i < Count; i++)
                {
                    if (WMIResults[i].DictData.TryGetValue("Model", out WMIData))
                    {
                        // StrMediaType holds the model text. It is not reset per disk, so a disk
                        // without a Model reuses the previous disk's value.
                        StrMediaType = Convert.ToString(WMIData);

                        //Model.
                        UserInfo.Storage_Device[i] = StrMediaType;
                    }

                    //MediaType.
                    if (WMIResults[i].DictData.TryGetValue("MediaType", out WMIData))
                    {
                        // MediaType codes 3, 4 and 5 map to HDD, SSD and SCM. Any other code
                        // stores the model text held in StrMediaType instead.
                        MediaType = Convert.ToUInt16(WMIData);

                        switch (MediaType)
                        {
                            // HDD.
                            case 3:
                                UserInfo.Storage_Type[i] = "HDD";
                                break;

                            // SSD.
                            case 4:
                                UserInfo.Storage_Type[i] = "SSD";
                                break;

                            // SCM.
                            case 5:
                                UserInfo.Storage_Type[i] = "SCM";
                                break;

                            default:
                                UserInfo.Storage_Type[i] = StrMediaType;
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                C_Log.Print("Parse physical disk information crash.");
                C_Log.Print(ex.ToString());
            }

            //Get USB Device Infomation.
            try
            {
                // Dependent is a WMI object path whose device ID has escaped backslashes, such as
                // ...DeviceID="USB\\VID_1234&PID_5678\\ABC". Only entries containing USB\\VID are
                // kept.
                WMIResults = EX_WMI_V1.QueryCIMV2(@"SELECT Dependent FROM Win32_USBControllerDevice");
                int Count = WMIResults.Count;

                string[] Dependent = new string[Count];

                int RecCount = 0;
                int Index = -1;
                string Temp = "";

                for (int i = 0; i < Count; i++)
                {
                    if (WMIResults[i].DictData.TryGetValue("Dependent", out WMIData))
                    {
                        Temp = Convert.ToString(WMIData);
                        Index = Temp.IndexOf("USB\\\\VID");

                        if (Index > -1)
                        {
                            // Skipping the five characters "USB\\" leaves
                            // "VID_1234&PID_5678\\ABC". Cutting at the next "\\" keeps
                            // "VID_1234&PID_5678".
                            Temp = Temp.Substring(Index + 5);
                            Index = Temp.IndexOf(@"\\");

                            if (Index > -1)
                            {
                                Temp = Temp.Substring(0, Index);
                                // RecCount packs accepted IDs at the front, and the copy below
                                // trims the array to that many entries.
                                Dependent[RecCount] = Temp;
                                RecCount++;
                            }
                        }
                    }
                }

                UserInfo.USB_Device = new string[RecCount];
                Array.Copy(Dependent, UserInfo.USB_Device, RecCount);
            }
            catch (Exception ex)
            {
                C_Log.Print("Parse usb device information crash.");
                C_Log.Print(ex.ToString());
            }

            //Get DRAM Information.
            try
            {
                // DRAM data uses the same registry count-and-index scheme as the monitors, read
                // from the MB key.
                int DRAM_Count = C_Registry.GetKeyIntValue("MB", "DRAM_Counts");

                if (DRAM_Count > -1)
                {
                    UserInfo.DRAM_Manufacturer = new string[DRAM_Count];
                    UserInfo.DRAM_Model = new string[DRAM_Count];
                    UserInfo.DRAM_Speed = new string[DRAM_Count];

                    for (int i = 0; i < DRAM_Count; i++)
                    {
                        UserInfo.DRAM_Manufacturer[i] = C_Registry.GetKeyValue("MB", "DRAM_Manufacturer_" + i.ToString()).Trim();
                        UserInfo.DRAM_Model[i] = C_Registry.GetKeyValue("MB", "DRAM_Model_" + i.ToString()).Trim();
                        UserInfo.DRAM_Speed[i] = C_Registry.GetKeyValue("MB", "DRAM_Speed_" + i.ToString()).Trim();
                    }
                }
                else
                {
                    UserInfo.DRAM_Manufacturer = new string[0];
                    UserInfo.DRAM_Model = new string[0];
                    UserInfo.DRAM_Speed = new string[0];
                }
            }
            catch (Exception ex)
            {
                C_Log.Print("Parse DRAM information crash.");
                C_Log.Print(ex.ToString());

                UserInfo.DRAM_Manufacturer = new string[0];
                UserInfo.DRAM_Model = new string[0];
                UserInfo.DRAM_Speed = new string[0];
            }

            //Get Installed Program Informaction.
            UserInfo.SW_Install = ParsePrograms(DataCenter._OnlineData.OnlineData.CloudSetting.List_FilterFormat1, DataCenter._OnlineData.OnlineData.CloudSetting.List_FilterFormat2);

            //Post Data to Azure.
            Post_AzureData(UserInfo.DataType, C_JSON.JSONSerializer<Azure_UserData>(UserInfo));

            return;
        }

        /// <summary>
        /// Posts PostData as a UTF-8 body with the function key header and returns true only when
        /// the request and response complete without an exception. The response is disposed without
        /// being read. GetResponse throws for error status codes, so those return false. Success
        /// also clears CloudStatus.
        /// </summary>
        internal static bool Post_AzureData(string DataType, string PostData)
        {
            bool Result;

            try
            {
                HttpWebRequest APIRequest = (HttpWebRequest)WebRequest.Create(Cloud_URL);
                APIRequest.Method = "POST";
                APIRequest.ContentType = "application/json";
                APIRequest.Headers.Set("x-functions-key", Cloud_ID);

                byte[] Byte_PostData = UTF8Encoding.UTF8.GetBytes(PostData);
                using (Stream DataStream = APIRequest.GetRequestStream())
                {
                    DataStream.Write(Byte_PostData, 0, Byte_PostData.Length);
                }

                using (HttpWebResponse APIResponse = (HttpWebResponse)APIRequest.GetResponse())
                {
                }

                //Delete Cloud Sync Fail History.
                C_Registry.DeleteKey("Component\\SDK", "CloudStatus");

                C_Log.Print("Sync Cloud " + DataType + " OK.");
                Result = true;
            }
            catch (Exception ex)
            {
                C_Log.Print("Sync Cloud " + DataType + " Fail.");
                C_Log.Print(ex.ToString());

                Result = false;
            }

            return Result;
        }

        /// <summary>
        /// Posts each registration in its own request, so one failure is logged and the loop moves
        /// on. It relies on Cloud_URL and Cloud_ID already set by SyncCloudData. Unlike
        /// Post_AzureData, it leaves CloudStatus untouched.
        /// </summary>
        internal static void PostData(List<registration_product> List_registrationData)
        {
            if (List_registrationData != null)
            {
                foreach (registration_product Data in List_registrationData)
                {
                    Data.DataType = "Registration";
                    // The email becomes the shared UserID, and later inventory and action posts
                    // use it as AccountID.
                    UserID = Data.email;

                    try
                    {
                        HttpWebRequest APIRequest = (HttpWebRequest)WebRequest.Create(Cloud_URL);
                        APIRequest.Method = "POST";
                        APIRequest.ContentType = "application/json";
                        APIRequest.Headers.Set("x-functions-key", Cloud_ID);

                        string JSON = C_JSON.JSONSerializer<registration_product>(Data);

                        byte[] Byte_PostData = UTF8Encoding.UTF8.GetBytes(JSON);
                        using (Stream DataStream = APIRequest.GetRequestStream())
                        {
                            DataStream.Write(Byte_PostData, 0, Byte_PostData.Length);
                        }

                        using (HttpWebResponse APIResponse = (HttpWebResponse)APIRequest.GetResponse())
                        {
                            Console.WriteLine(APIResponse.StatusCode);
                        }

                        C_Log.Print("Sync Cloud Registration Data OK.");
                    }
                    catch (Exception ex)
                    {
                        C_Log.Print("Sync Cloud Data Fail.");
                        C_Log.Print(ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Inventory payload built by ParseLocalData. JSON names match the property names except
        /// Monitor_DeviceID, which is sent as "Monitor_Device". UI_Platform, SW_Top and
        /// Game_Install are never assigned here, so they go out as 0 or null.
        /// </summary>
        [DataContract]
        public class Azure_UserData
        {
            [DataMember(Name = "DataType")]
            public string DataType { get; set; }

            [DataMember(Name = "AccountID")]
            public string AccountID { get; set; }

            [DataMember(Name = "Platform_Type")]
            public uint Platform_Type { get; set; }

            [DataMember(Name = "UI_Platform")]
            public uint UI_Platform { get; set; }

            [DataMember(Name = "MKT")]
            public string MKT { get; set; }

            [DataMember(Name = "Platform_SN")]
            public string Platform_SN { get; set; }

            [DataMember(Name = "ProcessorName")]
            public string ProcessorName { get; set; }

            [DataMember(Name = "OS_Ver")]
            public string OS_Ver { get; set; }

            [DataMember(Name = "OS_InstallDate")]
            public string OS_InstallDate { get; set; }

            [DataMember(Name = "LCID")]
            public uint LCID { get; set; }

            [DataMember(Name = "LangID")]
            public uint LangID { get; set; }

            [DataMember(Name = "DRAM_Manufacturer")]
            public string[] DRAM_Manufacturer { get; set; }

            [DataMember(Name = "DRAM_Model")]
            public string[] DRAM_Model { get; set; }

            [DataMember(Name = "DRAM_Speed")]
            public string[] DRAM_Speed { get; set; }

            [DataMember(Name = "VGA_Name")]
            public string[] VGA_Name { get; set; }

            [DataMember(Name = "VGA_Device")]
            public string[] VGA_Device { get; set; }

            [DataMember(Name = "Monitor_Device")]
            public string[] Monitor_DeviceID { get; set; }

            [DataMember(Name = "Monitor_Resolution")]
            public string[] Monitor_Resolution { get; set; }

            [DataMember(Name = "Monitor_Rate")]
            public string[] Monitor_Rate { get; set; }

            [DataMember(Name = "Network_Device")]
            public string[] Network_Device { get; set; }

            [DataMember(Name = "Network_MAC")]
            public string[] Network_MAC { get; set; }

            [DataMember(Name = "Storage_Device")]
            public string[] Storage_Device { get; set; }

            [DataMember(Name = "Storage_Type")]
            public string[] Storage_Type { get; set; }

            [DataMember(Name = "USB_Device")]
            public string[] USB_Device { get; set; }

            [DataMember(Name = "SW_Top")]
            public string[] SW_Top { get; set; }

            [DataMember(Name = "SW_Install")]
            public string[] SW_Install { get; set; }

            [DataMember(Name = "Game_Install")]
            public string[] Game_Install { get; set; }
        }

        #endregion

        #region ActionData (POA)

        /// <summary>
        /// Uploads the finished days from ActionData.dat and keeps today's counts locally. Example:
        /// a file with two earlier days and today posts the two earlier days. After a successful
        /// post, the file is rewritten with only today's entry. After a failed post, the file is
        /// left untouched, so those days are retried on the next call.
        /// </summary>
        internal static void Post_ActionData()
        {
            try
            {
                Azure_ActionData ActionData = null;

                string JSON = C_Encrypt.DecryptBase64(C_File.GetFileContent(DataCenter.PlatformInfo.Path_DC_Data + "ActionData.dat"), DataCenter.CryptoKey);
                if (!string.IsNullOrWhiteSpace(JSON))
                {
                    ActionData = EX_JSON.JSONDeSerializer<Azure_ActionData>(JSON);
                    if (ActionData.ActionDatas != null)
                    {
                        //Remove Today Data.
                        string Date = DateTime.Now.ToString("yyyyMMdd");
                        // Today's entry is still being counted by CollectAction, so it is left out
                        // of the upload.
                        ActionData.ActionDatas.RemoveAll(x => x.Date.Equals(Date));

                        if (ActionData.ActionDatas.Count > 0)
                        {
                            ActionData.DataType = "Action Data";
                            JSON = EX_JSON.JSONSerializer<Azure_ActionData>(ActionData);
                            if (Post_AzureData(ActionData.DataType, JSON))
                            {
                                // The rewrite holds balanceLock so it cannot interleave with
                                // CollectAction's writes to the same file.
                                lock (balanceLock)
                                {
                                    // Today's entry was left out of the post: the kept record is CollectAction's copy, or the file again.
                                    ActionData = ActionData_Now ?? EX_JSON.JSONDeSerializer<Azure_ActionData>(C_Encrypt.DecryptBase64(C_File.GetFileContent(DataCenter.PlatformInfo.Path_DC_Data + "ActionData.dat"), DataCenter.CryptoKey));
                                    ActionData.ActionDatas.RemoveAll(x => !x.Date.Equals(Date));

                                    JSON = EX_JSON.JSONSerializer<Azure_ActionData>(ActionData);
                                    C_File.WriteStrToFile(DataCenter.PlatformInfo.Path_DC_Data, "ActionData.dat", C_Encrypt.EncryptBase64(JSON, DataCenter.CryptoKey));
                                }
                            }

                            // SpinUntil with an always-false condition simply waits 10 ms before
                            // returning.
                            SpinWait.SpinUntil(() => false, 10);
                        }
                    }
                }

                return;
            }
            catch (Exception ex)
            {
                C_Log.Print("Post Action Data : " + ex.ToString());
            }
        }

        /// <summary>
        /// Action payload and file format. It has one ActionData entry per day, stamped with the
        /// current account ID and MAC list.
        /// </summary>
        [DataContract]
        public class Azure_ActionData
        {
            [DataMember(Name = "DataType")]
            public string DataType { get; set; }

            [DataMember(Name = "AccountID")]
            public string AccountID { get; set; }

            [DataMember(Name = "Network_MAC")]
            public string[] Network_MAC { get; set; }

            [DataMember(Name = "ActionDatas")]
            public List<ActionData> ActionDatas { get; set; }

            /// <summary>
            /// Actions and Datas are parallel lists: Datas[i] is the count for Actions[i]. Date is
            /// "yyyyMMdd" and Ticks is that day's midnight.
            /// </summary>
            [DataContract]
            public class ActionData
            {
                [DataMember(Name = "Date")]
                public string Date { get; set; }

                [DataMember(Name = "Ticks")]
                public long Ticks { get; set; }

                [DataMember(Name = "Actions")]
                public List<string> Actions { get; set; }

                [DataMember(Name = "Datas")]
                public List<int> Datas { get; set; }
            }
        }

        /// <summary>
        /// In-memory copy loaded from the file on the first CollectAction call. Every call after
        /// that updates this copy and writes it back.
        /// </summary>
        private static Azure_ActionData ActionData_Now = null;
        private static readonly object balanceLock = new Object();
        /// <summary>
        /// Adds one to today's count for ActionStr and saves the whole record to ActionData.dat.
        /// Example: "Open", "Open", then "Save" on one day gives Actions [Open, Save] and Datas [2,
        /// 1]. Blank strings are ignored.
        /// </summary>
        internal static void CollectAction(string ActionStr)
        {
            if (!string.IsNullOrWhiteSpace(ActionStr))
            {
                try
                {
                    lock (balanceLock)
                    {
                        string JSON = "";

                        //Init ActionData
                        if (ActionData_Now == null)
                        {
                            JSON = C_Encrypt.DecryptBase64(C_File.GetFileContent(DataCenter.PlatformInfo.Path_DC_Data + "ActionData.dat"), DataCenter.CryptoKey);
                            // EX_JSON returns null when the content cannot be deserialized. The
                            // next check then starts a new record.
                            ActionData_Now = EX_JSON.JSONDeSerializer<Azure_ActionData>(JSON);
                        }

                        //Init ActionData
                        if (ActionData_Now == null)
                        {
                            ActionData_Now = new Azure_ActionData();
                            ActionData_Now.DataType = "Action Data";
                        }

                        if (ActionData_Now.ActionDatas == null)
                        {
                            ActionData_Now.ActionDatas = new List<Azure_ActionData.ActionData>();
                        }

                        DateTime Now = DateTime.Now;
                        // Truncates to midnight, so Ticks is the same for every action on a given
                        // day.
                        Now = new DateTime(Now.Year, Now.Month, Now.Day);
                        string Date = Now.ToString("yyyyMMdd");

                        //ActionData
                        ActionData_Now.AccountID = UserID;
                        ActionData_Now.Network_MAC = UserMAC;

                        // Looks up today's entry. When none exists, a new day starts with this
                        // action at count 1.
                        int Index_Date = ActionData_Now.ActionDatas.FindIndex(x => x.Date.Equals(Date));
                        if (Index_Date == -1)
                        {
                            //Date
                            Azure_ActionData.ActionData ActionData_ = new Azure_ActionData.ActionData();
                            ActionData_.Actions = new List<string>();
                            ActionData_.Datas = new List<int>();
                            ActionData_.Date = Date;
                            ActionData_.Ticks = Now.Ticks;

                            ActionData_.Actions.Add(ActionStr);
                            ActionData_.Datas.Add(1);

                            ActionData_Now.ActionDatas.Add(ActionData_);
                        }
                        else
                        {
                            //Action
                            int Index_Action = ActionData_Now.ActionDatas[Index_Date].Actions.FindIndex(x => x.Equals(ActionStr));
                            if (Index_Action == -1)
                            {
                                ActionData_Now.ActionDatas[Index_Date].Actions.Add(ActionStr);
                                ActionData_Now.ActionDatas[Index_Date].Datas.Add(1);
                            }
                            else
                            {
                                ActionData_Now.ActionDatas[Index_Date].Datas[Index_Action]++;
                            }
                        }

                        // The file is rewritten on every call, so the counts already survive a
                        // restart.
                        JSON = EX_JSON.JSONSerializer<Azure_ActionData>(ActionData_Now );
                        C_File.WriteStrToFile(DataCenter.PlatformInfo.Path_DC_Data, "ActionData.dat", C_Encrypt.EncryptBase64(JSON, DataCenter.CryptoKey));
                    }
                }
                catch (Exception ex)
                {
                    C_Log.Print("Collect Action Data : " + ex.ToString());
                }
            }
        }


        #endregion
    }
}
