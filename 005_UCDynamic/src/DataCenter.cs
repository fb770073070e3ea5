/*
 * Holds the plug-in's shared static state. This includes what the host supplies through
 * PluginClass (component ID, platform info, callbacks), the names reported back to the host, the
 * page instance and fixed byte commands exchanged with the main UI. C_ScreenView_LU sizes windows
 * against a reference height of 2160 pixels scaled to the work area, and centres or places them.
 * CRestorePoint is a plain holder for restore point fields.
 */
using System;

using CS_CommonAPI;
using static CS_CommonAPI.C_API;
using System.Windows.Media.Animation;
using System.Security.Policy;

using System.Windows.Forms;
using static UC_Dynamic.ListViewHelper;
using System.Runtime.Versioning;

namespace UC_Dynamic
{
    public static class C_ScreenView_LU
    {
        /// <summary>
        /// Stays 1 until InitScreenDPI reads the horizontal device scale. For example, the scale is
        /// 1.5 at 144 DPI.
        /// </summary>
        internal static double ScreenDPI = 1;
        internal static double DisplayMulti = 0.798;

        public static void InitScreenDPI(System.Windows.Window In_Window)
        {
            ScreenDPI = System.Windows.PresentationSource.FromVisual(In_Window).CompositionTarget.TransformToDevice.M11;
        }

        public static System.Windows.Size TransferWindowSize(System.Windows.Window In_Window, double Width, double Height)
        {
            // Every call sets the multiplier to 0.95, overwriting the starting value of 0.798.
            DisplayMulti = 0.95;

            try
            {

                // Height follows the work area's share of 2160 pixels, and width keeps the
                // requested aspect ratio. For example, a work area 1040 high with Height 1000 and
                // Width 1600 gives a height of 1040/2160*1000*0.95 ≈ 457.4 and a width of ≈ 731.9.
                double CalculateHeight = System.Windows.SystemParameters.WorkArea.Height / 2160 * Height * DisplayMulti;
                double CalculateWidth = CalculateHeight * (Width / Height);

                // If the result is wider than the work area, both sides shrink by the same factor.
                // Width then equals the work area width and the aspect ratio is kept.
                if (CalculateWidth > System.Windows.SystemParameters.WorkArea.Width)
                {
                    double widthRatio = System.Windows.SystemParameters.WorkArea.Width / CalculateWidth;
                    CalculateWidth = CalculateWidth * widthRatio;
                    CalculateHeight = CalculateWidth / (Width / Height);
                }

                // With a null window the size is only calculated and returned.
                if (In_Window != null)
                {
                    In_Window.Width = CalculateWidth;
                    In_Window.Height = CalculateHeight;
                }

                return (new System.Windows.Size(CalculateWidth, CalculateHeight));
            }

            catch (Exception ex)
            {
                // Any exception shows its message and returns a size of 0 by 0.
                System.Windows.MessageBox.Show(ex.Message);
                return (new System.Windows.Size(0, 0));
            }
        }

        public static void TransferWindowPostion(System.Windows.Window In_Window, double In_Left = 0, double In_Top = 0)
        {
            if (In_Window != null)
            {
                In_Window.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                // Passing 0 for both arguments means "centre on the work area", so this method
                // cannot place a window exactly at 0,0. Centring uses ActualWidth and
                // ActualHeight, which are 0 until the window has been laid out.
                if (In_Left == 0 && In_Top == 0)
                {
                    if (!Double.IsNaN(In_Window.ActualWidth) && !Double.IsNaN(In_Window.ActualHeight))
                    {
                        In_Window.Left = System.Windows.SystemParameters.WorkArea.Width / 2 - In_Window.ActualWidth / 2;
                        In_Window.Top = System.Windows.SystemParameters.WorkArea.Height / 2 - In_Window.ActualHeight / 2;
                    }
                }
                else
                {
                    In_Window.Left = In_Left;
                    In_Window.Top = In_Top;
                }
            }
        }
    }

    /// <summary>
    /// DataCenter
    /// </summary>
    internal static class DataCenter
    {
        /// <summary>The UI platform types (PlatformInfo.UI_Platform) that the layouts tell apart.</summary>
        internal enum Dic_Platform : byte
        {
            Desktop = 1,
            NB = 2,
            Tablet = 3
        }

        /// <summary>
        /// 定義ComponentID儲存區，在UI main.dll的Load Component的時候，會透過index順序號入來至此處定義。
        /// </summary>
        internal static int ComponentID;


        /// <summary>        
        /// 定義SmartScenario的Struct_PlatformInfo資料區塊        
        /// </summary>
        internal static CS_CommonAPI.Struct_PlatformInfo PlatformInfo;


        /// <summary>        
        /// 定義SmartScenario的ComponentName字串資料內容        
        /// </summary>
        internal static string ComponentName = "System Restore";


        /// <summary>        
        /// 定義SmartScenario的FeatureName字串陣列資料內容        
        /// </summary>
        internal static string[] FeatureName = new string[] { "System Restore"};



        /// <summary>        
        /// 定義SmartScenario的DisplayName字串陣列資料內容        
        /// </summary>
        internal static string[] DisplayName = new string[1] { "System Restoration" };



        /// <summary>        
        /// 定義EventHandler型態變數供UI反饋訊息用        
        /// </summary>
        internal static System.EventHandler EventHandler_Command = null;

        /// <summary>
        /// Set by PluginClass.MainEntry and added to the host's grid by MapToContent.
        /// </summary>
        internal static UC_SystemRestore _systemRestore = null;

        /// <summary>        
        /// 定義CommandHandler型態變數，由主程式提供來呼叫主介面的Thread Function，通常是用於要求畫面變更的時候傳遞，這邊取名CommandHandler為Plugin端主動要求反饋時候使用
        /// </summary>
        internal static CommandHandler Transfer_ToUI = null;     

        /// <summary>        
        /// 定義Command Thread執行續判斷式        
        /// </summary>
        internal static Boolean Running = true;

        /// <summary>        
        /// 模式顯示        
        /// </summary>
        internal static byte[] CMD_SetExtremeMode = { 1, 0x01 };
        internal static byte[] CMD_SetBalancedMode = { 1, 0x02 };
        internal static byte[] CMD_SetSilentMode = { 1, 0x03 };
        internal static byte[] CMD_SetUserMode = { 1, 0x04 };
        internal static byte[] CMD_SetBatteryMode = { 1, 0x05 };
        /// <summary>        
        /// 底層決定cmd值transfer to UWP         
        /// </summary>
        internal static byte[] CMD_SendUWP_Version = { 5, 3, 0x1, 0x8, 0x7, 0, 0, 0x6 };

        /// <summary>        
        /// 接MyDevice 登入chrome        
        /// </summary>
        internal static byte[] CMD_Receive_My_Device_Login_Chrome = { 2, 0, 0, 1, 0xFF, 0xFF, 0xFF, 0x0E };
        /// <summary>
        /// PluginClass sends this to the main UI when the login notice arrives. CreateSystemRestore
        /// keeps an identical private copy.
        /// </summary>
        internal static byte[] CMD_GotoMyDevice = { 2, 0, 0, 1, 0xFF, 0xFF, 0xFF, 0x0F };
        internal static Boolean bReceive_My_Device_Login_Chrome = false;
        /// <summary>
        /// While this is true, Transfer_Command does not ask the main UI to navigate after the
        /// login notice.
        /// </summary>
        internal static Boolean bPopupDialog = false;
        /// <summary>        
        /// 與主介面交互命令        
        /// </summary>
        internal static byte[] CMD_Disable_Startup = { 2, 0, 0, 1, 0xFF, 0xFF, 0xFF, 0x16 };
        /// <summary>
        /// CMD_Disable_Startup is sent before a point is created, and its reply carries a UTF-8
        /// path. CMD_BuildRecovery_End is sent once polling ends, whatever the outcome.
        /// </summary>
        internal static byte[] CMD_BuildRecovery_End = { 2, 0, 0, 1, 0xFF, 0xFF, 0xFF, 0x17 };
    }

    /// <summary>
    /// Plain data holder with no logic. Its numeric fields are ints, unlike the string fields of
    /// CRPForList.
    /// </summary>
    public class CRestorePoint
    {
        public String Date { get; set; }
        public String Time { get; set; }
        public String Description { get; set; }
        public int EventType { get; set; }
        public int RestorePointType { get; set; }
        public int SequenceNumber { get; set; }
    }
}
