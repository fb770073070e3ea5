/*
 * Connects this plug-in to its host. The host passes in an ID, platform info and two callback
 * delegates, which are kept in DataCenter's static fields for the page and dialog to read.
 * MainEntry builds the one UC_SystemRestore control, and MapToContent later adds it to the host's
 * grid, so MainEntry must run before MapToContent. Transfer_Command matches incoming commands on
 * their first 8 bytes against two known headers, acts on a match and always returns null.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;

using Forms = System.Windows.Forms;

using CS_CommonAPI;

using static CS_CommonAPI.C_API;
using System.Runtime.CompilerServices;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Security.Principal;
using Microsoft.Win32;
using System.Data;

using UC_Dynamic;
using static UC_Dynamic.DataCenter;

namespace UC_Dynamic
{
    /// <summary>
    /// PluginClass
    /// </summary>
    public class PluginClass : IPlugin_UI
    {

        #region "non-interface partial"

        /// <summary>
        /// 將傳入之ID帶入Plugin
        /// </summary>
        public void ComponentID(Int32 ID) { DataCenter.ComponentID = ID; }

        #endregion

        #region "SmartScenario_Interface_API / DEMO"

        /// <summary>
        /// These return DataCenter's own fields directly, so any change to those fields shows up in
        /// later calls.
        /// </summary>
        public string ComponentName() { return DataCenter.ComponentName; }

        public string[] FeatureName() { return DataCenter.FeatureName; }

        public string[] DisplayName() { return DataCenter.DisplayName; }

        public System.Int32 MainEntry()
        {
            // Each call builds a new control and replaces the stored one. The returned number is a
            // fixed constant handed to the host.
            DataCenter._systemRestore = new UC_SystemRestore();

            return 4006;
        }

        public void MapToContent(String DisplayName, System.Windows.Controls.Grid Grid_Content)
        {
            {
                // Adds whatever instance MainEntry stored last, so this depends on MainEntry
                // having run first.
                Grid_Content.Children.Add(_systemRestore);
            }
        }
        #endregion

        public void Release()
        {

        }



        #region "Transfer_StructData"
        public void Transfer_StructData(Struct_PlatformInfo PlatformInfo)
        {
            // ChangeToSelectedLayout in the dialog reads this stored struct.
            DataCenter.PlatformInfo = PlatformInfo;
        }
        #endregion

        #region "Transfer_Cmd"    
        public byte[] Transfer_Command(byte[] SourceData)
        {
            // A null command is ignored. Otherwise only bytes 0 to 7 are compared with each
            // header, and every path ends by returning null.
            if (SourceData != null)
            {
                // 確認 API.DLL 版本介面是正確 ... ↓
                if (C_API.CompareBytes(SourceData, DataCenter.CMD_SendUWP_Version, 0, 8) == 0)
                {
                    try
                    {
                        // The command is forwarded to the service and parsed only when the SDK
                        // version in the registry is at least 3.2021.414.1. A value that cannot be
                        // parsed throws, and the catch below logs it to the console.
                        if (new System.Version(C_Registry.GetKeyValue("Component\\SDK", "Version")) >= new System.Version(3, 2021, 414, 1))
                        {
                            C_Client.SendData(DataCenter.ComponentID, SourceData);

                            // 解析字串 ...
                            byte[] byteArr_New = new byte[SourceData.Length - 8];
                            Array.Copy(SourceData, 8, byteArr_New, 0, byteArr_New.Length);

                            System.Version APIVersion = System.Version.Parse(System.Text.Encoding.UTF8.GetString(byteArr_New));
                        }
                    }

                    catch (Exception ex)
                    {
                        System.Console.WriteLine(ex.Message);
                    }
                }

                else if (C_API.CompareBytes(SourceData, DataCenter.CMD_Receive_My_Device_Login_Chrome, 0, 8) == 0)
                {
                    try
                    {
                        // Records that the login notice arrived. The main UI is asked to switch to
                        // the device page only while bPopupDialog is false.
                        DataCenter.bReceive_My_Device_Login_Chrome = true;
                        if (!DataCenter.bPopupDialog)
                        {
                            DataCenter.Transfer_ToUI("MainUI", CMD_GotoMyDevice);
                        }
                    }

                    catch (Exception ex)
                    {
                        System.Console.WriteLine(ex.Message);
                    }
                }

            }
            return null;
        }


        /// <summary>
        /// CommandHandler
        /// </summary>
        public void Transfer_ToUI(CommandHandler FeedBackHandler) { DataCenter.Transfer_ToUI = FeedBackHandler; }

        #endregion

        #region "Execute_Cmd"        
        /// <summary>
        /// EventHandler_Command
        /// </summary>
        public void Execute_Command(System.EventHandler FeedBackHandler)
        {
            DataCenter.EventHandler_Command = FeedBackHandler;
        }
        #endregion

    }
}
