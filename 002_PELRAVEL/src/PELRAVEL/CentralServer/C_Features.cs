/*
 * Decodes command messages and builds the reply bytes for each one. DataResponse takes a request
 * made of a numeric ID and a byte payload. For ID 9999 it matches the payload against the 8-byte
 * command patterns declared here; for any other ID it forwards the payload to the loaded plugin
 * whose ID matches. Built-in commands read and write shared state on DataCenter (status flags,
 * event status, plugin list, online data) and write registry values through C_Registry. Some of
 * them also shut the process down or restart the machine. A reply is JSON text, a one-byte status,
 * or whatever a plugin returns, and a single zero byte means failure or no reply.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using CS_CommonAPI;

namespace PELRAVEL.CentralServer
{
    static class C_Features
    {
        /// <summary>
        /// Set by the release and uninstall commands just before the process exits. While it is
        /// true, DataResponse skips all handling and returns the single zero failure byte.
        /// </summary>
        private static bool IsRelease = false;

        /// <summary>
        /// Each command is an 8-byte pattern compared with the start of a request payload. Every
        /// pattern in this class shares the same first four bytes, so commands differ only in the
        /// last four. These first five are matched against the whole payload with the two-argument
        /// CompareBytes call.
        /// </summary>
        internal static byte[] CMD_Release = new byte[] { 5, 3, 1, 8, 255, 255, 255, 255 };
        internal static byte[] CMD_Uninstall = new byte[] { 5, 3, 1, 8, 255, 255, 255, 254 };
        internal static byte[] CMD_ToolRelease = new byte[] { 5, 3, 1, 8, 255, 255, 255, 253 };
        internal static byte[] CMD_Reboot = new byte[] { 5, 3, 1, 8, 255, 0, 0, 1 };
        internal static byte[] CMD_Service_ResumeAutomatic = new byte[] { 5, 3, 1, 8, 255, 1, 0, 1 };

        /// <summary>
        /// The auto update status, on and off commands reply 0x01 for on or success and 0x02 for
        /// off or failure, unlike most other commands, which use 0x00 for failure.
        /// </summary>
        internal static byte[] CMD_SDK_AutoUpdate_Status = new byte[] { 005, 003, 001, 008, 255, 000, 001, 001 }; // Auto update status
        internal static byte[] CMD_SDK_AutoUpdate_ON = new byte[] { 005, 003, 001, 008, 255, 000, 001, 002 }; // Turn on auto update
        internal static byte[] CMD_SDK_AutoUpdate_OFF = new byte[] { 005, 003, 001, 008, 255, 000, 001, 003 }; // Turn off auto update

        /// <summary>
        /// Commands handled only when the request ID is 9999. Those matched with CompareBytes(...,
        /// 0, 8) may carry extra data after the 8-byte pattern, and their handlers read it from
        /// offset 8.
        /// </summary>
        private static byte[] CMD_SDKStatusDisplay = new byte[] { 005, 003, 001, 008, 000, 000, 000, 255 };
        private static byte[] CMD_AliveStatus = new byte[] { 005, 003, 001, 008, 000, 000, 000, 001 };
        private static byte[] CMD_PlatformInfo = new byte[] { 005, 003, 001, 008, 000, 000, 000, 002 };
        private static byte[] CMD_ComponentInfo = new byte[] { 005, 003, 001, 008, 000, 000, 000, 003 };
        private static byte[] CMD_ChangeNewStatus = new byte[] { 005, 003, 001, 008, 000, 000, 000, 005 };
        private static byte[] CMD_RetryPreInstall = new byte[] { 005, 003, 001, 008, 000, 000, 000, 006 };
        private static byte[] CMD_PassRetry = new byte[] { 005, 003, 001, 008, 000, 000, 000, 007 };
        private static byte[] CMD_Refresh_DisplayID = new byte[] { 005, 003, 001, 008, 000, 000, 000, 008 };
        private static byte[] CMD_PatchInfo = new byte[] { 005, 003, 001, 008, 000, 000, 000, 009 };
        private static byte[] CMD_OnlineData = new byte[] { 005, 003, 001, 008, 000, 000, 001, 001 };
        private static byte[] CMD_OnlineData_Refresh = new byte[] { 005, 003, 001, 008, 000, 000, 001, 002 };
        private static byte[] CMD_WebUrl = new byte[] { 005, 003, 001, 008, 000, 000, 002, 001 };
        private static byte[] CMD_Download_UpdateDat = new byte[] { 005, 003, 001, 008, 000, 000, 003, 001 };
        private static byte[] CMD_AvailableModule = new byte[] { 005, 003, 001, 008, 000, 000, 005, 001 };
        private static byte[] CMD_LU_InstallData = new byte[] { 005, 003, 001, 008, 000, 000, 005, 002 };
        private static byte[] CMD_WSUS_GetStatus = new byte[] { 005, 003, 001, 008, 000, 000, 006, 001 };
        private static byte[] CMD_WSUS_Enable = new byte[] { 005, 003, 001, 008, 000, 000, 006, 002 };
        private static byte[] CMD_WSUS_Disable = new byte[] { 005, 003, 001, 008, 000, 000, 006, 003 };
        private static byte[] CMD_LU_RegisterData = new byte[] { 005, 003, 001, 008, 000, 000, 007, 001 };
        private static byte[] CMD_LU_RegisterReady = new byte[] { 005, 003, 001, 008, 000, 000, 007, 002 };
        private static byte[] CMD_ActionData = new byte[] { 005, 003, 001, 008, 000, 000, 008, 001 };
        private static byte[] CMD_CodeData = new byte[] { 005, 003, 001, 008, 000, 000, 008, 002 };

        /// <summary>
        /// Registry commands carry comma-separated ASCII text after the 8 pattern bytes: key, value
        /// name and data for the set commands, and two fields for the delete commands.
        /// </summary>
        private static byte[] CMD_REG_SetKeyIntValue = new byte[] { 005, 003, 001, 008, 000, 000, 009, 017 };
        private static byte[] CMD_REG_SetKeyBinaryValue = new byte[] { 005, 003, 001, 008, 000, 000, 009, 018 };
        private static byte[] CMD_REG_SetKeyValue = new byte[] { 005, 003, 001, 008, 000, 000, 009, 019 };
        private static byte[] CMD_REG_SetExternKeyIntValue = new byte[] { 005, 003, 001, 008, 000, 000, 009, 033 };
        private static byte[] CMD_REG_SetExternKeyValue = new byte[] { 005, 003, 001, 008, 000, 000, 009, 034 };
        private static byte[] CMD_REG_DeleteKey = new byte[] { 005, 003, 001, 008, 000, 000, 009, 049 };
        private static byte[] CMD_REG_DeleteSubKeyTree = new byte[] { 005, 003, 001, 008, 000, 000, 009, 050 };

        /// <summary>
        /// Dispatches one request and always returns a non-null array, except when a plugin's
        /// Transfer_Command result is passed back directly. A handler that sets no reply falls
        /// through to the single zero byte at the end, so for several commands that byte also
        /// follows success. Data must not be null, because its length is read here outside the try.
        /// </summary>
        internal static byte[] DataResponse(Struct_RequestData RequestData)
        {
            Console.WriteLine(string.Format("{0,-30} {1}", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss ffff"), "DataResponse (Data Length) >> " + RequestData.Data.Length.ToString()));
            Console.WriteLine(">> " + RequestData.ID + ", " + C_API.BytesToStr(RequestData.Data));

            byte[] outData = null;

            // Once IsRelease is set, the whole dispatch is skipped and the caller gets the failure
            // byte.
            if (!IsRelease)
            {
                try
                {
                    // When the IsDebug flag under Component\SDK is 1, the last request's ID and up
                    // to its first 32 payload bytes are written to the registry so they can be
                    // inspected there.
                    if (C_Registry.GetKeyIntValue("Component\\SDK", "IsDebug") == 1)
                    {
                        // For command debug
                        C_Registry.SetKeyValue("Component\\SDK", "MessageID", RequestData.ID, RegistryValueKind.DWord);

                        // A payload of 40 bytes goes to the else branch and only its first 32
                        // bytes are stored; a payload of exactly 32 bytes also takes the else
                        // branch and is stored whole.
                        if (RequestData.Data.Length < 32) C_Registry.SetKeyValue("Component\\SDK", "Message", RequestData.Data, RegistryValueKind.Binary);
                        else
                        {
                            byte[] OutputData = new byte[32];
                            Array.Copy(RequestData.Data, OutputData, 32);
                            C_Registry.SetKeyValue("Component\\SDK", "Message", OutputData, RegistryValueKind.Binary);
                        }
                    }

                    // An empty payload matches no command and is not forwarded, so it gets the
                    // failure byte.
                    if (RequestData.Data.Length != 0)
                    {
                        // Set Command
                        if (RequestData.ID == 9999)
                        {
                            #region SDK command
                            // Alive check. The first call after start sets CheckLaunchUI and
                            // writes UI Launch = 2 at the root key C_Registry works under. Later
                            // calls only build the reply.
                            if (C_API.CompareBytes(RequestData.Data, CMD_AliveStatus) == 0)
                            {
                                // Guarding with CheckLaunchUI makes the registry write happen
                                // once, not on every poll.
                                if (!DataCenter.CheckLaunchUI)
                                {
                                    C_Log.Print("Check launch for UI.");
                                    DataCenter.CheckLaunchUI = true;
                                    C_Registry.SetKeyValue("", "UI Launch", 2, RegistryValueKind.DWord);
                                }

                                // The reply order is: the serialized NewEventStatus when
                                // IsNewStatus is set; otherwise an echo of the 8-byte alive
                                // pattern when ProcessReady is set; otherwise the current SDK
                                // status text.
                                if (DataCenter.ProcessReady)
                                {
                                    C_Log.Print("Response process ready for UI.");

                                    // NewEventStatus is also the object the release and uninstall
                                    // sequences update stage by stage, so a poller that has
                                    // IsNewStatus set sees those stages here.
                                    if (DataCenter.IsNewStatus)
                                    {
                                        string NE_JsonText = C_JSON.JSONSerializer<EventStatus>(DataCenter.NewEventStatus);

                                        outData = Encoding.ASCII.GetBytes(NE_JsonText);
                                    }
                                    else
                                    {
                                        outData = CMD_AliveStatus;
                                    }
                                }
                                else
                                {
                                    if (DataCenter.IsNewStatus)
                                    {
                                        string NE_JsonText = C_JSON.JSONSerializer<EventStatus>(DataCenter.NewEventStatus);

                                        outData = Encoding.ASCII.GetBytes(NE_JsonText);
                                    }
                                    else
                                    {
                                        // Encoding.ASCII replaces any character outside ASCII with
                                        // '?', so CurSDKStatus should hold plain ASCII text.
                                        outData = Encoding.ASCII.GetBytes(DataCenter.CurSDKStatus);
                                    }
                                }
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_REG_SetKeyIntValue, 0, 8) == 0)
                            {
                                // Everything after the 8 pattern bytes is read as ASCII text of
                                // the form key,name,value.
                                string ContentInfo = Encoding.ASCII.GetString(RequestData.Data, 8, RequestData.Data.Length - 8);
                                // Splitting on every comma means a key, name or value that itself
                                // holds a comma gives more than three parts. The command is then
                                // ignored and the failure byte is returned.
                                string[] ContentArray = ContentInfo.Split(',');

                                // With a part count other than 3, outData stays null and becomes
                                // the zero failure byte at the end.
                                if (ContentArray.Length == 3)
                                {
                                    // Convert.ToInt32 throws on non-numeric text such as "abc".
                                    // The exception is caught by the outer handler and logged, and
                                    // the caller gets the failure byte.
                                    if (C_Registry.SetKeyValue(ContentArray[0], ContentArray[1], Convert.ToInt32(ContentArray[2]), RegistryValueKind.DWord))
                                    {
                                        outData = new byte[] { 0x01 }; // Done and Succeed
                                    }
                                    else
                                    {
                                        // A one-element array defaults to 0x00, which is the
                                        // failure reply.
                                        outData = new byte[1]; // Failed
                                    }
                                }
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_REG_SetKeyBinaryValue, 0, 8) == 0)
                            {
                                string ContentInfo = Encoding.ASCII.GetString(RequestData.Data, 8, RequestData.Data.Length - 8);
                                string[] ContentArray = ContentInfo.Split(',');

                                if (ContentArray.Length == 3)
                                {
                                    // The stored binary data is the ASCII bytes of the third text
                                    // field, not a parsed hex or number; for example "AB" becomes
                                    // the two bytes 0x41 0x42.
                                    if (C_Registry.SetKeyValue(ContentArray[0], ContentArray[1], Encoding.ASCII.GetBytes(ContentArray[2]), RegistryValueKind.Binary))
                                    {
                                        outData = new byte[] { 0x01 }; // Done and Succeed
                                    }
                                    else
                                    {
                                        outData = new byte[1]; // Failed
                                    }
                                }
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_REG_SetKeyValue, 0, 8) == 0)
                            {
                                string ContentInfo = Encoding.ASCII.GetString(RequestData.Data, 8, RequestData.Data.Length - 8);
                                string[] ContentArray = ContentInfo.Split(',');

                                if (ContentArray.Length == 3)
                                {
                                    // The third field is stored as a string value exactly as
                                    // received, with no trimming.
                                    if (C_Registry.SetKeyValue(ContentArray[0], ContentArray[1], ContentArray[2], RegistryValueKind.String))
                                    {
                                        outData = new byte[] { 0x01 }; // Done and Succeed
                                    }
                                    else
                                    {
                                        outData = new byte[1]; // Failed
                                    }
                                }
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_REG_SetExternKeyIntValue, 0, 8) == 0)
                            {
                                string ContentInfo = Encoding.ASCII.GetString(RequestData.Data, 8, RequestData.Data.Length - 8);
                                string[] ContentArray = ContentInfo.Split(',');

                                if (ContentArray.Length == 3)
                                {
                                    // The Extern variants go through SetExternKeyValue rather than
                                    // SetKeyValue. The same method is used below with a path
                                    // starting at SOFTWARE\Microsoft.
                                    if (C_Registry.SetExternKeyValue(ContentArray[0], ContentArray[1], Convert.ToInt32(ContentArray[2]), RegistryValueKind.DWord))
                                    {
                                        outData = new byte[] { 0x01 }; // Done and Succeed
                                    }
                                    else
                                    {
                                        outData = new byte[1]; // Failed
                                    }
                                }
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_REG_SetExternKeyValue, 0, 8) == 0)
                            {
                                string ContentInfo = Encoding.ASCII.GetString(RequestData.Data, 8, RequestData.Data.Length - 8);
                                string[] ContentArray = ContentInfo.Split(',');

                                if (ContentArray.Length == 3)
                                {
                                    if (C_Registry.SetExternKeyValue(ContentArray[0], ContentArray[1], ContentArray[2], RegistryValueKind.String))
                                    {
                                        outData = new byte[] { 0x01 }; // Done and Succeed
                                    }
                                    else
                                    {
                                        outData = new byte[1]; // Failed
                                    }
                                }
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_REG_DeleteKey, 0, 8) == 0)
                            {
                                string ContentInfo = Encoding.ASCII.GetString(RequestData.Data, 8, RequestData.Data.Length - 8);
                                string[] ContentArray = ContentInfo.Split(',');

                                // Delete commands expect exactly two fields, the key path and the
                                // name passed as the second argument.
                                if (ContentArray.Length == 2)
                                {
                                    if (C_Registry.DeleteKey(ContentArray[0], ContentArray[1]))
                                    {
                                        outData = new byte[] { 0x01 }; // Done and Succeed
                                    }
                                    else
                                    {
                                        outData = new byte[1]; // Failed
                                    }
                                }
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_REG_DeleteSubKeyTree, 0, 8) == 0)
                            {
                                string ContentInfo = Encoding.ASCII.GetString(RequestData.Data, 8, RequestData.Data.Length - 8);
                                string[] ContentArray = ContentInfo.Split(',');

                                if (ContentArray.Length == 2)
                                {
                                    // Same parsing as DeleteKey, but it calls DeleteSubKeyTree,
                                    // which removes a whole subtree.
                                    if (C_Registry.DeleteSubKeyTree(ContentArray[0], ContentArray[1]))
                                    {
                                        outData = new byte[] { 0x01 }; // Done and Succeed
                                    }
                                    else
                                    {
                                        outData = new byte[1]; // Failed
                                    }
                                }
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_ChangeNewStatus, 0, 8) == 0)
                            {
                                // From here on, the alive check replies with the serialized
                                // NewEventStatus instead of its plain status.
                                DataCenter.IsNewStatus = true;

                                outData = new byte[] { 0x01 }; // Done and Succeed
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_RetryPreInstall, 0, 8) == 0)
                            {
                                // Only raises flags on DataCenter; whatever acts on
                                // RetryPreInstall and PassRetry reads them there.
                                DataCenter.RetryPreInstall = true;

                                outData = new byte[] { 0x01 }; // Done and Succeed
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_PassRetry, 0, 8) == 0)
                            {
                                C_Log.Print("Response pass retry for UI.");
                                DataCenter.PassRetry = true;

                                outData = new byte[] { 0x01 }; // Done and Succeed
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_Refresh_DisplayID, 0, 8) == 0)
                            {
                                // If _Common has not been created yet, outData stays null and the
                                // caller gets the failure byte.
                                if (DataCenter._Common != null)
                                {
                                    DataCenter._Common.Parse_DisplayID();
                                    outData = new byte[] { 0x01 }; // Done and Succeed
                                }
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_PatchInfo, 0, 8) == 0)
                            {
                                // PatchInfo is encoded as UTF-8, unlike most other JSON replies
                                // here, which use ASCII.
                                string JS_Data = C_JSON.JSONSerializer<Struct_PatchInfo>(DataCenter.PatchInfo);
                                outData = Encoding.UTF8.GetBytes(JS_Data);
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_SDKStatusDisplay, 0, 8) == 0)
                            {
                                // Stores the text after the pattern as the status the alive check
                                // returns while the process is not ready. It is also saved to the
                                // registry. No reply is set, so the caller gets the zero byte.
                                DataCenter.CurSDKStatus = Encoding.ASCII.GetString(RequestData.Data, 8, RequestData.Data.Length - 8);

                                C_Registry.SetKeyValue("Component\\SDK", "CurSDKStatus", DataCenter.CurSDKStatus, RegistryValueKind.String);
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_Release) == 0 || C_API.CompareBytes(RequestData.Data, CMD_ToolRelease) == 0)
                            {
                                // Release and tool release run the same shutdown; tool release
                                // only adds a log line.
                                if (C_API.CompareBytes(RequestData.Data, CMD_ToolRelease) == 0)
                                {
                                    C_Log.Print("Tool Rlease.");
                                }
                                /*** ID_1 = 9901 ***/
                                DataCenter.ProcessReady = false;
                                // Set before any teardown step so that a DataResponse call running
                                // during the shutdown does no further work.
                                IsRelease = true;

                                // Each unsubscribe is wrapped on its own so that a failure in one
                                // does not stop the shutdown.
                                try { Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= new EventHandler(C_WatcherHandler.SystemEvents_DisplaySettingsChanged); }
                                catch (Exception) { }

                                try { System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= new System.Net.NetworkInformation.NetworkAddressChangedEventHandler(C_WatcherHandler.NetworkInterfaceChanged); }
                                catch (Exception) { }

                                // NewEventStatus reports shutdown progress through ID_2: 1 at the
                                // start, 2 with a component name before each plugin release, 3
                                // after it, and 4 once every plugin is done.
                                DataCenter.NewEventStatus.ID_1 = 9901;
                                DataCenter.NewEventStatus.ID_2 = 1;
                                // A fresh jagged array with one row of one slot, so Content[0][0]
                                // can hold the name of the component being released.
                                DataCenter.NewEventStatus.Content = new string[][] { new string[1] };

                                // Plugins are released one at a time in list order. If one Release
                                // throws, the loop stops and the outer catch logs the exception,
                                // so the process does not exit.
                                for (int i = 0; i < DataCenter.DynamicLoading.List_IPlugin_SDK.Count; i++) // SDK release
                                {
                                    C_Log.Print("Rlease " + DataCenter.DynamicLoading.List_IPlugin_SDK[i].ComponentName + " (Start).");

                                    DataCenter.NewEventStatus.ID_1 = 9901;
                                    DataCenter.NewEventStatus.ID_2 = 2;
                                    DataCenter.NewEventStatus.Content[0][0] = DataCenter.DynamicLoading.List_IPlugin_SDK[i].ComponentName;

                                    DataCenter.DynamicLoading.List_IPlugin_SDK[i]._IPlugin.Release();

                                    DataCenter.NewEventStatus.ID_1 = 9901;
                                    DataCenter.NewEventStatus.ID_2 = 3;

                                    C_Log.Print("Rlease " + DataCenter.DynamicLoading.List_IPlugin_SDK[i].ComponentName + " (Stop).");

                                    // The condition is always false, so this simply waits about
                                    // 100 ms before the next step.
                                    System.Threading.SpinWait.SpinUntil(() => false, 100);
                                }

                                DataCenter.NewEventStatus.ID_1 = 9901;
                                DataCenter.NewEventStatus.ID_2 = 4;

                                System.Threading.SpinWait.SpinUntil(() => false, 100);
                                // Tasks are deleted and the server is stopped only after every
                                // plugin has been released, with a short pause before each step.
                                C_Task.DeleteAllTask();

                                System.Threading.SpinWait.SpinUntil(() => false, 100);
                                C_Server.Stop();
                                C_Log.Print("Rlease done.");
                                // The process exits here, so no reply is returned for this
                                // command.
                                Environment.Exit(0);
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_Uninstall) == 0)
                            {
                                /*** ID_1 = 9901 ***/
                                DataCenter.ProcessReady = false;
                                // Uninstall follows the same sequence as release, with the extra
                                // step of deleting the scheduled task before the plugins are
                                // released.
                                IsRelease = true;

                                try { Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= new EventHandler(C_WatcherHandler.SystemEvents_DisplaySettingsChanged); }
                                catch (Exception) { }

                                try { System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= new System.Net.NetworkInformation.NetworkAddressChangedEventHandler(C_WatcherHandler.NetworkInterfaceChanged); }
                                catch (Exception) { }

                                DataCenter.NewEventStatus.ID_1 = 9901;
                                DataCenter.NewEventStatus.ID_2 = 1;
                                DataCenter.NewEventStatus.Content = new string[][] { new string[1] };

                                // Runs after the progress status is reset and before any plugin is
                                // released.
                                EX_Task.Delete_PELRAVEL_Task();

                                for (int i = 0; i < DataCenter.DynamicLoading.List_IPlugin_SDK.Count; i++) // SDK release
                                {
                                    C_Log.Print("Rlease " + DataCenter.DynamicLoading.List_IPlugin_SDK[i].ComponentName + " (Start).");

                                    DataCenter.NewEventStatus.ID_1 = 9901;
                                    DataCenter.NewEventStatus.ID_2 = 2;
                                    DataCenter.NewEventStatus.Content[0][0] = DataCenter.DynamicLoading.List_IPlugin_SDK[i].ComponentName;

                                    DataCenter.DynamicLoading.List_IPlugin_SDK[i]._IPlugin.Release();

                                    DataCenter.NewEventStatus.ID_1 = 9901;
                                    DataCenter.NewEventStatus.ID_2 = 3;

                                    C_Log.Print("Rlease " + DataCenter.DynamicLoading.List_IPlugin_SDK[i].ComponentName + " (Stop).");

                                    System.Threading.SpinWait.SpinUntil(() => false, 100);
                                }


                                DataCenter.NewEventStatus.ID_1 = 9901;
                                DataCenter.NewEventStatus.ID_2 = 4;

                                System.Threading.SpinWait.SpinUntil(() => false, 100);
                                C_Task.DeleteAllTask();

                                System.Threading.SpinWait.SpinUntil(() => false, 100);
                                C_Server.Stop();
                                C_Log.Print("Rlease done.");
                                Environment.Exit(0);
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_WebUrl) == 0)
                            {
                                // Returns the target website URL from PlatformInfo as ASCII bytes.
                                outData = Encoding.ASCII.GetBytes(DataCenter.PlatformInfo.WebSiteTargetUrl);
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_Reboot) == 0)
                            {
                                #region Run the reboot process
                                C_Log.Print("Run reboot for UI.");

                                // Every plugin is released before the restart is started, but the
                                // process itself keeps running until the system shuts down.
                                for (int i = 0; i < DataCenter.DynamicLoading.List_IPlugin_SDK.Count; i++) // Release SDK data
                                {
                                    DataCenter.DynamicLoading.List_IPlugin_SDK[i]._IPlugin.Release();
                                }

                                System.Diagnostics.Process reboot = new System.Diagnostics.Process();
                                // shutdown.exe with -r -f -t 2 restarts the machine, forcing open
                                // applications to close, after 2 seconds. No reply is set, so the
                                // caller gets the zero byte.
                                reboot.StartInfo.FileName = "shutdown.exe";
                                reboot.StartInfo.Arguments = "-r -f -t 2";
                                reboot.StartInfo.UseShellExecute = false;
                                reboot.StartInfo.CreateNoWindow = true;
                                reboot.Start();
                                #endregion
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_Service_ResumeAutomatic) == 0)
                            {
                                C_Log.Print("SERVICE RESUME AUTOMATIC");

                                for (int i = 0; i < DataCenter.DynamicLoading.List_IPlugin_SDK.Count; i++) // Nofity SDK
                                {
                                    // Only plugins whose Permission has bit 0 set are notified.
                                    // For example, Permission 5 (binary 101) is notified and
                                    // Permission 4 (binary 100) is not.
                                    if ((DataCenter.DynamicLoading.List_IPlugin_SDK[i].Permission & 1) > 0) // Power_Event_Arrived
                                    {
                                        DataCenter.DynamicLoading.List_IPlugin_SDK[i]._IPlugin.Power_Event_Arrived(PowerEventType.ResumeAutomatic);
                                    }
                                }
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_OnlineData) == 0)
                            {
                                // Serializes the online data as it is currently held, without
                                // syncing first.
                                string JS_Data = C_JSON.JSONSerializer<Define_OnlineData>(DataCenter._OnlineData.OnlineData);

                                outData = Encoding.ASCII.GetBytes(JS_Data);
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_OnlineData_Refresh) == 0)
                            {
                                C_Log.Print("Response online data for UI.");

                                // Syncs first. If Sync_DefineData returns false, no reply is set
                                // and the caller gets the failure byte.
                                if (DataCenter._OnlineData.Sync_DefineData())
                                {
                                    DataCenter._OnlineData.Sync_API_Level_ID();

                                    string JS_Data = C_JSON.JSONSerializer<Define_OnlineData>(DataCenter._OnlineData.OnlineData);

                                    outData = Encoding.ASCII.GetBytes(JS_Data);
                                }
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_Download_UpdateDat) == 0)
                            {
                                // The download starts only once the process is ready; there is no
                                // reply data either way.
                                if (DataCenter.ProcessReady)
                                {
                                    DataCenter._OnlineData.Download_UpdateDat();
                                }
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_WSUS_GetStatus, 0, 8) == 0)
                            {
                                if (DataCenter._WSUS != null)
                                {
                                    DataCenter._WSUS.UpdateCurrentStatus();
                                    // Replies 0x01 when Disable_AU is true and 0x02 otherwise. If
                                    // _WSUS is null, the reply is the zero byte.
                                    outData = DataCenter._WSUS.Disable_AU ? new byte[] { 0x01 } : new byte[] { 0x02 };
                                }
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_WSUS_Enable, 0, 8) == 0)
                            {
                                if (DataCenter._WSUS != null)
                                {
                                    // Enable passes false and Disable passes true as the first
                                    // argument of ApplyWuSettings; both leave the reply unset.
                                    DataCenter._WSUS.ApplyWuSettings(false, false, false);
                                }
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_WSUS_Disable, 0, 8) == 0)
                            {
                                if (DataCenter._WSUS != null)
                                {
                                    DataCenter._WSUS.ApplyWuSettings(true, false, false);
                                }
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_SDK_AutoUpdate_Status, 0, 8) == 0)
                            {
                                // Reads the AutoDownload value under the WindowsStore
                                // WindowsUpdate key.
                                int iVal = C_Registry.GetExternKeyIntValue("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsStore\\WindowsUpdate", "AutoDownload");
                                // Only the value 2 counts as off. Any other value, such as 4,
                                // counts as on.
                                DataCenter.SDK_AutoUpdate = iVal == 2 ? false : true;
                                // (2) = OFF, (4) = AUTO
                                outData = DataCenter.SDK_AutoUpdate ? new byte[] { 0x01 } : new byte[] { 0x02 };
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_SDK_AutoUpdate_ON, 0, 8) == 0)
                            {
                                // The on and off commands write 4 and 2 respectively, the same
                                // values the status check reads.
                                if (C_Registry.SetExternKeyValue("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsStore\\WindowsUpdate", "AutoDownload", 4, RegistryValueKind.DWord))
                                {
                                    outData = new byte[] { 0x01 }; // Done and Succeed
                                }
                                else
                                {
                                    // Failure here is 0x02, not the 0x00 the registry commands
                                    // use.
                                    outData = new byte[] { 0x02 }; // Failed
                                }
                            }
                            else if (C_API.CompareBytes(RequestData.Data, CMD_SDK_AutoUpdate_OFF, 0, 8) == 0)
                            {
                                if (C_Registry.SetExternKeyValue("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsStore\\WindowsUpdate", "AutoDownload", 2, RegistryValueKind.DWord))
                                {
                                    outData = new byte[] { 0x01 }; // Done and Succeed
                                }
                                else
                                {
                                    outData = new byte[] { 0x02 }; // Failed
                                }
                            }
                            #endregion
                            // Get Command
                            else if (DataCenter.ProcessReady)
                            {
                                #region PELRAVEL SDK command
                                // The commands in this block are handled only when ProcessReady is
                                // set. Before that, any unmatched ID 9999 payload gets the failure
                                // byte.
                                if (C_API.CompareBytes(RequestData.Data, CMD_PlatformInfo) == 0)
                                {
                                    string JS_Data = C_JSON.JSONSerializer<Struct_PlatformInfo>(DataCenter.PlatformInfo);

                                    outData = Encoding.ASCII.GetBytes(JS_Data);
                                }
                                else if (C_API.CompareBytes(RequestData.Data, CMD_ComponentInfo) == 0)
                                {
                                    C_Log.Print("Response component information for UI.");

                                    // Serializes the whole loaded plugin list as JSON.
                                    string JS_Data = C_JSON.JSONSerializer<List<Struct_IPlugin_SDK>>(DataCenter.DynamicLoading.List_IPlugin_SDK);

                                    outData = Encoding.ASCII.GetBytes(JS_Data);
                                }
                                else if (C_API.CompareBytes(RequestData.Data, CMD_AvailableModule) == 0)
                                {
                                    C_Log.Print("Response available module for UI.");

                                    // As with the refresh command, the define data is synced
                                    // before the module list is built, and a failed sync leaves
                                    // the reply empty.
                                    if (DataCenter._OnlineData.Sync_DefineData())
                                    {
                                        DataCenter._OnlineData.Sync_API_Level_ID();
                                        string JS_Data = C_JSON.JSONSerializer<List<Define_Package_NB>>(DataCenter._OnlineData.GetAvailableModule());

                                        outData = Encoding.ASCII.GetBytes(JS_Data);
                                    }
                                }
                                else if (C_API.CompareBytes(RequestData.Data, CMD_LU_InstallData, 0, 8) == 0)
                                {
                                    // The payload after the 8 pattern bytes is copied out and
                                    // decoded as UTF-8 JSON.
                                    byte[] package = new byte[RequestData.Data.Length - 8];
                                    Array.Copy(RequestData.Data, 8, package, 0, package.Length);

                                    // A JSON list of install entries is handed to InstallData. No
                                    // reply is set, so the caller gets the zero byte.
                                    DataCenter._OnlineData.InstallData(C_JSON.JSONDeSerializer<List<InstallData>>(Encoding.UTF8.GetString(package)));
                                }
                                else if (C_API.CompareBytes(RequestData.Data, CMD_LU_RegisterData, 0, 8) == 0)
                                {
                                    byte[] package = new byte[RequestData.Data.Length - 8];
                                    Array.Copy(RequestData.Data, 8, package, 0, package.Length);

                                    string strData = Encoding.UTF8.GetString(package);
                                    List<registration_product> result = C_JSON.JSONDeSerializer<List<registration_product>>(strData);

                                    // Registration records are parsed from UTF-8 JSON and passed
                                    // on for posting.
                                    EX_DataEngine.PostData(result);
                                }
                                else if (C_API.CompareBytes(RequestData.Data, CMD_LU_RegisterReady, 0, 8) == 0)
                                {
                                    byte[] package = new byte[RequestData.Data.Length - 8];
                                    Array.Copy(RequestData.Data, 8, package, 0, package.Length);

                                    string name = Encoding.UTF8.GetString(package);
                                    // The text after the pattern is taken as a name for the
                                    // account sync.
                                    EX_DataEngine.SyncAccount(name);
                                }
                                else if (C_API.CompareBytes(RequestData.Data, CMD_ActionData, 0, 8) == 0)
                                {
                                    byte[] package = new byte[RequestData.Data.Length - 8];
                                    Array.Copy(RequestData.Data, 8, package, 0, package.Length);

                                    string name = Encoding.UTF8.GetString(package);
                                    // The text after the pattern is passed on as the action to
                                    // collect.
                                    EX_DataEngine.CollectAction(name);
                                }
                                #endregion
                                // Variable command
                                else
                                {
                                    // Any other ID 9999 payload is forwarded whole, pattern bytes
                                    // included, to the plugin at IPlugin_Engine_Index, if one is
                                    // set.
                                    if (DataCenter.IPlugin_Engine_Index > -1)
                                    {
                                        // The plugin's reply is returned directly and skips the
                                        // null check at the end, so a null from Transfer_Command
                                        // reaches the caller as null.
                                        outData = DataCenter.DynamicLoading.List_IPlugin_SDK[DataCenter.IPlugin_Engine_Index]._IPlugin.Transfer_Command(RequestData.Data);
                                        return outData;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Requests with any other ID go to the first plugin whose ID equals
                            // the request ID. If none matches, the caller gets the failure byte.
                            int index = DataCenter.DynamicLoading.List_IPlugin_SDK.FindIndex(x => x.ID == RequestData.ID);

                            if (index > -1)
                            {
                                // As with the engine plugin, the result is returned as is, without
                                // the null check at the end.
                                outData = DataCenter.DynamicLoading.List_IPlugin_SDK[index]._IPlugin.Transfer_Command(RequestData.Data);
                                return outData;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from parsing, the registry or a plugin is logged, and the
                    // reply falls back to the failure byte.
                    C_Log.Print(ex.ToString());
                }
            }

            // A single 0x00 byte is the common reply for failure, for an unknown command and for
            // commands that set no reply.
            if (outData == null) outData = new byte[1]; // Failed

            return outData;
        }
    }
}
