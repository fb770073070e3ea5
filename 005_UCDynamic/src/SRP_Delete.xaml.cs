/*
 * Asks the user to confirm deleting one restore point, identified by the serial passed to the
 * constructor, and sends the delete request to the background service through C_Client.SendData.
 * The constructor loads the language dictionary, wires the three buttons and hooks the window that
 * is active at that moment, so this dialog keeps to the main window's size and position. Delete
 * always closes the dialog, whatever the outcome. Cancel and close also set valClickClose before
 * closing, which is the only state the dialog exposes.
 */
using System;
using System.Net.Sockets;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;

namespace UC_Dynamic
{
    /// <summary>
    /// SRP_Delete.xaml 的互動邏輯
    /// </summary>
    public partial class SRP_Delete : Window
    {
        /// <summary>
        /// ChangeToSystemLanguage replaces this during construction, before the window is shown.
        /// </summary>
        private int OS_LCID = 1033;
        private string strSerialNum = "";
        /// <summary>
        /// Set to true only by the cancel and close buttons. The delete path leaves it false.
        /// </summary>
        public Boolean valClickClose = false;
        private byte[] ByteBuffer_SystemRestore;
        public SRP_Delete(string strSN)
        {
            // InitializeComponent has to run first, because it creates the merged dictionaries and
            // the buttons that the next steps use.
            InitializeComponent();
            strSerialNum = strSN;
            //Define language
            ChangeToSystemLanguage();
            ChangeToSelectedLayout();

            ucSystemRestore_grid_delete_cancel.Click += new RoutedEventHandler(UcSystemRestore_grid_delete_cancel_Click);
            ucSystemRestore_grid_delete_delete.Click += new RoutedEventHandler(UcSystemRestore_grid_delete_delete_Click);
            ucSystemRestore_grid_delete_close.Click += new RoutedEventHandler(UcSystemRestore_grid_delete_close_Click);

            // The window that is active during construction, if one is, is the one whose later
            // moves and resizes realign this dialog until it closes.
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
        /// Lets the user drag the dialog from anywhere. DragMove throws when the left button is no
        /// longer down, and the empty catch stops that exception here.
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
        /// <summary>
        /// When the hooked window moves and this dialog is not active, the dialog snaps to the main
        /// window's top-left corner.
        /// </summary>
        private void MainWindow_LocationChanged(object sender, EventArgs e)
        {
            if (!this.IsActive)
            {
                this.Top = Application.Current.MainWindow.Top;
                this.Left = Application.Current.MainWindow.Left;
            }
            this.UpdateLayout();
        }
        /// <summary>
        /// The resize comes from the hooked window, but the size copied is the main window's.
        /// </summary>
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.Width = Application.Current.MainWindow.Width;
            this.Height = Application.Current.MainWindow.Height;
            this.UpdateLayout();
        }
        /// <summary>
        /// Once visible, the dialog takes the main window's size. It then moves each coordinate by
        /// one pixel and back, which leaves the position unchanged. Each assignment can raise
        /// LocationChanged and so run Window_LocationChanged.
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
        /// this dialog's corner. An empty collection changes nothing.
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
            // A registry Run_LCID of 0 or more is used. Anything lower falls back to the current
            // UI culture's LCID.
            int OS_LCID_app = CS_CommonAPI.C_Registry.GetKeyIntValue("Component\\SDK", "Run_LCID");
            if (OS_LCID_app > -1)
                OS_LCID = OS_LCID_app;
            else
                OS_LCID = System.Globalization.CultureInfo.CurrentUICulture.LCID;
            // Every "1033" in each source path is replaced with the chosen id. For example, 1028
            // turns Languages/1033.xaml into Languages/1028.xaml. Assigning Source loads that file
            // immediately.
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
                    // If building or loading the renamed source throws, the dictionary is pointed
                    // back at the relative 1033 file.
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

        #region -- delete action function  --
        private void UcSystemRestore_grid_delete_close_Click(object sender, RoutedEventArgs e)
        {
            valClickClose = true;
            this.Close();
        }
        private void UcSystemRestore_grid_delete_delete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The request is one UTF-8 string of semicolon-separated fields. For serial 12 it
                // reads "SystemRestore;delete;12; ".
                ByteBuffer_SystemRestore =
                    CS_CommonAPI.C_Client.SendData(UC_Dynamic.DataCenter.ComponentID,
                    System.Text.Encoding.UTF8.GetBytes("SystemRestore;" + "delete;" + strSerialNum + "; "));
                // Only the exact reply "true" counts as success. An empty reply, "True" or any
                // other text shows the failure message.
                if (        System.Text.Encoding.UTF8.GetString(ByteBuffer_SystemRestore)        != "true")
                {
                    try
                    {
                        System.Windows.MessageBox.Show((string)FindResource("ucSystemRestore_rs_selected_delete_failed"));
                    }
                    catch
                    {
                        System.Windows.MessageBox.Show("Failed to delete the selected System Restore point.");
                    }
                }
            }
            catch (Exception)
            {
                try
                {
                    System.Windows.MessageBox.Show((string)FindResource("ucSystemRestore_rs_selected_delete_failed"));
                }
                catch
                {
                    System.Windows.MessageBox.Show("Failed to delete the selected System Restore point.");
                }
            }
            // This line runs after success or a reported failure alike.
            this.Close();
        }
        private void UcSystemRestore_grid_delete_cancel_Click(object sender, RoutedEventArgs e)
        {
            valClickClose = true;
            this.Close();
        }
        #endregion
    }
}
