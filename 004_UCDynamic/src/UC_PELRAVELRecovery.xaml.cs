/*
 * Acts as the page control that the host places in its grid. Construction loads the language
 * dictionary, wires the recovery button and sends an initial notice through the client, and
 * loading the control sends another notice. The button opens the warning window modally over the
 * main window. DataCenter.bPopupDialog is set for the dialog's lifetime, so a navigation command
 * that arrives meanwhile is held in DataCenter and sent from here once the dialog closes.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using CS_CommonAPI;
using System.Linq;

namespace UC_Dynamic
{
    /// <summary>
    /// UC_PELRAVELRecovery.xaml 的互動邏輯
    /// </summary>
    public partial class UC_PELRAVELRecovery : UserControl
    {
        private PELRAVELRecovery_Warn _wnd_Warning;
        private int OS_LCID = 1033;
        private byte[] CMD_UPDATE_UI_SHOW = { 0x05, 0x03, 0x01, 0x08, 0x07, 0x01, 0x00, 0x01 };
        private byte[] CMD_UPDATE_UI_HIDE = { 0x05, 0x03, 0x01, 0x08, 0x07, 0x01, 0x00, 0x02 };
        private byte[] CMD_UPDATE_UI_SHOW_NoUnit = { 0x05, 0x03, 0x01, 0x08, 0x07, 0x01, 0x00, 0x05 };//從Cmd 2E0001FF_FFFFFF1F  改為05_03_01_08_07_01_00 05

        /// <summary>
        /// A separate array holding the same bytes as DataCenter.CMD_GotoMyDevice.
        /// </summary>
        private byte[] CMD_GotoMyDevice = { 0x02, 0x00, 0x00, 0x01, 0xFF, 0xFF, 0xFF, 0x0F };
        private readonly LogWriter LogToFile = LogWriter.GlobalInstance;

        public UC_PELRAVELRecovery()
        {
            InitializeComponent();
            //1.設定多國語言
            ChangeToSystemLanguage();
            //2.設定多板系列
            ChangeToSelectedLayout();

            btn_recovery.Click += Btn_recovery_Click;


            try
            {

                // A failed send is only logged, and construction continues.
                C_Client.SendData(DataCenter.ComponentID, Encoding.UTF8.GetBytes("RunPELRAVELRecoveryInitial"));
                LogToFile.WriteLine("RunPELRAVELRecoveryInitial.");

            }
            catch(Exception ex)
            {
                LogToFile.WriteLine("RunPELRAVELRecoveryInitial fail: " + ex.Message);
            }

        }

        private void Btn_recovery_Click(object sender, RoutedEventArgs e)
        {
            LogToFile.WriteLine("Btn_recovery_Click"); 

            int count = 0;

            // The click already runs on the UI thread, so Invoke runs the body at once, and
            // ShowDialog blocks this handler until the warning window closes.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                do {
                    _wnd_Warning = new PELRAVELRecovery_Warn();
                    count++;
                }
                while (_wnd_Warning == null && count != 50);
                // Set just before the dialog is shown so that PluginClass holds back navigation.
                // It is reset after ShowDialog returns, whichever button closed the window.
                DataCenter.bPopupDialog = true;
                // Owning the dialog by the active window keeps it above that window and ties the
                // two together in the taskbar.
                _wnd_Warning.Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);

                // Matching the main window's size and position makes the dialog cover it exactly
                // from the start, and the dialog's own handlers keep it there afterwards.
                _wnd_Warning.Width = Application.Current.MainWindow.Width;
                _wnd_Warning.Height = Application.Current.MainWindow.Height;

                _wnd_Warning.Top = Application.Current.MainWindow.Top;
                _wnd_Warning.Left = Application.Current.MainWindow.Left;

                _wnd_Warning.ShowDialog();
                DataCenter.bPopupDialog = false;
                try
                {
                    if (DataCenter.bReceive_My_Device_Login_Chrome == true)
                    {
                        // The flag is cleared before sending, so the navigation held back during
                        // the dialog goes out only once.
                        DataCenter.bReceive_My_Device_Login_Chrome = false;
                        DataCenter.Transfer_ToUI("MainUI", CMD_GotoMyDevice);

                    }
                }
                catch
                {

                }

            }
            ));
        }

        private void ChangeToSelectedLayout()
        {
            try
            {
                switch (DataCenter.PlatformInfo.UI_Platform)
                {
                    default:
                        break;
                    case 2:
                        break;
                    case 3:
                        break;
                    case 4:
                        break;
                    case 5:
                        break;
                    case 6:
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        private void ChangeToSystemLanguage()
        {
            int iLCID = C_Registry.GetKeyIntValue(@"Component\SDK", "Run_LCID");

            try
            {
                // The ID actually used comes from PlatformInfo, and a negative value falls back to
                // the current UI culture. An ID of 0 makes Languages/0.xaml be tried, and if that
                // fails to load, the catch below returns to 1033.
                iLCID = (int)DataCenter.PlatformInfo.OS_LCID;

                if (iLCID > -1)
                {
                    OS_LCID = iLCID;
                }
                else
                {
                    OS_LCID = System.Globalization.CultureInfo.CurrentUICulture.LCID;
                }
            }
            catch
            {

            }


            foreach (var resourceDics in Resources.MergedDictionaries)
            {
                try
                {
                    if (resourceDics.Source.IsAbsoluteUri == true)
                    {

                        if (resourceDics.Source.AbsoluteUri.Contains("1033"))
                        {
                            resourceDics.Source = new Uri((resourceDics.Source.AbsoluteUri).Replace("1033", OS_LCID.ToString()));
                        }
                    }
                    else
                    {
                        if (resourceDics.Source.OriginalString.Contains("1033"))
                        {
                            resourceDics.Source = new Uri(resourceDics.Source.OriginalString.Replace("1033", OS_LCID.ToString()), UriKind.Relative);
                        }
                    }
                }
                catch
                {
                    resourceDics.Source = new Uri(@"Languages\1033.xaml", UriKind.Relative);

                }
            }

            // For this ID, the title from the dictionary just loaded replaces
            // DataCenter.DisplayName, so the host's next DisplayName call returns the localized
            // title. FindResource throws if the key is missing, and nothing here catches it.
            switch (DataCenter.PlatformInfo.OS_LCID)
            {
                default: break;
                case 0x804: //PRC
                    String Title = (String)FindResource("ucPELRAVELRecovery_TitleString");
                    DataCenter.DisplayName = new String[] { Title };
                    break;
            }

            


        }

        private void UC_PELRAVEL_Recovery_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Loaded can fire again each time the control is re-added to a visual tree, so the
                // host can receive this notice more than once.
                if (DataCenter.Running) C_Client.SendData(DataCenter.ComponentID, Encoding.UTF8.GetBytes("UC_Loaded"));
            }
            catch
            {

            }
        }
    }
}
