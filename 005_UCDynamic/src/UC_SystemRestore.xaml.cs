/*
 * Drives the restore-point panel: every action is a synchronous C_Client.SendData request carrying
 * a semicolon-separated text command tagged with DataCenter.ComponentID, and the reply bytes land
 * in ByteBuffer_SystemRestore. On load the control reports itself to the service, scans the points
 * and reads the protection setting. A scan decodes a JSON list of CRestorePoint, reverses it and
 * mirrors it into display rows, so a ListView index selects the same record in ListCRestorePoint.
 * Delete, restore and create open modal windows placed over the main window and raise
 * DataCenter.bPopupDialog while they are open. When a window closes, the panel either rescans or
 * scrolls back to the selection.
 */
using CS_CommonAPI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace UC_Dynamic
{
    public partial class UC_SystemRestore : UserControl
    {
        /// <summary>
        /// Localizes and wires the control. InitializeComponent must run first, because
        /// ChangeToSystemLanguage rewrites the merged dictionary and the handlers below need the
        /// named elements. The row buttons and Loaded are wired from XAML instead.
        /// </summary>
        public UC_SystemRestore()
        {
            InitializeComponent();
            ChangeToSystemLanguage();
            ChangeToSelectedLayout();

            btn_createRestorePoint.Click += Btn_createRestorePoint_Click;
            btn_scan.Click += Btn_scan_Click;
            ckb_SwitchSystemProtection.Checked += Ckb_SwitchSystemProtection_Checked;
            ckb_SwitchSystemProtection.Unchecked += Ckb_SwitchSystemProtection_Unchecked;
            btn_openWindowsSetting.Click += OpenWindowsSetting_sr_Btn;

            // LogToFile is an instance field initializer, so it already exists when the
            // constructor body runs.
            LogToFile.WriteLine("System Restore end to initialize.");
        }
        
        /// <summary>
        /// Raw reply of the most recent service request; every command overwrites it, so read it
        /// right after the call that filled it.
        /// </summary>
        private byte[] ByteBuffer_SystemRestore;
        private Success _wnd_BR_SuccessM;
        /// <summary>
        /// The modal windows are kept in fields so their result flags (bShowSuccess, valClickClose)
        /// can be read after ShowDialog returns.
        /// </summary>
        private CreateSystemRestore _wnd_CreateSystemRestore;
        private SRP_Delete _wnd_SRPDelete;
        private SRP_Restore _wnd_SRPRestore;
        private bool find_restore = false;
        private double double_Percent;

        /// <summary>
        /// Asks for confirmation, then sends the disable command with argument 0 and hides the
        /// create button; Cancel re-checks the box. WPF raises this whenever IsChecked becomes
        /// false, including when code sets it.
        /// </summary>
        private void Ckb_SwitchSystemProtection_Unchecked(object sender, RoutedEventArgs e)
        {
            string sMsg = "Are you sure to disable System Restore protection?";
            try
            {
                sMsg = (string)FindResource("ucSystemRestore_rs_close_sp_warning");
            }
            catch { }

            if (System.Windows.Forms.MessageBox.Show(sMsg, "Confirm Message", System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.OK)
            {
                ckb_SwitchSystemProtection.IsChecked = true;
                return;
            }

            ByteBuffer_SystemRestore = C_Client.SendData(DataCenter.ComponentID, Encoding.UTF8.GetBytes("SystemRestore;restoreDriveoOpen;0; "));
            btn_createRestorePoint.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Sends argument 1 to turn protection on and shows the create button. This also fires when
        /// UC_System_Restore_Loaded sets IsChecked, so the enable command is sent again on every
        /// load where the service reports "1".
        /// </summary>
        private void Ckb_SwitchSystemProtection_Checked(object sender, RoutedEventArgs e)
        {
            ByteBuffer_SystemRestore = C_Client.SendData(DataCenter.ComponentID, Encoding.UTF8.GetBytes("SystemRestore;restoreDriveoOpen;1; "));
            btn_createRestorePoint.Visibility = Visibility.Visible;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr SetFocus(IntPtr hWnd);

        /// <summary>
        /// Win32 imports used by Thread_openWS; FindWindow is bound with CharSet.Unicode, so the
        /// title string marshals as UTF-16.
        /// </summary>
        [DllImport("USER32.DLL")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("USER32.DLL", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Asks the service to open the Windows restore settings, then starts a separate thread to
        /// bring that window forward, so the UI thread never waits on the polling.
        /// </summary>
        private void OpenWindowsSetting_sr_Btn(object sender, RoutedEventArgs e)
        {
            ByteBuffer_SystemRestore = null;
            ByteBuffer_SystemRestore = C_Client.SendData(DataCenter.ComponentID, Encoding.UTF8.GetBytes("SystemRestore;openWindowsDefaultRestore;1; "));

            Thread td = new Thread(new ThreadStart(Thread_openWS));
            td.Start();
        }

        /// <summary>
        /// Polls for a top-level window titled exactly "System Properties" and brings it to the
        /// foreground. It touches no WPF objects, so it can run off the UI thread.
        /// </summary>
        private void Thread_openWS()
        {
            IntPtr hWnd = IntPtr.Zero;
            int int_sleep = 0;

            while (true)
            {
                hWnd = FindWindow(null, "System Properties");

                // The pause follows every lookup, including a successful one, so a found window is
                // raised 200 ms after it was detected.
                Thread.Sleep(200);
                if (hWnd != IntPtr.Zero)
                {
                    SetForegroundWindow(hWnd);
                    break;
                }

                // Gives up after 11 misses: int_sleep counts from 0 to 10, so the loop sleeps 11
                // times, about 2.2 s, before it breaks.
                if (int_sleep == 10)
                {
                    int_sleep = 0;
                    break;
                }
                int_sleep++;
            }
        }

        /// <summary>
        /// Picks a language ID and swaps the 1033 string dictionary for that language's file; for
        /// example, OS_LCID 2052 turns Languages/1033.xaml into Languages/2052.xaml.
        /// </summary>
        private void ChangeToSystemLanguage()
        {
            int int_LCID = C_Registry.GetKeyIntValue(@"Component\SDK", "Run_LCID");
            try
            {
                // PlatformInfo.OS_LCID takes precedence over the registry value. A negative value
                // falls back to the current UI culture, and an exception leaves OS_LCID at its
                // default of 1033.
                int_LCID = (int)DataCenter.PlatformInfo.OS_LCID;

                if (int_LCID > -1)
                {
                    OS_LCID = int_LCID;
                }
                else
                {
                    OS_LCID = System.Globalization.CultureInfo.CurrentUICulture.LCID;
                }
            }
            catch
            {                
            }

            // Only sources that contain "1033" are rewritten; absolute URIs are edited through
            // AbsoluteUri and relative ones through OriginalString.
            foreach (ResourceDictionary dictionary in this.Resources.MergedDictionaries)
            {
                try
                {
                    if (dictionary.Source.IsAbsoluteUri)
                    {
                        if (dictionary.Source.AbsoluteUri.Contains("1033"))
                        {
                            dictionary.Source = new Uri(dictionary.Source.AbsoluteUri.Replace("1033", OS_LCID.ToString()));
                        }
                    }
                    else if (dictionary.Source.OriginalString.Contains("1033"))
                    {
                        dictionary.Source = new Uri(dictionary.Source.OriginalString.Replace("1033", OS_LCID.ToString()), UriKind.Relative);
                    }
                }
                catch
                {
                    // If building the URI or loading the new dictionary throws, the 1033
                    // dictionary is set back, so resource lookups still resolve.
                    dictionary.Source = new Uri("Languages\\1033.xaml", UriKind.Relative);
                }
            }
            // For 2052 the localized title is also published as DataCenter.DisplayName. This reads
            // PlatformInfo directly rather than OS_LCID, and it runs after the dictionary swap so
            // FindResource returns the swapped text.
            switch (DataCenter.PlatformInfo.OS_LCID)
            {
                case 2052:
                    {
                        string title = (string)FindResource("ucSystemRestore_TitleString");
                        DataCenter.DisplayName = new string[] { title };                        
                        break;
                    }
            }
        }

        /// <summary>
        /// Every UI_Platform value keeps the layout defined in XAML; an exception from reading
        /// PlatformInfo is only written to the console.
        /// </summary>
        private void ChangeToSelectedLayout()
        {
            try
            {
                switch (DataCenter.PlatformInfo.UI_Platform)
                {
                    case 1:
                        break;
                    case 2:
                        break;
                    case 3:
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

        /// <summary>
        /// Parses the registry version "a.b.c.d" into four ints. Any other number of parts, an
        /// empty value or an exception yields all zeros, and a part that is not an integer becomes
        /// 0; for example, "1.2.x.4" gives [1,2,0,4].
        /// </summary>
        private int[] GetSdkVersion()
        {
            int[] int_sdkVersion = new int[4];

            try
            {
                var sdkRegValue = C_Registry.GetKeyValue(@"Component\SDK", "Version");
                if (!String.IsNullOrWhiteSpace(sdkRegValue))
                {
                    string[] version = sdkRegValue.Split('.');
                    if (version.Length == 4)
                    {
                        for (int i = 0; i < int_sdkVersion.Length; i++)
                        {
                            if (!int.TryParse(version[i], out int_sdkVersion[i]))
                            {
                                int_sdkVersion[i] = 0;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return int_sdkVersion;
        }

        /// <summary>
        /// Handles a click after IsChecked has already toggled. Turning protection off first asks
        /// for confirmation in a Windows Forms OK/Cancel box.
        /// </summary>
        private void Ckb_SwitchSystemProtection_Click(object sender, RoutedEventArgs e)
        {
            if (ckb_SwitchSystemProtection.IsChecked == true)
            {
                System.Windows.MessageBox.Show("checked!");
                ByteBuffer_SystemRestore = C_Client.SendData(DataCenter.ComponentID, Encoding.UTF8.GetBytes("SystemRestore;restoreDriveoOpen;1; "));
                btn_createRestorePoint.Visibility = Visibility.Visible;
            }
            else
            {
                System.Windows.MessageBox.Show("unchecked!");

                string sMsg = "Are you sure to disable System Restore protection?";
                try
                {
                    sMsg = (string)FindResource("ucSystemRestore_rs_close_sp_warning");
                }
                catch { }

                // Cancel re-checks the box and returns before the disable command is sent.
                if (System.Windows.Forms.MessageBox.Show(sMsg, "Confirm Message", System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.OK)
                {
                    ckb_SwitchSystemProtection.IsChecked = true;
                    return;
                }

                ByteBuffer_SystemRestore = C_Client.SendData(DataCenter.ComponentID, Encoding.UTF8.GetBytes("SystemRestore;restoreDriveoOpen;0; "));
                btn_createRestorePoint.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Display rows bound to the ListView, rebuilt as a new collection on every scan.
        /// </summary>
        public ObservableCollection<CRPForList> CrpForList { get; set; }
        /// <summary>
        /// Full records from the last scan, kept in the same order as CrpForList, so the ListView
        /// SelectedIndex indexes this list directly to get a SequenceNumber.
        /// </summary>
        public List<CRestorePoint> ListCRestorePoint = new List<CRestorePoint>();
        
        /// <summary>
        /// Reloads the list: it requests scan with argument -1, deserializes the JSON reply into
        /// CRestorePoint records and rebuilds the display rows. It is also called with null
        /// arguments after dialogs and on load, so it must not use sender or e.
        /// </summary>
        private void Btn_scan_Click(object sender, RoutedEventArgs e)
        {
            if (ucSystemRestore_listview.Items.Count > 0)
            {
                // ItemsSource is cleared before Items.Clear because WPF throws when Items is
                // modified while an ItemsSource is bound.
                ucSystemRestore_listview.ItemsSource = null;
                ucSystemRestore_listview.Items.Clear();
            }

            ByteBuffer_SystemRestore = null; 
            
            ByteBuffer_SystemRestore = C_Client.SendData(DataCenter.ComponentID, Encoding.UTF8.GetBytes("SystemRestore;scan;-1; "));
            string scanJson = Encoding.UTF8.GetString(ByteBuffer_SystemRestore);
            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(scanJson)))
                {
                    ListCRestorePoint = (List<CRestorePoint>)new DataContractJsonSerializer(typeof(List<CRestorePoint>)).ReadObject(stream);
                }

                // The reply order is reversed before display. For example, records with sequence
                // numbers 5, 6 and 7 show as 7, 6, 5, and row 0 then maps to sequence 7.
                if (ListCRestorePoint.Count > 1)
                {
                    ListCRestorePoint.Reverse();
                }

                // DataContext and ItemsSource both point to this fresh collection.
                CrpForList = new ObservableCollection<CRPForList>();
                ucSystemRestore_listview.DataContext = CrpForList;

                foreach (var item in ListCRestorePoint)
                {
                    // The service's integer type is cast to RestoreTypeEnum and shown through its
                    // Description text.
                    RestoreTypeEnum state = (RestoreTypeEnum)item.RestorePointType;
                    CrpForList.Add(new CRPForList()
                    {
                        Date = item.Date,
                        Time = item.Time,
                        Description = item.Description,
                        RestorePointType = GetDescription(state)
                    });
                }

                ucSystemRestore_listview.ItemsSource = CrpForList;
                // Marks every item as onscreen for UI Automation; called from the UI thread,
                // Invoke runs the delegate at once.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ListViewHelper.SetListViewItemAutomationProperties(ucSystemRestore_listview, AutomationProperties.IsOffscreenBehaviorProperty, IsOffscreenBehavior.Onscreen);
                });
            }
            catch (Exception ex)
            {
                // A reply that is not a valid JSON list is only logged, and the list stays empty
                // after the clearing above.
                LogToFile.WriteLine("Scan SR: " + ex.Message);
            }
        }

        

        /// <summary>
        /// Maps the numeric RestorePointType from the scan reply to display text; a number with no
        /// member, such as 5, falls to "Unknow" in GetDescription.
        /// </summary>
        public enum RestoreTypeEnum
        {
            [Description("Application Install")]
            APPLICATION_INSTALL = 0,
            [Description("Application Uninstall")]
            APPLICATION_UNINSTALL = 1,
            [Description("Restore")]
            RESTORE = 6,
            [Description("CheckPoint")]
            CHECKPOINT = 7,
            [Description("Device Driver Install")]
            DEVICE_DRIVER_INSTALL = 10,
            [Description("FirstRun")]
            FIRSTRUN = 11,
            [Description("Modify Setting")]
            MODIFY_SETTINGS = 12,
            [Description("Backup Recovery")]
            BACKUP_RECOVERY = 14,
            [Description("Backup")]
            BACKUP = 15,
            [Description("Manual")]
            MANUAL_CHECKPOINT = 16,
            [Description("Windows Update")]
            WINDOWS_UPDATE = 17,
            [Description("Critical Update")]
            CRITICAL_UPDATE = 18
        }

        /// <summary>
        /// Rolls back to the selected point directly, with no confirmation window, by sending its
        /// SequenceNumber. Only the exact reply "true" produces a message; any other reply, or an
        /// exception, is silent.
        /// </summary>
        private void Btn_restore_Click(object sender, RoutedEventArgs e)
        {
            if (ucSystemRestore_listview.SelectedIndex == -1)
            {
                try
                {
                    System.Windows.MessageBox.Show((string)FindResource("ucSystemRestore_rs_selected_delete"));
                }
                catch
                {
                    System.Windows.MessageBox.Show("Please choose one system restore point that you want to delete!");
                }
                return;
            }

            int loc = ucSystemRestore_listview.SelectedIndex;
            if (ListCRestorePoint.Count < 0)
            {
                return;
            }

            string strSN = "";

            ByteBuffer_SystemRestore = null;
            try
            {
                strSN = ListCRestorePoint[loc].SequenceNumber.ToString();
                ByteBuffer_SystemRestore = C_Client.SendData(DataCenter.ComponentID, Encoding.UTF8.GetBytes("SystemRestore;restore;" + strSN + "; "));
                string resValue = Encoding.UTF8.GetString(ByteBuffer_SystemRestore);
                if (resValue == "true")
                {
                    try
                    {
                        System.Windows.MessageBox.Show((string)FindResource("ucSystemRestore_rs_create_rp_success"));
                    }
                    catch
                    {
                        System.Windows.MessageBox.Show("Set system restore point success!!!");
                    }
                }
            }
            catch
            {
                try
                {
                    System.Windows.MessageBox.Show((string)FindResource("ucSystemRestore_rs_system_restore_failed"));
                }
                catch
                {
                    System.Windows.MessageBox.Show("Failed to restore the System Restore point.");
                }
            }
        }

        /// <summary>
        /// Shared log writer; as a field initializer it is set before the constructor body runs.
        /// </summary>
        readonly LogWriter LogToFile = LogWriter.GlobalInstance;
        /// <summary>
        /// Runs the create dialog and shows Success when it reports success. It then handles a
        /// pending device request and either rescans or restores the scroll position.
        /// </summary>
        private void Btn_createRestorePoint_Click(object sender, RoutedEventArgs e)
        {
            DataCenter.bPopupDialog = true;
            LogToFile.WriteLine("Create system restore point button click.");
            _wnd_CreateSystemRestore = new CreateSystemRestore();
            // The owner is the active window, and the size and position copy the main window so
            // the dialog covers it; the same placement is repeated for every dialog here.
            _wnd_CreateSystemRestore.Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);

            _wnd_CreateSystemRestore.Width = Application.Current.MainWindow.Width;
            _wnd_CreateSystemRestore.Height = Application.Current.MainWindow.Height;
            _wnd_CreateSystemRestore.Top = Application.Current.MainWindow.Top;
            _wnd_CreateSystemRestore.Left = Application.Current.MainWindow.Left;

            LogToFile.WriteLine("Create system restore point ShowDialog().");
            _wnd_CreateSystemRestore.ShowDialog();
            try
            {
                // Focus goes back to the main window after the modal closes; a failure here is
                // only logged.
                Application.Current.MainWindow.Activate();
            }
            catch (Exception ex)
            {
                LogToFile.WriteLine(ex.Message);
            }

            // bShowSuccess is read after ShowDialog returns. If the Success window cannot be
            // shown, a plain message box reports the result instead.
            if (_wnd_CreateSystemRestore.bShowSuccess)
            {
                try
                {
                    _wnd_BR_SuccessM = new Success("create");
                    _wnd_BR_SuccessM.Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);

                    _wnd_BR_SuccessM.Width = Application.Current.MainWindow.Width;
                    _wnd_BR_SuccessM.Height = Application.Current.MainWindow.Height;
                    _wnd_BR_SuccessM.Top = Application.Current.MainWindow.Top;
                    _wnd_BR_SuccessM.Left = Application.Current.MainWindow.Left;

                    LogToFile.WriteLine("Show Success window!!!");
                    _wnd_BR_SuccessM.ShowDialog();
                    LogToFile.WriteLine("end to Show Success window!!!");
                }
                catch (Exception ex)
                {
                    LogToFile.WriteLine(ex.Message);
                    System.Windows.MessageBox.Show("Success to create the System Restore point.");
                }
            }
            // The popup flag is cleared before the pending bReceive_My_Device_Login_Chrome request
            // is handled, so that request is handled with no dialog marked open.
            DataCenter.bPopupDialog = false;

            try
            {
                // The flag is cleared before sending, so CMD_GotoMyDevice goes to MainUI once per
                // request.
                if (DataCenter.bReceive_My_Device_Login_Chrome)
                {
                    DataCenter.bReceive_My_Device_Login_Chrome = false;
                    DataCenter.Transfer_ToUI("MainUI", CMD_GotoMyDevice);
                }
            }
            catch
            {
            }

            // When valClickClose is true, the current list stays and the view only scrolls back to
            // the selection; otherwise the list is rescanned to pick up the new point.
            if (_wnd_CreateSystemRestore.valClickClose)
            {
                if (ucSystemRestore_listview.SelectedIndex == -1)
                {
                    LogToFile.WriteLine("SelectedIndex is -1");
                    return;
                }

                try
                {
                    ucSystemRestore_listview.ScrollIntoView(ucSystemRestore_listview.SelectedItem);
                    LogToFile.WriteLine("ScrollIntoView to SelectedItem");
                }
                catch (Exception ex)
                {
                    LogToFile.WriteLine("ScrollIntoView exception: " + ex.Message);
                }
            }
            else
            {
                LogToFile.WriteLine("Btn_scan_Click");
                Btn_scan_Click(null, null);
            }
        }

        /// <summary>
        /// Runs each time the control is loaded: it tells the service the control is up, rescans,
        /// and reads the protection setting.
        /// </summary>
        private void UC_System_Restore_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DataCenter.Running == true)
                {
                    C_Client.SendData(DataCenter.ComponentID, Encoding.UTF8.GetBytes("UC_Loaded"));
                }
            }
            catch { }

            // The selection is reset before the scan so no old index points into the rebuilt list.
            ucSystemRestore_listview.SelectedIndex = -1;
            Btn_scan_Click(null, null);

            ByteBuffer_SystemRestore = null;
            // Reads RPSessionInterval under the SystemRestore registry key through the service,
            // with R as the final field; the reply is the value as text.
            ByteBuffer_SystemRestore = C_Client.SendData(DataCenter.ComponentID, Encoding.UTF8.GetBytes(@"SystemRestoreRwRegistry;HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore;RPSessionInterval; ;R"));
            if (ByteBuffer_SystemRestore.Length != 0)
            {
                try
                {
                    string rpSessionInterval = Encoding.UTF8.GetString(ByteBuffer_SystemRestore);
                    // Only "1" checks the box, and setting IsChecked raises Checked, which sends
                    // the enable command and shows the create button. Any other value leaves the
                    // box as it was.
                    if (rpSessionInterval == "1")
                    {
                        ckb_SwitchSystemProtection.IsChecked = true;
                        btn_createRestorePoint.IsEnabled = true;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Opens SRP_Delete for the selected point, passing its SequenceNumber as a string. The
        /// window's valClickClose then decides whether the list is rescanned.
        /// </summary>
        private void Btn_deleteRS_Click(object sender, RoutedEventArgs e)//System restore point list item
        {
            string strSN = "";

            if (ucSystemRestore_listview.SelectedIndex == -1)
            {
                try
                {
                    System.Windows.MessageBox.Show((string)FindResource("ucSystemRestore_rs_selected_delete"));
                }
                catch
                {
                    System.Windows.MessageBox.Show("Please choose one system restore point that you want to delete!");
                }
                return;
            }

            try
            {
                // Keeps the selected row visible behind the dialog; a scrolling failure is
                // ignored.
                ucSystemRestore_listview.ScrollIntoView(ucSystemRestore_listview.SelectedItem);
            }
            catch { }

            int loc = ucSystemRestore_listview.SelectedIndex;
            if (ListCRestorePoint.Count < 0)
            {
                return;
            }

            // SelectedIndex indexes ListCRestorePoint directly, which relies on both lists sharing
            // their order from the last scan.
            strSN = ListCRestorePoint[loc].SequenceNumber.ToString();

            DataCenter.bPopupDialog = true;
            _wnd_SRPDelete = new SRP_Delete(strSN);
            _wnd_SRPDelete.Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);

            _wnd_SRPDelete.Width = Application.Current.MainWindow.Width;
            _wnd_SRPDelete.Height = Application.Current.MainWindow.Height;
            _wnd_SRPDelete.Top = Application.Current.MainWindow.Top;
            _wnd_SRPDelete.Left = Application.Current.MainWindow.Left;

            _wnd_SRPDelete.ShowDialog();
            DataCenter.bPopupDialog = false;

            try
            {
                if (DataCenter.bReceive_My_Device_Login_Chrome)
                {
                    DataCenter.bReceive_My_Device_Login_Chrome = false;
                    DataCenter.Transfer_ToUI("MainUI", CMD_GotoMyDevice);
                }
            }
            catch
            {
            }

            // When valClickClose is false the list is rescanned; when it is true the existing rows
            // stay and the selection is scrolled into view.
            if (!_wnd_SRPDelete.valClickClose)
            {
                Btn_scan_Click(null, null);
            }
            else
            {
                if (ucSystemRestore_listview.SelectedIndex != -1)
                {
                    try
                    {
                        ucSystemRestore_listview.ScrollIntoView(ucSystemRestore_listview.SelectedItem);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Opens SRP_Restore for the selected point. The service is sent SystemRestoreResult;reset
        /// before the window is created, and afterwards valClickClose decides between a rescan and
        /// scrolling back.
        /// </summary>
        private void Btn_restoreRS_Click(object sender, RoutedEventArgs e)//System restore point list item
        {
            string strSN = "";

            if (ucSystemRestore_listview.SelectedIndex == -1)
            {
                try
                {
                    System.Windows.MessageBox.Show((string)FindResource("ucSystemRestore_rs_selected_restore"));
                }
                catch
                {
                    System.Windows.MessageBox.Show("Please choose one system restore point that you want to restore!");
                }
                return;
            }

            try
            {
                ucSystemRestore_listview.ScrollIntoView(ucSystemRestore_listview.SelectedItem);
            }
            catch { }

            ByteBuffer_SystemRestore = null;

            C_Client.SendData(DataCenter.ComponentID, Encoding.UTF8.GetBytes("SystemRestoreResult;reset; ; "));

            try
            {
                // Called on the UI thread, so Invoke runs the lookup immediately; an index outside
                // ListCRestorePoint ends in the catch message.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    int index = ucSystemRestore_listview.SelectedIndex;
                    strSN = ListCRestorePoint[index].SequenceNumber.ToString();
                });
            }
            catch
            {
                System.Windows.MessageBox.Show("Please choose one system restore point that you want to delete!");
            }

            DataCenter.bPopupDialog = true;
            _wnd_SRPRestore = new SRP_Restore(strSN);
            _wnd_SRPRestore.Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);

            _wnd_SRPRestore.Width = Application.Current.MainWindow.Width;
            _wnd_SRPRestore.Height = Application.Current.MainWindow.Height;
            _wnd_SRPRestore.Top = Application.Current.MainWindow.Top;
            _wnd_SRPRestore.Left = Application.Current.MainWindow.Left;

            _wnd_SRPRestore.ShowDialog();
            DataCenter.bPopupDialog = false;

            try
            {
                if (DataCenter.bReceive_My_Device_Login_Chrome)
                {
                    DataCenter.bReceive_My_Device_Login_Chrome = false;
                    DataCenter.Transfer_ToUI("MainUI", CMD_GotoMyDevice);
                }
            }
            catch
            {
            }

            if (!_wnd_SRPRestore.valClickClose)
            {
                Btn_scan_Click(null, null);
            }
            else
            {
                if (ucSystemRestore_listview.SelectedIndex != -1)
                {
                    try
                    {
                        ucSystemRestore_listview.ScrollIntoView(ucSystemRestore_listview.SelectedItem);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Finds the enum member's field by its name and returns its Description. A value with no
        /// member, such as (RestoreTypeEnum)5, has the name "5", so GetField returns null and the
        /// resulting exception returns "Unknow"; a member without the attribute also returns
        /// "Unknow".
        /// </summary>
        private string GetDescription(Enum value)
        {
            DescriptionAttribute[] attributes = null;

            try
            {
                attributes = (DescriptionAttribute[])value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
                return attributes.Length > 0 ? attributes[0].Description : "Unknow";
            }
            catch
            {
                return "Unknow";
            }
        }

        private byte[] CMD_UPDATE_UI_SHOW = new byte[] { 5, 3, 1, 8, 7, 1, 0, 1 };
        private byte[] CMD_UPDATE_UI_HIDE = new byte[] { 5, 3, 1, 8, 7, 1, 0, 2 };
        /// <summary>
        /// Command bytes passed to DataCenter.Transfer_ToUI("MainUI") after a dialog closes while
        /// bReceive_My_Device_Login_Chrome is set.
        /// </summary>
        private byte[] CMD_GotoMyDevice = new byte[] { 2, 0, 0, 1, 255, 255, 255, 15 };
        private int restore_undo_index, list_count = 0;
        /// <summary>
        /// Default language ID; it is kept when the language lookup throws, and it is the value
        /// that replaces 1033 in dictionary paths.
        /// </summary>
        private int OS_LCID = 1033;
    }
}
