/*
 * Shows a modal warning window before restarting into the Windows recovery environment. The
 * constructor loads the language dictionary, wires the three buttons and ties the window's size
 * and position to the main window so that it covers it. Choosing yes reports the backup, restore
 * and boot-repair counts from the history file names, asks MainUI to disable startup and forwards
 * the path it returns as a registry write. It then starts a worker thread that sends the run
 * request and waits up to about 21 seconds before closing the window on the UI thread. The no and
 * close buttons only log and close.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using CS_CommonAPI;

namespace UC_Dynamic
{
    /// <summary>
    /// PELRAVELRecovery_Warn.xaml 的互動邏輯
    /// </summary>
    public partial class PELRAVELRecovery_Warn : Window
    {
        /// <summary>
        /// Holds the reply to the run request. The worker thread writes it before its polling loop
        /// reads it, and the UI thread never touches it.
        /// </summary>
        private byte[] ByteBuffer_process = null;

        /// <summary>
        /// Defaults to 1033 and is replaced, before the dictionary swap, by the registry value or
        /// by the current UI culture.
        /// </summary>
        private int OS_LCID = 1033;

        private readonly LogWriter LogToFile = LogWriter.GlobalInstance;

        public PELRAVELRecovery_Warn()
        {
            InitializeComponent();
            ChangeToSystemLanguage();
            ChangeToSelectedLayout();

            ucPELRAVELRecovery_Warn_recovery_no.Click += UcPELRAVELRecovery_Warn_recovery_no_Click;
            ucPELRAVELRecovery_Warn_recovery_yes.Click += UcPELRAVELRecovery_Warn_recovery_yes_Click;
            ucPELRAVELRecovery_Warn_recovery_close.Click += UcPELRAVELRecovery_Warn_recovery_close_Click;
            // These handlers attach to the window that is active at construction, if one is, until
            // this window closes. SingleOrDefault throws when several windows are active.
            Window win = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
            if (win != null)
            {
                win.SizeChanged += MainWindow_SizeChanged;
                win.LocationChanged += MainWindow_LocationChanged;
                this.Closed += (s, e) => { win.SizeChanged -= MainWindow_SizeChanged; win.LocationChanged -= MainWindow_LocationChanged; };
            }
            this.MouseLeftButtonDown += Window_MouseLeftButtonDown;
            LocationChanged += Window_LocationChanged;
            this.IsVisibleChanged += Window_IsVisibleChanged;
        }

        /// <summary>
        /// Pressing the left button anywhere drags the window. DragMove throws unless the left
        /// button is still down, so that exception is ignored.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            try
            {
                DragMove();
            }
            catch
            {

            }
        }

        /// <summary>
        /// When the watched window moves and this dialog is not active, the dialog snaps to the
        /// main window's top-left corner so the overlay follows it.
        /// </summary>
        private void MainWindow_LocationChanged(object sender, EventArgs e)
        {
            if (!IsActive)
            {
                Top = Application.Current.MainWindow.Top;
                Left = Application.Current.MainWindow.Left;
            }
            this.UpdateLayout();
        }

        /// <summary>
        /// Keeps the dialog exactly as large as the main window whenever the watched window is
        /// resized.
        /// </summary>
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.Width = Application.Current.MainWindow.Width;
            this.Height = Application.Current.MainWindow.Height;
            this.UpdateLayout();
        }

        void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                this.Width = Application.Current.MainWindow.Width;
                this.Height = Application.Current.MainWindow.Height;

                // Each nudge of Top or Left by one unit raises this window's LocationChanged
                // event. That handler resizes the dialog and moves the first application window
                // onto it. After the eight assignments both coordinates end at their original
                // values.
                double T = this.Top;
                this.Top = T + 1;
                this.Top = T;
                T = this.Left;
                this.Left = T + 1;
                this.Left = T;
                T = this.Top;
                this.Top = T - 1;
                this.Top = T;
                T = this.Left;
                this.Left = T - 1;
                this.Left = T;

                this.UpdateLayout();
            }
        }


        private void Window_LocationChanged(object sender, EventArgs e)
        {
            // The loop body runs only for the first entry in the application's window list, and
            // the return ends the loop after that single pass.
            foreach (Window item in Application.Current.Windows)
            {
                this.Width = Application.Current.MainWindow.Width;
                this.Height = Application.Current.MainWindow.Height;

                item.Top = this.Top;
                item.Left = this.Left;

                this.UpdateLayout();
                return;
            }
        }

        //判斷作業系統語系抓取Resource xml
        private void ChangeToSystemLanguage()
        {
            // A value of -1 or below falls back to the current UI culture; any value from 0 up is
            // used as it is.
            int iLCID = C_Registry.GetKeyIntValue(@"Component\SDK", "Run_LCID");

            if (iLCID > -1)
            {
                OS_LCID = iLCID;
            }
            else
            {
                OS_LCID = System.Globalization.CultureInfo.CurrentUICulture.LCID;
            }


            // Every merged dictionary whose source contains 1033 is reloaded from the file named
            // after the chosen ID, so a value N turns Languages/1033.xaml into Languages/N.xaml.
            // If that file fails to load, the setter throws and the catch reloads the 1033
            // dictionary instead.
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

        private void UcPELRAVELRecovery_Warn_recovery_close_Click(object sender, RoutedEventArgs e)
        {
            LogToFile.WriteLine("Btn Close click: Close the warning page of enter WinRE.");
            // Closing ends the modal ShowDialog in the page control, which then resets the popup
            // flag.
            Visibility = System.Windows.Visibility.Hidden;
            Close();


            
        }

        private void UcPELRAVELRecovery_Warn_recovery_yes_Click(object sender, RoutedEventArgs e)
        {

            LogToFile.WriteLine("Btn yes click: Enter the warning page of enter WinRE.");
            // The counts are sent to the host before any restart is requested.
            ParseLogSyncDataToSDK();
            // The buttons stay disabled for the whole request. They are enabled again only when
            // the worker finishes or the thread fails to start, and the window closes in both
            // cases.
            ucPELRAVELRecovery_Warn_recovery_no.IsEnabled = false;
            ucPELRAVELRecovery_Warn_recovery_yes.IsEnabled = false;
            ucPELRAVELRecovery_Warn_recovery_close.IsEnabled = false;

            LogToFile.WriteLine("PELRAVEL Recovery send cmd CMD_Disable_Startup to MainUI.");
            // A non-empty reply from MainUI is read as UTF-8 text and forwarded through the client
            // as a semicolon-separated request: a key path, a value name, the text, and W.
            byte[] result = DataCenter.Transfer_ToUI("MainUI", DataCenter.CMD_Disable_Startup);
            if (result.Length > 0)
            {
                try
                {
                    string packagePath = Encoding.UTF8.GetString(result);
                    LogToFile.WriteLine("Write User name package path: " + packagePath + " to Registry.");
                    C_Client.SendData(DataCenter.ComponentID, Encoding.UTF8.GetBytes("PELRAVELRecoveryRwRegistry;HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\PELRAVEL\\One Dragon Center\\Component\\PELRAVEL Recovery;UserNamePkgPath;" + packagePath + ";W"));
                }
                catch(Exception ex)
                {
                    LogToFile.WriteLine("Get and save user package path error: " + ex.Message + ".");
                }

            }

            try
            {
                LogToFile.WriteLine("Start to the new thread to enter WinRE.");

                // The run request is sent and waited on in a separate thread, so the UI thread
                // keeps processing messages while the dialog is modal.
                Thread Msgthread = new Thread(new ThreadStart(Process_Timeout));

                Msgthread.Start();
                LogToFile.WriteLine("After new thread, return and wait the result from API.");
            }
            catch (Exception ex)
            {
                // This runs only if the thread cannot be created or started. The buttons are
                // re-enabled and the window closes, the same way the worker ends.
                LogToFile.WriteLine(ex.Message + ": PELRAVEL Recovery failed to enter WinRE. Please check if there is an update file of PELRAVEL Center. If yes, please update and try it again.");

                ucPELRAVELRecovery_Warn_recovery_no.IsEnabled = true;
                ucPELRAVELRecovery_Warn_recovery_yes.IsEnabled = true;
                ucPELRAVELRecovery_Warn_recovery_close.IsEnabled = true;

                Visibility = System.Windows.Visibility.Hidden;
                Close();
            }


        }

 
        /// <summary>
        /// Sends the run request once and then waits in one-second steps. Trace: during step k the
        /// counter equals k-1, so the reply is checked only in steps 4 to 9. A non-empty reply is
        /// logged as true or false and ends the loop. An empty reply keeps looping until the
        /// counter reaches 20 in step 21. Any exception inside the loop is logged and ends it.
        /// </summary>
        private void Process_Timeout()
        {
            double sleep = 0;

            ByteBuffer_process = C_Client.SendData(DataCenter.ComponentID, Encoding.UTF8.GetBytes("RunPELRAVELRecovery"));
     
            while (true)
            {
                try
                {
                    Thread.Sleep(1000);
                    if (sleep > 2 && sleep <= 8)
                    {
                        LogToFile.WriteLine(string.Format("Thread count: {0}", sleep));
                        if (ByteBuffer_process.Length > 0)
                        {
                            LogToFile.WriteLine("ByteBuffer_process.Length > 0");
                            if (Encoding.UTF8.GetString(ByteBuffer_process) == "True")
                            {                
                                LogToFile.WriteLine("Run PELRAVEL Recovery return true."); 
                            }
                            else
                            {
                                LogToFile.WriteLine("Run PELRAVEL Recovery return false.");   
                            }
                            break;
                        }
                    }
                    if (sleep >= 20)
                    {
                        LogToFile.WriteLine(string.Format("Count: {0}, Timeout: Run PELRAVEL Recovery failed.",  sleep));
                        break;
                    }
                    sleep++;
                }
                catch (Exception ex)
                {
                    LogToFile.WriteLine(ex.Message + ": Exception, run PELRAVEL Recovery failed.");
                    break;
                }
            }
            // The controls belong to the UI thread, so re-enabling and closing go through the
            // dispatcher, and Invoke blocks the worker until that work is done.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                LogToFile.WriteLine("No matter run PELRAVEL Recovery timeout or return value, recover UI.");
                ucPELRAVELRecovery_Warn_recovery_no.IsEnabled = true;
                ucPELRAVELRecovery_Warn_recovery_yes.IsEnabled = true;
                ucPELRAVELRecovery_Warn_recovery_close.IsEnabled = true;

       
                Visibility = System.Windows.Visibility.Hidden;
                Close();
            }));
        }

        /// <summary>
        /// Counts history from file names only, never from file contents. Each full path, folder
        /// included, is lower-cased and tested for backup, then restore, then bootrepair, and
        /// within that for pass before fail. So backup_pass_1.txt counts as a backup pass,
        /// restore_fail.txt counts as a restore fail, and a name with neither pass nor fail is not
        /// counted. A missing folder sends nothing, and any exception is ignored.
        /// </summary>
        void ParseLogSyncDataToSDK()
        {
            try
            {
                int Backup_Pass_Count = 0;
                int Backup_Fail_Count = 0;

                int Restore_Pass_Count = 0;
                int Restore_Fail_Count = 0;

                int BootRepair_Pass_Count = 0;
                int BootRepair_Fail_Count = 0;

                string strLog = "";
                strLog = strLog.ToLower();//避免使用ignoreCase



                string LogFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\PELRAVEL\One Dragon Center\History\Recovery";
                if (Directory.Exists(LogFilePath))
                {
                    foreach (string fileitem in Directory.GetFiles(LogFilePath, "*.txt", SearchOption.TopDirectoryOnly))
                    {
                        strLog = fileitem.ToLower();
                        if (strLog.Contains("backup"))
                        {
                            if (strLog.Contains("pass"))
                            {
                                Backup_Pass_Count++;
                            }
                            else if (strLog.Contains("fail"))
                            {
                                Backup_Fail_Count++;
                            }
                        }
                        else if (strLog.Contains("restore"))
                        {
                            if (strLog.Contains("pass"))
                            {
                                Restore_Pass_Count++;
                            }
                            else if (strLog.Contains("fail"))
                            {
                                Restore_Fail_Count++;
                            }
                        }
                        else if(strLog.Contains("bootrepair"))
                        {
                            if (strLog.Contains("pass"))
                            {
                                BootRepair_Pass_Count++;
                            }
                            else if (strLog.Contains("fail"))
                            {
                                BootRepair_Fail_Count++;
                            }
                        }
                    }


                    // The message is a fixed tag followed by six semicolon-separated counts:
                    // backup pass, backup fail, restore pass, restore fail, boot-repair pass and
                    // boot-repair fail.
                    string str_Output_Recovery = "PELRAVELRecovery;" + Convert.ToString(Backup_Pass_Count) + ";" + Convert.ToString(Backup_Fail_Count) + ";" + Convert.ToString(Restore_Pass_Count) + ";" + Convert.ToString(Restore_Fail_Count)
                        + ";" + Convert.ToString(BootRepair_Pass_Count) + ";" + Convert.ToString(BootRepair_Fail_Count);

                    if (DataCenter.Running) C_Client.SendData(DataCenter.ComponentID, Encoding.UTF8.GetBytes(str_Output_Recovery));

                }
            }
            catch
            {

            }
        }

        


        private void UcPELRAVELRecovery_Warn_recovery_no_Click(object sender, RoutedEventArgs e)
        {
            LogToFile.WriteLine("Btn no click: Cancel the warning page of enter WinRE.");
            Visibility = System.Windows.Visibility.Hidden;
            Close();
        }
    }
}
