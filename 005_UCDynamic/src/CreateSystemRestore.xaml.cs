/*
 * Runs the create-restore-point dialog. The constructor loads the language, wires up the controls
 * and keeps the dialog sized and placed over the host's main window. The Create button checks the
 * description, has the service store a path in the registry, then sends reset and create commands
 * and starts Process_ProgressBar on a new thread. That thread counts up 100 seconds of progress,
 * then polls the service until it answers "true" or "false" or gives up. It then tells the main UI
 * the build ended, removes the stored registry value, and on the UI thread either closes the
 * dialog or reports failure and re-enables the controls. Service commands are UTF-8 strings of
 * semicolon-separated fields, sent with the component ID.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Controls.Primitives;
using System.Data;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;


namespace UC_Dynamic
{
    /// <summary>
    /// CreateSystemRestore.xaml 的互動邏輯
    /// </summary>
    public partial class CreateSystemRestore : Window
    {
        /// <summary>        
        /// Initializes a new instance of the <see cref="CreateSystemRestore"/> class.        
        /// </summary>

        public CreateSystemRestore()
        {
            InitializeComponent();

            #region "Language"
            // Must come before any FindResource call, because the text resources come from the
            // swapped dictionary.
            ChangeToSystemLanguage();
            #endregion

            ChangeToSelectedLayout();

            this.btn_csr_create.Click           += Btn_csr_create_Click;
            this.btn_csr_cancel.Click           += Btn_csr_cancel_Click;
            this.btn_csr_close.Click            += Btn_csr_close_Click;
            this.btn_txt_csr_clear.Click        += Btn_txt_csr_clear_Click;
            this.txt_csr.TextChanged            += Txt_csr_TextChanged;

            // The dialog follows the size and move events of whichever window is active at
            // construction time, if one is, until the dialog closes.
            Window win = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
            if (win != null)
            {
                win.SizeChanged += MainWindow_SizeChanged;
                win.LocationChanged += MainWindow_LocationChanged;
                this.Closed += (s, e) => { win.SizeChanged -= MainWindow_SizeChanged; win.LocationChanged -= MainWindow_LocationChanged; };
            }
            this.MouseLeftButtonDown += Window_MouseLeftButtonDown;
            this.LocationChanged += Window_LocationChanged;
            this.IsVisibleChanged += Window_IsVisibleChanged;

            LogToFile.WriteLine("CSR end to initialize.");
        }
        /// <summary>
        ///  視窗訊息傳遞
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the dialog be dragged by any left-button press. Exceptions from DragMove are
            // ignored.
            base.OnMouseLeftButtonDown(e);
            try { DragMove(); } catch { }
        }

        private void MainWindow_LocationChanged(object sender, EventArgs e)
        {
            // When the followed window moves and this dialog is not focused, the dialog snaps to
            // the main window's top-left corner.
            if (!this.IsActive)
            {
                this.Top = Application.Current.MainWindow.Top;
                this.Left = Application.Current.MainWindow.Left;
            }
            
            this.UpdateLayout();
        }

        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the dialog the same size as the main window whenever the followed window
            // resizes.
            this.Width = Application.Current.MainWindow.Width;
            this.Height = Application.Current.MainWindow.Height;

            this.UpdateLayout();
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                this.Width = Application.Current.MainWindow.Width;
                this.Height = Application.Current.MainWindow.Height;

                // Moves Top and Left by one pixel and back, in both directions. Each change raises
                // this window's LocationChanged, which re-syncs its size and position with the
                // main window.
                double tempVar = Top;
                Top = tempVar + 1;
                Top = tempVar;

                tempVar = Left;
                Left = tempVar + 1;
                Left = tempVar;

                tempVar = Top;
                Top = tempVar - 1;
                Top = tempVar;

                tempVar = Left;
                Left = tempVar - 1;
                Left = tempVar;

                this.UpdateLayout();
            }

        }

        private void Window_LocationChanged(object sender, EventArgs e)
        {
            // The loop body runs only for the first window in the application's list, moves it to
            // this dialog's position, and then breaks.
            foreach (Window window in Application.Current.Windows)
            {
                this.Width = Application.Current.MainWindow.Width;
                this.Height = Application.Current.MainWindow.Height;

                window.Top = Top;
                window.Left = Left;

                this.UpdateLayout();
                break;
            }
        }

        private void Txt_csr_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                string tips = (string)this.FindResource("ucSystemRestore_rs_description");

                // Create stays disabled while the text is empty or equal to the placeholder text.
                // If the placeholder resource is missing, the check is skipped and any text
                // enables the button.
                if (txt_csr.Text == String.Empty || txt_csr.Text == tips)
                {
                    btn_csr_create.IsEnabled = false;
                    return;
                }
            }

            catch
            {

            }

            if (!btn_csr_create.IsEnabled)
                btn_csr_create.IsEnabled = true;
        }

        private void Btn_txt_csr_clear_Click(object sender, RoutedEventArgs e)
        {
            txt_csr.Text = String.Empty;
        }
        private void Btn_csr_close_Click(object sender, RoutedEventArgs e)
        {
            valClickClose = true;
            this.Close();
        }
        private void Btn_csr_cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Visibility = Visibility.Hidden;
            this.Close();
        }

        private void Btn_csr_create_Click(object sender, RoutedEventArgs e)
        {
            // Empty or whitespace-only input shows the localized prompt, or a fixed English one if
            // the resource is missing, and nothing is sent.
            if (String.IsNullOrEmpty(txt_csr.Text) || String.IsNullOrWhiteSpace(txt_csr.Text))
            {
                try
                {
                    string tips = (string)this.FindResource("ucSystemRestore_rs_description_enter");
                    MessageBox.Show(this, tips);
                }
                catch 
                {
                    MessageBox.Show(this, "Please enter the valid description!");
                }

                return;
            }

            {
                byte[] reply = null;
                LogToFile.WriteLine("System Restore send cmd CMD_Disable_Startup to MainUI.");
                // If the main UI returns a non-empty reply, it is decoded as a UTF-8 path and
                // passed to the service.
                reply = DataCenter.Transfer_ToUI("MainUI", DataCenter.CMD_Disable_Startup);
                if (reply.Length != 0)
                {
                    try
                    {
                        string str = System.Text.Encoding.UTF8.GetString(reply);
                        LogToFile.WriteLine("Write User name package path: "+str+" to Registry.");
                        // Fields in order: operation, registry key, value name, data, mode "W".
                        // The reply is not checked.
                        byte[] feedback = CS_CommonAPI.C_Client.SendData(DataCenter.ComponentID, System.Text.Encoding.UTF8.GetBytes("SystemRestoreRwRegistry;" + "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\PELRAVEL\\One Dragon Center\\Component\\System Restore" + ";UserNamePkgPath;" + str + ";" + "W"));
                    }
                    catch (Exception ex)
                    {
                        LogToFile.WriteLine("Get and save user package path error: "+ex.Message +".");
                    }
                }
            }

            string SR_Description = "";

            #region >----

            // These controls stay disabled until polling ends. They are re-enabled only on
            // failure, because success closes the window.
            btn_csr_close.IsEnabled = false;
            btn_txt_csr_clear.IsEnabled = false;
            btn_csr_create.IsEnabled = false;
            grid_csr_progressBar.Visibility = Visibility.Visible;

            #endregion

            SR_Description = txt_csr.Text;

            // A semicolon would split the command into extra fields, so each one is replaced by a
            // fixed token. For example, "before; update" still travels as a single field.
            if (SR_Description.Contains(";"))
                SR_Description = SR_Description.Replace(";", "JR661212");

            ByteBuffer_SystemRestore = null;

            // Clears the service's stored result first, so an answer from an earlier run cannot
            // end this run's polling early.
            CS_CommonAPI.C_Client.SendData(DataCenter.ComponentID, System.Text.Encoding.UTF8.GetBytes("SystemRestoreResult;reset; ; "));

            // The reply to create is not read here. The outcome is found later by polling.
            ByteBuffer_SystemRestore = CS_CommonAPI.C_Client.SendData(DataCenter.ComponentID, System.Text.Encoding.UTF8.GetBytes("SystemRestore;create;0;" + SR_Description));

            // Polling runs off the UI thread so the window keeps responding during the wait.
            Thread th_Process_ProgressBar = new System.Threading.Thread(Process_ProgressBar);
            th_Process_ProgressBar.Start();
            LogToFile.WriteLine("SR start to create.");
        }

        private void Process_ProgressBar()
        {
            double i = 0;  
            int timeout = 0;
            string result = "";
            this.double_Percent = 0.0;
            this.bShowSuccess = false;
            while (true)
            {
                try
                {
                    i = i + 1;
                    // Progress goes from 0 up to 100 in steps of one, one step per second, so
                    // about 100 seconds pass before the first result query.
                    if (this.double_Percent <= 99)
                    { this.double_Percent = this.double_Percent + 1; }
                    Thread.Sleep(1000);

                    if (this.double_Percent == 100)
                    {
                        this.ByteBuffer_SystemRestore = null;
                        // After that, one query each second. "true" or "false" ends the loop. Any
                        // other reply, empty or not, and any exception count toward 180, about
                        // three more minutes.
                        this.ByteBuffer_SystemRestore = CS_CommonAPI.C_Client.SendData(DataCenter.ComponentID, System.Text.Encoding.UTF8.GetBytes("SystemRestoreResult; ; ; "));
                        if (this.ByteBuffer_SystemRestore.Length != 0)
                        {
                            result = System.Text.Encoding.UTF8.GetString(this.ByteBuffer_SystemRestore);
                            if (result == "true")
                            {
                                LogToFile.WriteLine("SR point return true.");
                                break;
                            }
                            else if (result == "false")
                            {
                                LogToFile.WriteLine("SR point return false.");
                                break;
                            }
                            else
                            {
                                timeout = timeout + 1;
                                if(timeout == 180)
                                {
                                    LogToFile.WriteLine("SR point create failed more than 180 times.");
                                    break;
                                }
                            }
                        }
                        else if (++timeout == 180)
                        {
                            LogToFile.WriteLine("SR point create failed more than 180 times.");
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception is logged and counted, and the loop moves to its next pass.
                    LogToFile.WriteLine("CSR: Failed to create the System Restore point: " + ex.Message);
                    if (++timeout == 180)
                    {
                        break;
                    }
                }
            }
            LogToFile.WriteLine("System Restore send cmd CMD_BuildRecovery_End to MainUI.");
            // Sent after success, failure or timeout alike, so the main UI always gets the end
            // signal.
            DataCenter.Transfer_ToUI("MainUI", DataCenter.CMD_BuildRecovery_End);
            {
                byte[] deleteReply;
                // Asks the service to delete the path value written at create time, sending an
                // empty data field and mode "Delete".
                deleteReply = CS_CommonAPI.C_Client.SendData(DataCenter.ComponentID, System.Text.Encoding.UTF8.GetBytes("SystemRestoreRwRegistry;" + "SOFTWARE\\WOW6432Node\\PELRAVEL\\One Dragon Center\\Component\\System Restore" + ";UserNamePkgPath; " + ";" + "Delete"));
                if (deleteReply.Length != 0)
                {
                    string str = System.Text.Encoding.UTF8.GetString(deleteReply);
                    LogToFile.WriteLine("SendData to api to delete UserNamePkgPath, result = " + str);
                }
            }
            #region >-----
            // Only a "true" reply counts as success. A "false" reply and the 180-reply limit both
            // lead to the failure branch.
            if (result == "true")
            {
                bShowSuccess = true;
                LogToFile.WriteLine(String.Format("Create SRP result: {0}", bShowSuccess));
                // Closing is sent through the dispatcher because WPF windows may only be touched
                // from their own UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    this.Close();
                });
            }
            else
            {
                bShowSuccess = false;
                // Shows the localized failure text, or a fixed English text if the resource is
                // missing. It then re-enables the controls and hides the progress area so the user
                // can try again.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        string tips = (string)this.FindResource("ucSystemRestore_rs_create_failed");
                        MessageBox.Show(this, tips);
                    }

                    catch
                    {
                        MessageBox.Show(this, "Failed to create the System Restore point.");
                    }

                    btn_csr_close.IsEnabled = true;
                    btn_txt_csr_clear.IsEnabled = true;
                    btn_csr_create.IsEnabled = true;

                    grid_csr_progressBar.Visibility = Visibility.Hidden;
                });
            }
            #endregion
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {

        }
    }

    /// <summary>
    /// Struct
    /// </summary>
    [DataContract]
    public class CRPForList
    {
        /// <summary>
        /// Marked for data-contract serialization. Unlike CRestorePoint, RestorePointType is a
        /// string here.
        /// </summary>
        [DataMember]
        public string Date { get; set; }
        [DataMember]
        public string Time { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public string RestorePointType { get; set; }

        public override string ToString()
        {
            // Joins the four fields with " : ", for example "d : t : text : type".
            return (Date + " : " + Time + " : " + Description + " : " + RestorePointType);
        }
    }
}
