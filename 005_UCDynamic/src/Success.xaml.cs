/*
 * Shows a short success notice that closes itself six seconds after loading, or at once on any
 * mouse click. The constructor stores the text passed in, and Window_Loaded reads it later to
 * choose the title, so the value is in place before the window is shown. The window follows the
 * active window's moves and the main window's size, and it loads the language dictionary for the
 * chosen LCID. Each step is written to the shared log.
 */
using System;
using System.Threading;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UC_Dynamic
{
    /// <summary>
    /// Success.xaml 的互動邏輯
    /// </summary>
    public partial class Success : Window
    {
        private int OS_LCID = 1033;
        /// <summary>
        /// Only "create" changes the displayed text in Window_Loaded. Any other value is logged but
        /// leaves the XAML text as it is.
        /// </summary>
        private string showText = "";
        private readonly LogWriter LogToFile = LogWriter.GlobalInstance;
        public Success(string strShow)
        {
            LogToFile.WriteLine("Success window start to initialize.");
            // Builds the dictionaries that ChangeToSystemLanguage rewrites, so it has to come
            // first.
            InitializeComponent();
            //Define language
            ChangeToSystemLanguage();
            ChangeToSelectedLayout();
            this.MouseDown += Success_MouseDown;
            // A failure here, such as no single active window, is logged, and construction carries
            // on without the handlers that keep this window with the main window.
            try
            {
                Window win = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive == true);
                win.SizeChanged += MainWindow_SizeChanged;
                win.LocationChanged += MainWindow_LocationChanged;
                this.Closed += (s, e) => { win.SizeChanged -= MainWindow_SizeChanged; win.LocationChanged -= MainWindow_LocationChanged; };
            }
            catch(Exception ex)
            {
                LogToFile.WriteLine(ex.Message ?? "");
            }

            this.LocationChanged += Window_LocationChanged;
            this.IsVisibleChanged += Window_IsVisibleChanged;
            this.Closed += (s, e) => { if (worker_countdown != null) worker_countdown.Dispose(); };

            showText = strShow;
            LogToFile.WriteLine("Success window end to initialize. show text: " + showText);
        }
        #region -- Page Action --
        /// <summary>
        /// When the hooked window moves and this window is not active, this window snaps to the
        /// main window's top-left corner.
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
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.Width = Application.Current.MainWindow.Width;
            this.Height = Application.Current.MainWindow.Height;
            this.UpdateLayout();
        }
        /// <summary>
        /// The plus-and-minus-one nudges return each coordinate to where it started. Each
        /// assignment can still raise LocationChanged and run Window_LocationChanged.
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
        /// Because of the break, only the first window in Application.Current.Windows is
        /// repositioned.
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
            LogToFile.WriteLine("Change Success window language.");
            // Run_LCID values of 0 or more are used. Lower values defer to the current UI culture,
            // and the chosen id is logged.
            int OS_LCID_app = CS_CommonAPI.C_Registry.GetKeyIntValue("Component\\SDK", "Run_LCID");
            if (OS_LCID_app > -1)
                OS_LCID = OS_LCID_app;
            else
                OS_LCID = System.Globalization.CultureInfo.CurrentUICulture.LCID;
            LogToFile.WriteLine(string.Format("Success window get language id = {0}.", OS_LCID));

            // Swaps every "1033" in each dictionary source for the chosen id. When that throws,
            // the relative 1033 file is restored.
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
        #region System SDK DLL Version
        /// <summary>
        /// Reads the registry "Version" string and splits it on dots, parsing it only when there
        /// are exactly four parts. For example, "3.1.x.7" gives [3, 1, 0, 7], while "3.1" leaves
        /// all four values at zero. A non-numeric part becomes 0.
        /// </summary>
        private int[] GetSdkVersion()
        {
            int[] returnVersion = new int[4];

            try
            {
                string strSdkVersion = CS_CommonAPI.C_Registry.GetKeyValue("Component\\SDK", "Version");
                if(!string.IsNullOrWhiteSpace(strSdkVersion))
                {
                    string[] arySdkVersion = strSdkVersion.Split('.');
                    if (arySdkVersion.Length == 4)
                        for (int i = 0; i < returnVersion.Length; i++)
                        {
                            if (int.TryParse(arySdkVersion[i], out returnVersion[i]) == false)
                            {
                                returnVersion[i] = 0;
                            }
                        }
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return returnVersion;
        }
        #endregion

        #region -- Success --
        /// <summary>
        /// Any mouse button closes the notice early. The timer is stopped first, if Window_Loaded
        /// has created it, so no later tick closes the window a second time.
        /// </summary>
        private void Success_MouseDown(object sender, MouseButtonEventArgs e)
        {
            LogToFile.WriteLine("Hide the Success window and close it.");
            if(worker_countdown != null)
            {
                worker_countdown.Change(-1, -1);
            }

            this.Visibility = Visibility.Hidden;
            Close();
        }
        /// <summary>
        /// Created in Window_Loaded, so it stays null until the window has loaded.
        /// Success_MouseDown checks for that.
        /// </summary>
        private System.Threading.Timer worker_countdown;
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LogToFile.WriteLine("Success window loaded.");
            // For "create", the title comes from the resource
            // ucSystemRestore_txt_result_head_create and the description line is hidden.
            if (showText == "create")
            {
                string sTitle = (string)FindResource("ucSystemRestore_txt_result_head_create");
                ucSystemRestore_Success_txt.Text = sTitle;
                ucSystemRestore_Success_txt_description.Visibility = Visibility.Hidden;
                LogToFile.WriteLine("Success window display name: " + sTitle + ".");
            }
            // The timer is due after 6000 ms on a thread-pool thread. The callback stops it before
            // the 50000 ms period can repeat, then hides and closes the window on the UI thread
            // through the Dispatcher.
            worker_countdown = new System.Threading.Timer((unused) =>
            {
                worker_countdown.Change(-1, -1);

                this.Dispatcher.Invoke(() =>
                {
                    LogToFile.WriteLine("Success window close.");
                    this.Visibility = Visibility.Hidden;
                    Close();
                });
            },
                                          null,
                                          TimeSpan.FromMilliseconds(6000),
                                          TimeSpan.FromMilliseconds(50000));
        }
        #endregion
    }
}
