/*
 * Serves as the host-facing entry point that implements IPlugin_UI. The host assigns an ID, reads
 * the names, calls MainEntry to build the page control and then places it in a grid through
 * MapToContent. The platform info and two callbacks the host hands over are stored in DataCenter
 * for the views to use. Transfer_Command matches the first eight bytes of each host command
 * against known sequences, acts on two of them and always returns null.
 */
using System;
using System.Text;



using System.Windows;
using System.Windows.Controls;
using CS_CommonAPI;

namespace UC_Dynamic

{
    // PluginClass name is the same as ExeName
    public class PluginClass : IPlugin_UI
    {
        //Exposed API
        public void ComponentID(Int32 ID)
        {
            DataCenter.ComponentID = ID;
        }
        public string ComponentName()
        {
            return DataCenter.ComponentName;
        }
        public string[] FeatureName()
        {
            return DataCenter.FeatureName;
        }
        public string[] DisplayName()
        {
            return DataCenter.DisplayName;
        }
        public int MainEntry()
        {
            // Must run before MapToContent, which adds the control created here; calling it again
            // replaces the stored control.
            DataCenter._pelravelRecovery = new UC_PELRAVELRecovery();
            return 4008;
        }
        public void MapToContent(string DisplayName, Grid Grid_Content)
        {
            // A WPF element can have only one logical parent, so the same control can be placed in
            // only one grid at a time.
            Grid_Content.Children.Add(DataCenter._pelravelRecovery);
        }
        public void Release()
        {
        }
        public void Transfer_StructData(Struct_PlatformInfo PlatformInfo)
        {
            DataCenter.PlatformInfo = PlatformInfo;
        }
        public byte[] Transfer_Command(byte[] SourceData)
        {
            #region SDK判斷回傳要使用的UWP版本從Cmd 2E0001FF_FFFFFF10 改為  05_03_01_08_07 00 00 6
            if (SourceData != null)
            {
                // A CompareBytes result of 0 over the first 8 bytes is treated as a match, and the
                // bytes after those 8 carry the version text.
                if (C_API.CompareBytes(SourceData, DataCenter.CMD_SendUWP_Version, 0, 8) == 0)
                {
                    try
                    {

                        // The command is echoed back through the client only when the SDK version
                        // in the registry is at least the fixed minimum. A registry value that
                        // does not parse as a version throws and is only written to the console.
                        if (new Version(C_Registry.GetKeyValue("Component\\SDK", "Version")) >= new Version(3, 2021, 414, 1))
                        {
                            C_Client.SendData(DataCenter.ComponentID, SourceData);
                            byte[] Ver = new byte[SourceData.Length - 8];
                            Array.Copy(SourceData, 8, Ver, 0, Ver.Length);
                            Version ModuleVer = Version.Parse(Encoding.UTF8.GetString(Ver));
                        }
                    }
                    catch(Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }else if (C_API.CompareBytes(SourceData, DataCenter.CMD_Receive_My_Device_Login_Chrome, 0, 8) == 0)
                {
                    try
                    {
                        // The flag is always recorded, but the navigation goes to MainUI now only
                        // when no warning dialog is open. Otherwise the page control sends it
                        // after the dialog closes.
                        DataCenter.bReceive_My_Device_Login_Chrome = true;
                        if (DataCenter.bPopupDialog == false)
                        {
                            DataCenter.Transfer_ToUI("MainUI", DataCenter.CMD_GotoMyDevice);

                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }

            }
            #endregion

            // The host never receives a reply payload from this plug-in.
            return null;
        }
        public void Transfer_ToUI(CommandHandler FeedBackHandler)
        {
            DataCenter.Transfer_ToUI = FeedBackHandler;
        }
        public void Execute_Command(EventHandler FeedBackHandler)
        {
            DataCenter.EventHandler_Command = FeedBackHandler;
        }
    }
}
