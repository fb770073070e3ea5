/*
 * Holds static state shared by the plug-in. It keeps the component ID assigned by the host, the
 * names returned to the host, the callbacks the host supplies and the platform info it pushes. It
 * also holds fixed command byte sequences that PluginClass and the two views compare against or
 * send. Two flags coordinate the warning dialog with commands that arrive from the host.
 */
using System;
using CS_CommonAPI;

namespace UC_Dynamic
{
    internal static class DataCenter
    {
        /// <summary>
        /// Assigned by the host through PluginClass.ComponentID and passed with every
        /// C_Client.SendData call that identifies this component.
        /// </summary>
        internal static Int32 ComponentID = 0;
        internal static string ComponentName = "PELRAVEL Recovery"; //功能名稱    
        internal static string[] FeatureName = new string[]
        {
            "PELRAVEL Recovery"          //呼叫執行檔名稱   0
        };
        /// <summary>
        /// The page control may replace this array with a localized title while it loads its
        /// language.
        /// </summary>
        internal static string[] DisplayName = new string[]
        {
            "PELRAVEL Recovery"          //對照語言資源名稱   0
        };

        /// <summary>
        /// Stays null until the host calls PluginClass.Execute_Command.
        /// </summary>
        internal static EventHandler EventHandler_Command = null; //執行過程指令
        internal static UC_PELRAVELRecovery _pelravelRecovery = null;
        /// <summary>
        /// Host callback that sends a command to a named component such as MainUI and returns its
        /// byte reply. It is null until the host calls PluginClass.Transfer_ToUI, so the views
        /// depend on the host registering it first.
        /// </summary>
        internal static CommandHandler Transfer_ToUI = null;
        /// <summary>
        /// When false, the history counts and the loaded notice are not sent to the host.
        /// </summary>
        internal static bool Running = true;

        internal static Struct_PlatformInfo PlatformInfo;

        //CMD
        internal static byte[] CMD_SetExtremeMode = { 0x01, 0x01 };
        internal static byte[] CMD_SetBalancedMode = { 0x01, 0x02 };
        internal static byte[] CMD_SetSilentMode = { 0x01, 0x03 };
        internal static byte[] CMD_SetUserMode = { 0x01, 0x04 };
        internal static byte[] CMD_SetBatteryMode = { 0x01, 0x05 };
        //SDK判斷UWP版本需大於以下版本
        internal static byte[] CMD_SendUWP_Version = { 0x05, 0x03, 0x01, 0x08, 0x07, 0x00, 0x00, 0x06 };//從Cmd 2E0001FF_FFFFFF10 改為  05_03_01_08_07 00 00 6
        internal static byte[] CMD_Receive_My_Device_Login_Chrome = { 0x02, 0x00, 0x00, 0x01, 0xFF, 0xFF, 0xFF, 0x0E };
        internal static byte[] CMD_GotoMyDevice = { 0x02, 0x00, 0x00, 0x01, 0xFF, 0xFF, 0xFF, 0x0F };
        /// <summary>
        /// Set by PluginClass when the matching host command arrives. The page control reads it and
        /// clears it after the warning dialog closes.
        /// </summary>
        internal static bool bReceive_My_Device_Login_Chrome = false;
        /// <summary>
        /// True only while the warning dialog is shown modally, so an incoming command holds back
        /// its navigation until the dialog closes.
        /// </summary>
        internal static bool bPopupDialog = false;
        internal static byte[] CMD_Disable_Startup = { 0x02, 0x00, 0x00, 0x01, 0xFF, 0xFF, 0xFF, 0x16 };
        internal static byte[] CMD_BuildRecovery_End = { 0x02, 0x00, 0x00, 0x01, 0xFF, 0xFF, 0xFF, 0x17 };


    }
}
