/*
 * Asks the user to confirm restoring one restore point, sends the restore request to the
 * background service, then polls the service from a worker thread until it reports a result. The
 * restore button swaps the confirmation panel for the progress panel and locks the buttons.
 * Process_ProgressBar then waits about eighty seconds before polling and passes the outcome back
 * to the UI thread. On success the success panel appears, and its becoming visible starts a timer
 * that closes the window four seconds later. On failure a message is shown and the window closes
 * at once.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;

namespace UC_Dynamic
{
    /// <summary>
    /// SRP_Restore.xaml 的互動邏輯
    /// </summary>
    public partial class SRP_Restore : Window
    {
        private int OS_LCID = 1033;
        private string strSerialNum = "";
        /// <summary>
        /// True only after cancel or close. A restore run leaves it false, whatever its outcome.
        /// </summary>
        public Boolean valClickClose = false;
        /// <summary>
        /// Shared with the worker thread. It is reset to 0 when polling starts and rises by one per
        /// 800 ms pass until it reaches 100, which allows the first poll.
        /// </summary>
        private double double_Percent = 0;
        private byte[] ByteBuffer_SystemRestore;
        private Success _wnd_BR_SuccessM;
        public SRP_Restore(string strSN)
        {
            // Must come before the language switch and the event wiring, which use the elements
            // and dictionaries it creates.
            InitializeComponent();
            strSerialNum = strSN;
            //Define language
            ChangeToSystemLanguage();
            ChangeToSelectedLayout();
            ucSystemRestore_grid_restore_cancel.Click += new RoutedEventHandler(UcSystemRestore_grid_restore_cancel_Click);
            ucSystemRestore_grid_restore_restore.Click += new RoutedEventHandler(UcSystemRestore_grid_restore_restore_Click);
            ucSystemRestore_grid_restore_close.Click += new RoutedEventHandler(UcSystemRestore_grid_restore_close_Click);
            // The success panel starts hidden in XAML. Watching its visibility is how the
            // self-closing timer gets started.
            this.grid_ucSystemRestore_Success.IsVisibleChanged += Grid_ucSystemRestore_Success_IsVisibleChanged;


            // The handlers attach to whichever window is active at construction. They realign this
            // window with the main window when that window moves or resizes.
            Window win = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive == true);
            if (win != null)
            {
                win.SizeChanged += MainWindow_SizeChanged;
                win.LocationChanged += MainWindow_LocationChanged;
                this.Closed += (s, e) => { win.SizeChanged -= MainWindow_SizeChanged; win.LocationChanged -= MainWindow_LocationChanged; };
            }

            this.MouseLeftButtonDown += Window_MouseLeftButtonDown;
            this.LocationChanged += Window_LocationChanged;
            this.IsVisibleChanged += Window_IsVisibleChanged;
        }
        /// <summary>
        /// Dragging anywhere moves the window. The empty catch absorbs the exception DragMove
        /// throws when the button has already been released.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            try
            {
                this.DragMove();
            }
            catch (Exception)
            {

            }
        }
        #region -- Page Action --
        private void MainWindow_LocationChanged(object sender, EventArgs e)
        {
            if (!this.IsActive)
            {
                this.Top = Application.Current.MainWindow.Top;
                this.Left = Application.Current.MainWindow.Left;
            }
            this.UpdateLayout();
        }
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.Width = Application.Current.MainWindow.Width;
            this.Height = Application.Current.MainWindow.Height;
            this.UpdateLayout();
        }
        /// <summary>
        /// The one-pixel moves out and back leave the position unchanged. They can still raise
        /// LocationChanged several times, which runs Window_LocationChanged to line the
        /// windows up.
        /// </summary>
        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                this.Width = Application.Current.MainWindow.Width;
                this.Height = Application.Current.MainWindow.Height;


                double temptop = this.Top;
                this.Top = temptop + 1;
                this.Top = temptop;
                double tempLeft = this.Left;
                this.Left = tempLeft + 1;
                this.Left = tempLeft;

                double temp1top = this.Top;
                this.Top = temp1top - 1;
                this.Top = temp1top;
                double temp1Left = this.Left;
                this.Left = temp1Left - 1;
                this.Left = temp1Left;

                this.UpdateLayout();
            }
        }
        /// <summary>
        /// Because of the break, only the first window in Application.Current.Windows is moved to
        /// this window's corner.
        /// </summary>
        private void Window_LocationChanged(object sender, EventArgs e)
        {
            foreach (Window win in Application.Current.Windows)
            {
                this.Width = Application.Current.MainWindow.Width;
                this.Height = Application.Current.MainWindow.Height;

                win.Top = this.Top;
                win.Left = this.Left;

                this.UpdateLayout();
                break;
            }
        }
        //取得電腦語系
        private void ChangeToSystemLanguage()
        {
            // A registry Run_LCID of 0 or above wins. Anything below falls back to the UI
            // culture's LCID.
            int OS_LCID_app = CS_CommonAPI.C_Registry.GetKeyIntValue("Component\\SDK", "Run_LCID");
            if (OS_LCID_app > -1)
                OS_LCID = OS_LCID_app;
            else
                OS_LCID = System.Globalization.CultureInfo.CurrentUICulture.LCID;
            foreach (ResourceDictionary res in this.Resources.MergedDictionaries)//UC_Resources
            {
                try
                {
                    if (res.Source.IsAbsoluteUri)//use external xaml to be reference
                    {
                        if (res.Source.AbsoluteUri.Contains("1033"))
                        {
                            res.Source = new Uri(res.Source.AbsoluteUri.Replace("1033", OS_LCID.ToString()));
                        }
                    }
                    else
                    {
                        if (res.Source.OriginalString.Contains("1033"))
                        {
                            res.Source = new Uri(res.Source.OriginalString.Replace("1033", OS_LCID.ToString()), UriKind.Relative);
                        }
                    }
                }
                catch
                {
                    // Falls back to the relative 1033 dictionary when the rewritten source cannot
                    // be built or loaded.
                    res.Source = new Uri("Languages\\1033.xaml", UriKind.Relative);
                }
            }
        }
        private void ChangeToSelectedLayout()
        {
            try
            {
                switch (DataCenter.PlatformInfo.UI_Platform)
                {
                    case (Byte)DataCenter.Dic_Platform.NB:
                        break;
                    case (Byte)DataCenter.Dic_Platform.Desktop:
                        break;
                    case (Byte)DataCenter.Dic_Platform.Tablet:
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        #endregion
        #region -- restore action function  --
        private void UcSystemRestore_grid_restore_close_Click(object sender, RoutedEventArgs e)
        {
            valClickClose = true;
            this.Close();
        }
        private void UcSystemRestore_grid_restore_cancel_Click(object sender, RoutedEventArgs e)
        {
            valClickClose = true;
            this.Close();
        }
        /// <summary>
        /// SendData runs on the UI thread inside this handler, so the window does not respond until
        /// it returns.
        /// </summary>
        private void UcSystemRestore_grid_restore_restore_Click(object sender, RoutedEventArgs e)
        {
            //show Restoreing
            grid_ucSystemRestore_Restore.Visibility = Visibility.Hidden;
            grid_ucSystemRestore_Restoring.Visibility = Visibility.Visible;
            //not be clicked
            ucSystemRestore_grid_restore_cancel.IsEnabled = false;
            ucSystemRestore_grid_restore_restore.IsEnabled = false;
            // Close is hidden and cancel and restore are disabled, so no button can end the dialog
            // during the restore. The only exits left are the result paths in Process_ProgressBar.
            ucSystemRestore_grid_restore_close.Visibility = Visibility.Hidden;
            //RestorePoint Function
            {
                ByteBuffer_SystemRestore = null;
                // The request reads "SystemRestore;restore;" + serial + "; ". Its reply is not
                // examined here. The outcome comes only from the later SystemRestoreResult polls,
                // which overwrite this buffer.
                ByteBuffer_SystemRestore =
                    CS_CommonAPI.C_Client.SendData(UC_Dynamic.DataCenter.ComponentID,
                      System.Text.Encoding.UTF8.GetBytes("SystemRestore;" + "restore;" + strSerialNum + "; "));
            }


            // A new Thread is a foreground thread by default, so it keeps the process alive until
            // the loop ends.
            Thread thread_pb = new Thread(Process_ProgressBar);
            thread_pb.Start();
        }
        private void Process_ProgressBar()
        {

            double count = 0;
            int counterror = 0;
            string restoreResult = "false";
            double_Percent = 0;
            // The loop leaves only through a break: a "true" or "false" reply, or the 2100th
            // reply that is neither, counting empty replies and exceptions. Exceptions are written
            // to the console, and the loop tries again on the next pass.
            while (true)
            {
                try
                {
                    count++;
                    // The percent goes from 0 to 1 on the first pass and reaches 100 on the 100th.
                    // Each pass sleeps 800 ms, so the first poll comes after about 80 seconds and
                    // then one follows every 800 ms.
                    if (double_Percent <= 99)
                        double_Percent++;
                    Thread.Sleep(800); //800
                    if (double_Percent < 100)
                        continue;
                    ByteBuffer_SystemRestore = null;
                    ByteBuffer_SystemRestore = CS_CommonAPI.C_Client.SendData(DataCenter.ComponentID,
                            System.Text.Encoding.UTF8.GetBytes("SystemRestoreResult; ; ; "));
                    // An empty reply is not final; it counts as an error, and polling continues.
                    if (ByteBuffer_SystemRestore.Length > 0)
                    {
                        restoreResult = System.Text.Encoding.UTF8.GetString(ByteBuffer_SystemRestore);
                        if (restoreResult == "true")
                        {
                            break;
                        }
                        if (restoreResult == "false")
                        {
                            break;
                        }
                        else
                        {
                            // Any other non-empty text counts as an error. At 800 ms apart, 2100
                            // such replies take about 28 minutes before the loop gives up with the
                            // failure message.
                            counterror++;
                            if (counterror == 2100)
                            {
                                try
                                {
                                    MessageBox.Show((string)FindResource("ucSystemRestore_rs_system_restore_failed"));
                                }
                                catch
                                {
                                    MessageBox.Show("Failed to restore the System Restore point.");
                                }
                                break;
                            }
                        }
                    }
                    else if (++counterror == 2100)
                    {
                        break;
                    }
                }
                catch (Exception)
                {
                    Console.WriteLine("NB System Restore : SR: Failed to restore the System Restore point.");
                    if (++counterror == 2100)
                    {
                        break;
                    }
                }

            }
            // The worker thread cannot touch the controls, so Invoke runs the result handling on
            // the UI thread, where restoreResult picks the branch.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {

                // "true" hides every other panel and button and shows the success panel. Its
                // IsVisibleChanged handler then starts the close timer.
                if (restoreResult == "true")
                {
                    try
                    {
                        grid_ucSystemRestore_Restore.Visibility = Visibility.Hidden;
                        grid_ucSystemRestore_Restoring.Visibility = Visibility.Hidden;
                        ucSystemRestore_grid_restore_cancel.Visibility = Visibility.Hidden;
                        ucSystemRestore_grid_restore_restore.Visibility = Visibility.Hidden;
                        ucSystemRestore_grid_restore_close.Visibility = Visibility.Hidden;
                        grid_ucSystemRestore_Success.Visibility = Visibility.Visible;

                    }
                    catch
                    {
                        try
                        {
                            System.Windows.MessageBox.Show((string)FindResource("ucSystemRestore_txt_result_head_error"));
                        }
                        catch
                        {
                            System.Windows.MessageBox.Show("Success to restore the System Restore point.");
                        }
                    }
                }
                else
                {
                    // Any other final value, either "false" or the last unrecognized reply,
                    // reports failure and closes the window at once.
                    try
                    {
                        System.Windows.MessageBox.Show((string)FindResource("ucSystemRestore_rs_system_restore_failed"));
                    }
                    catch
                    {
                        System.Windows.MessageBox.Show("Failed to restore the System Restore point.");
                    }
                    this.Close();

                }
            }));
        }
        #endregion
        #region -- Success --
        /// <summary>
        /// Kept in a field so the callback can stop its own timer, and so the timer stays
        /// referenced while it waits.
        /// </summary>
        private System.Threading.Timer worker_countdown_hidden;
        private void Grid_ucSystemRestore_Success_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the change from hidden to visible starts a timer. Hiding the panel again does
            // nothing.
            if ((bool)(e.OldValue) == false && (bool)(e.NewValue) == true)
            {
                // The timer fires after 4000 ms on a thread-pool thread. The callback first stops
                // it with Change(-1, -1), so the 50000 ms period never repeats it, then hides and
                // closes the window through the Dispatcher.
                worker_countdown_hidden = new System.Threading.Timer((unused) =>
                {
                    worker_countdown_hidden.Change(-1, -1);

                    this.Dispatcher.Invoke(() =>
                    {
                        this.Visibility = Visibility.Hidden;
                        Close();
                    });
                },
                                              null,
                                              TimeSpan.FromMilliseconds(4000),
                                              TimeSpan.FromMilliseconds(50000));
            }
        }
        #endregion
    }
}
