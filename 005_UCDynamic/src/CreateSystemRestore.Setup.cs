/*
 * Setup helpers and fields for the create-restore-point dialog, shared with its polling code.
 * ChangeToSystemLanguage swaps the window's merged resource dictionaries to the user's language,
 * so it must run before any text resource is looked up. ChangeToSelectedLayout branches on the
 * host platform, and GetSdkVersion splits the registry SDK version into four integers.
 * ByteBuffer_SystemRestore, double_Percent and bShowSuccess are written on the background polling
 * thread and read when the result is handled.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace UC_Dynamic
{
    /// <summary>
    /// CreateSystemRestore.xaml 的互動邏輯
    /// </summary>
    public partial class CreateSystemRestore : Window
    {
        /// <summary>
        /// Holds the latest reply from the service. The create command and each poll overwrite it.
        /// </summary>
        private byte[] ByteBuffer_SystemRestore = null;
        private Success _wnd_BR_Success = null;
        /// <summary>
        /// Fake progress from 0 to 100, raised by one each second in Process_ProgressBar. Reaching
        /// 100 starts the result polling.
        /// </summary>
        private double double_Percent = 0.0;
        public bool valClickClose = false;
        /// <summary>
        /// valClickClose is set only by the Close button. bShowSuccess becomes true only after the
        /// service answers "true".
        /// </summary>
        public bool bShowSuccess = false;
        byte[] CMD_GotoMyDevice = { 0x02, 0x00, 0x00, 0x01, 0xFF, 0xFF, 0xFF, 0x0F };

        private void ChangeToSelectedLayout()
        {
            try
            {
                switch (DataCenter.PlatformInfo.UI_Platform)
                {
                    case (Int32)CS_CommonAPI.Enum_Platform.ONEG2:
                        break;
                    case (Int32)CS_CommonAPI.Enum_Platform.X5ACR:
                        break;
                    case (Int32)CS_CommonAPI.Enum_Platform.SKIKER:
                        break;
                    default:
                        break;
                }
            }

            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        private int[] GetSdkVersion()
        {
            // Any part that is not parsed stays 0. For example, "3.2021.414.1" gives
            // {3,2021,414,1} and "3.x.1.1" gives {3,0,1,1}. An empty value, or one that does not
            // have exactly four parts, gives all zeros.
            int[] num = new int[4];

            try
            {
                string sdkVersion = CS_CommonAPI.C_Registry.GetKeyValue("Component\\SDK", "Version");
                if (!String.IsNullOrWhiteSpace(sdkVersion))
                {
                    string[] arr = sdkVersion.Split('.');
                    if (arr.Length == 4)
                    {
                        for (int i = 0; i < num.Length; i++)
                        {
                            if (!int.TryParse(arr[i], out num[i]))
                            {
                                num[i] = 0;
                            }
                        }
                    }
                }
            }

            catch (Exception ex) { Console.WriteLine(ex.Message); }

            return num;
        }

        /// <summary>
        /// UI路徑後贅加UI語系LCID。
        /// </summary>
        private int OS_LCID = 1033;

        private void ChangeToSystemLanguage()
        {
            int LCID = CS_CommonAPI.C_Registry.GetKeyIntValue("Component\\SDK", "Run_LCID");

            // A negative registry value falls back to the LCID of the current UI culture.
            if (LCID > -1)
            {
                this.OS_LCID = LCID;
            }

            else
            {
                this.OS_LCID = System.Globalization.CultureInfo.CurrentUICulture.LCID;
            }

            foreach (ResourceDictionary rd in this.Resources.MergedDictionaries)
            {
                try
                {
                    if (rd.Source.IsAbsoluteUri == true)
                    {
                        // Replaces "1033" in the dictionary URI with the chosen LCID. For example,
                        // Languages\1033.xaml becomes Languages\1041.xaml for LCID 1041.
                        if (rd.Source.AbsoluteUri.Contains("1033"))
                        {
                            rd.Source = new Uri((rd.Source.AbsoluteUri).Replace("1033", this.OS_LCID.ToString()));
                        }
                    }

                    else
                    {
                        // Relative sources are rebuilt from their original string instead of the
                        // absolute URI.
                        if (rd.Source.OriginalString.Contains("1033"))
                        {
                            rd.Source = new Uri((rd.Source.OriginalString).Replace("1033", this.OS_LCID.ToString()), UriKind.Relative);
                        }
                    }
                }

                catch
                {
                    // If building or loading the new source throws, for example because no file
                    // exists for that LCID, the 1033 dictionary is loaded back so resource keys
                    // still resolve.
                    rd.Source = new Uri(@"Languages\1033.xaml", UriKind.Relative);
                }
            }
        }

        #region "Log"

        /// <summary>
        /// The same process-wide writer used everywhere in the plug-in.
        /// </summary>
        private readonly LogWriter LogToFile = LogWriter.GlobalInstance;

        #endregion

    }
}
