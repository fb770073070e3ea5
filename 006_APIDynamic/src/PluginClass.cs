/*
 * Acts as a plugin that the host loads through CS_CommonAPI.IPlugin_SDK. The host supplies
 * platform data and a feedback callback, calls MainEntry to learn whether the recovery feature
 * applies, and then sends byte commands that Transfer_Command answers with UTF-8 text. When
 * MainEntry finds the feature supported, it clears leftover boot script files and starts two
 * threads. One runs ReAgentcCmd.exe when OEM marker logs exist; the other either triggers the
 * startup restore prompt at once or watches a user package folder until the package appears.
 * Recovery itself runs later on command: two embedded scripts are written next to the assembly and
 * one is launched through the named-pipe service. Most state lives in the static DataCenter
 * fields.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using NamedPipeClientLib;

namespace API_Dynamic
{
    /// <summary>
    /// MainEntry branches on DataCenter.PlatformInfo, so Transfer_StructData has to run before it
    /// for the platform checks to see the host's data.
    /// </summary>
    public class PluginClass : CS_CommonAPI.IPlugin_SDK
    {
        /// <summary>
        /// Shared global log writer; most progress and failures go here, though some paths write
        /// only to the console and several catch blocks log nothing.
        /// </summary>
        readonly LogWriter LogToFile = LogWriter.GlobalInstance;

        /// <summary>
        /// One watcher shared by Watch_Pro_UI_Created, which replaces it, and Watcher_Created,
        /// which detaches and disposes it once the package appears.
        /// </summary>
        private System.IO.FileSystemWatcher _FileSystemWatcher;

        //Data to log
        private string userNamePackagePath = "";
        /// <summary>
        /// Folder name searched for: Process_StartupEnable combines it with userNamePackagePath,
        /// and Watcher_Created matches it as a substring of any created path; userNamePackagePath
        /// starts empty and is filled by Process_StartupEnable before any watcher uses it.
        /// </summary>
        private string packageName = "9426SYVANOINTERNATION.BusinessCenter_kzh8wxbdkxb8p";

        #region     IPlugin_SDK  必要function
        /// <summary>
        /// Stores the host-assigned ID in the shared DataCenter field; nothing else in this class
        /// reads it.
        /// </summary>
        public void ComponentID(int ID)
        {
            DataCenter.ComponentID = ID;
        }
        public string ComponentName()
        {
            return DataCenter.ComponentName;
        }
        public string[] DisplayName()
        {
            return DataCenter.DisplayName;
        }
        /// <summary>
        /// Returns 4008 when the platform supports the feature and 0 otherwise. Platform_Type 2, or
        /// 3 with IsMIA equal to 1, only needs the RECOVERYCD_ISO folder; type 1 needs
        /// pelravelRecovery.exe inside that folder; any other type is unsupported. For example,
        /// type 3 with IsMIA 0 reaches the final else and returns 0. Process_Main runs first
        /// whatever the outcome.
        /// </summary>
        public int MainEntry() //程式執行點
        {
            LogToFile.WriteLine(@"=====================================================================");
            LogToFile.WriteLine(@"Enter MainEntry of PELRAVEL Recovery.");
            // Created before any check, so that Transfer_Command's GetTimeTicks and UpdateAll,
            // which dereference this object, have an instance whatever MainEntry returns.
            DataCenter._pelravelRecovery = new PELRAVELRecovery();
            DataCenter._pelravelRecovery.Process_Main();
            int UI_ID = 0;
            // IsMIA is read from the SDK component key and only matters when Platform_Type is 3.
            int IsMIA = CS_CommonAPI.C_Registry.GetKeyIntValue("Component\\SDK", "IsMIA");
            
            if ((DataCenter.PlatformInfo.Platform_Type == 2)
                || (DataCenter.PlatformInfo.Platform_Type == 3 && IsMIA == 1))
            {
                LogToFile.WriteLine(@"PlatformInfo: SPB || MB || MIA");
                UI_ID = 4008;

                string RecoveryISOFolder = $@"{Environment.GetFolderPath(Environment.SpecialFolder.Windows)}\RE_DRIVE\RECOVERYCD_ISO";
                try
                {
                    // In this branch folder existence alone decides support, and a failure to
                    // check counts as unsupported.
                    if (!Directory.Exists(RecoveryISOFolder))
                    {
                        LogToFile.WriteLine(@"RECOVERYCD_ISO doesn't exist, return zero, doesn't support PELRAVEL Recovery.");
                        UI_ID = 0;
                    }
                }
                catch (Exception e)
                {
                    LogToFile.WriteLine($@"Failed to check RECOVERYCD_ISO: {e.Message}");
                    UI_ID = 0;
                }
            }
            else if (DataCenter.PlatformInfo.Platform_Type == 1)   // NB only
            {
                LogToFile.WriteLine(@"PlatformInfo: NB");
                UI_ID = 4008;
                string RecoveryISOFolder = $@"{Environment.GetFolderPath(Environment.SpecialFolder.Windows)}\RE_DRIVE\RECOVERYCD_ISO";
                string PELRAVELRecoveryPath = $@"{Environment.GetFolderPath(Environment.SpecialFolder.Windows)}\RE_DRIVE\RECOVERYCD_ISO\pelravelRecovery.exe";
                try
                {
                    // The file test below overrides this result, so here only pelravelRecovery.exe
                    // decides: folder present but exe missing gives 0, exe present gives 4008.
                    if (!Directory.Exists(RecoveryISOFolder))
                    {
                        UI_ID = 0;
                    }

                    if(File.Exists(PELRAVELRecoveryPath))
                    {
                        UI_ID = 4008;
                    }
                    else
                    {
                        UI_ID = 0;
                    }
                }
                catch
                {
                    UI_ID = 0;
                }
            }
            else
            {
                UI_ID = 0;
            }

            // Only a supported platform starts the cleanup and the two worker threads; MainEntry
            // returns without waiting for them.
            if (UI_ID != 0)
            {
                LogToFile.WriteLine(@"RECOVERYCD_ISO exists, return non-Zero, support PELRAVEL Recovery.");
                // Removes scripts that ExecutePELRAVELRecovery wrote, so a later recovery launch
                // starts from freshly written files.
                DeleteAllRecoveryFiles();

                // Threads created this way are foreground threads, so they can keep the process
                // alive until they finish; ReAgentcCmd alone may take up to 120 seconds.
                Thread ReAgentCmdThread = new(new ThreadStart(Process_ReAgentCmd));
                ReAgentCmdThread.Start();

                Thread StartupEnableThread = new(new ThreadStart(Process_StartupEnable));
                StartupEnableThread.Start();

            }
            return UI_ID;  //回傳多語系的index
        }

        /// <summary>
        /// Reads UserNamePkgPath from the component's registry key. "Failed" stands for both a
        /// missing value (GetValue's default) and a missing key (GetValue returns null, replaced by
        /// ??). If the package folder already exists, it fires the startup restore prompt and
        /// deletes the value; if not, a separate thread watches for the folder. Once the value is
        /// deleted, later runs read "Failed" and do nothing.
        /// </summary>
        private void Process_StartupEnable()
        {
            try
            {
                userNamePackagePath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\PELRAVEL\\One Dragon Center\\Component\\PELRAVEL Recovery", "UserNamePkgPath", "Failed") ?? "Failed";
                if (userNamePackagePath != "Failed")
                {
                    string currentpackagePath = Path.Combine(userNamePackagePath, packageName);
                    if (!Directory.Exists(currentpackagePath))
                    {
                        LogToFile.WriteLine(@"Package doesn't exist, run thread to add the file system watcher.");
                        // The watcher is set up on its own thread, so this method returns right
                        // after starting it.
                        Thread WatchProUIcreate = new(new ThreadStart(Watch_Pro_UI_Created));
                        WatchProUIcreate.Start();
                    }
                    else
                    {
                        LogToFile.WriteLine(@"Package folder exist, do call MCP protocol and delete registry, avoid the PELRAVEL Recovery failed.");
                        // Same launch that Watcher_Created performs when the package appears
                        // later; deleting the value next keeps later runs from repeating it.
                        CS_CommonAPI.C_Task.ExecuteTask(@"C:\Program Files (x86)\PELRAVEL\One Dragon Center\PELRAVEL.NotifyServer.exe", @"ShowUI pelravel-bc:startup_restore_enable", false, 0);

                        // The path names WOW6432Node explicitly because RWRegistry's Delete mode
                        // opens the 64-bit registry view, where 32-bit keys live under that node.
                        RWRegistry("SOFTWARE\\WOW6432Node\\PELRAVEL\\One Dragon Center\\Component\\PELRAVEL Recovery", "UserNamePkgPath", "", "Delete");
                    }
                }
                else
                {
                    LogToFile.WriteLine(@"No userNamePackagePath flag. Do nothing.");
                }
            }
            catch (Exception exception)
            {
                LogToFile.WriteLine(@"PELRAVEL Recovery Process_StartupEnable exception: " + exception.Message);
            }

        }

        /// <summary>
        /// Thread entry point that only forwards to RunReAgentCmd.
        /// </summary>
        private void Process_ReAgentCmd()
        {
            RunReAgentCmd();
        }

        private void RunWinRE2()
        {
            #region WinRE 2.0
            string RecoveryTXTPath = $@"{Environment.GetFolderPath(Environment.SpecialFolder.Windows)}\RE_DRIVE\RECOVERY\WinRE2_Upgrade.txt";
            string WinRE2exePath = $@"{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)}\PELRAVEL\One Dragon Center\PELRAVEL Recovery\WinRE2_Upgrade.exe";

            try
            {
                if (!File.Exists(RecoveryTXTPath))
                {
                    if (File.Exists(WinRE2exePath))
                    {
                        Process proc = new()
                        {
                            StartInfo =
                                {
                                    FileName = WinRE2exePath,
                                    UseShellExecute = false
                                }
                        };
                        proc.Start();
                        proc.WaitForExit(15000);
                        proc.Close();
                    }
                }
            }
            catch
            {

            }
            #endregion
        }

        /// <summary>
        /// Runs ReAgentcCmd.exe from RE_DRIVE\RECOVERY only when at least one marker log,
        /// CustomizeRecovery.txt or BCDRepair.txt, exists under oobe\OEM\Log. A missing exe, a
        /// timeout or an exception only produces a log line.
        /// </summary>
        private void RunReAgentCmd()
        {
            string ReAgentcCmd = $@"{Environment.GetFolderPath(Environment.SpecialFolder.Windows)}\RE_DRIVE\RECOVERY\ReAgentcCmd.exe";
            bool IsCustomizeRecoveryExist = false;
            bool IsBCDRepairExist = false;            
            
            // Each marker is checked first under the System folder and then under
            // windir\Sysnative, the alias through which a 32-bit process on 64-bit Windows reaches
            // the real System32 without file system redirection.
            if(File.Exists($@"{Environment.GetFolderPath(Environment.SpecialFolder.System)}\oobe\OEM\Log\CustomizeRecovery.txt"))
            {
                IsCustomizeRecoveryExist = true;
            }
            else if(File.Exists($@"{Environment.GetEnvironmentVariable("windir")}\Sysnative\oobe\OEM\Log\CustomizeRecovery.txt"))
            {
                IsCustomizeRecoveryExist = true;
            }

            if (File.Exists($@"{Environment.GetFolderPath(Environment.SpecialFolder.System)}\oobe\OEM\Log\BCDRepair.txt"))
            {
                IsBCDRepairExist = true;
            }
            else if (File.Exists($@"{Environment.GetEnvironmentVariable("windir")}\Sysnative\oobe\OEM\Log\BCDRepair.txt"))
            {
                IsBCDRepairExist = true;
            }

            // Either marker suffices; both flags are already computed, so the non-short-circuit |
            // gives the same result as ||.
            if (IsCustomizeRecoveryExist | IsBCDRepairExist) // if one of them is true. Modified for RC+ model
            {
                LogToFile.WriteLine(@"oobe\OEM\Log\CustomizeRecovery.txt || BCDRepair.txt exist, run ReAgentcCmd.exe");
                try
                {
                    if (File.Exists(ReAgentcCmd))
                    {
                        LogToFile.WriteLine(@"Run ReAgentcCmd.exe...");
                        Process proc = new();
                        proc.StartInfo.FileName = ReAgentcCmd;
                        proc.StartInfo.UseShellExecute = false;
                        proc.Start();
                        // Waits at most 120000 ms, that is 120 seconds; a process still running is
                        // only logged, and Close releases this handle without stopping it.
                        proc.WaitForExit(120000);
                        if (!proc.HasExited)
                        {
                            LogToFile.WriteLine(@"ReAgentcCmd.exe still running after 120s.");

                        }
                        else if (proc.HasExited)
                        {
                            LogToFile.WriteLine(@"ReAgentcCmd.exe finish during 120s.");
                        }
                        proc.Close();
                    }
                    else
                    {
                        LogToFile.WriteLine(@"ReAgentcCmd.exe doesn't exist.");
                    }
                }
                catch (Exception exception)
                {
                    LogToFile.WriteLine(exception.Message);
                }
            }
            else
            {
                LogToFile.WriteLine(@"oobe\OEM\Log\CustomizeRecovery.txt || BCDRepair.txt doesn't exist, doesn't run ReAgentcCmd.exe");
            }
        }

        private void RunFThreeRecovery()
        {
            #region F3 Recovery
            string RecoveryTXTPath = $@"{Environment.GetFolderPath(Environment.SpecialFolder.Windows)}\RE_DRIVE\RECOVERY\F3_Upgrade.txt";
            string F3exePath = $@"{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)}\PELRAVEL\One Dragon Center\PELRAVEL Recovery\F3_Upgrade.exe";

            if (!File.Exists(RecoveryTXTPath))
            {
                try
                {
                    if (File.Exists(F3exePath))
                    {
                        Process proc = new()
                        {
                            StartInfo =
                                {
                                    FileName = F3exePath,
                                    UseShellExecute = false
                                }
                        };
                        proc.Start();
                        proc.WaitForExit(120000);
                        proc.Close();
                    }
                }
                catch
                {

                }
            }
            #endregion
        }

        /// <summary>
        /// Deletes the two files CopyRecoveryFileToRelativeFolder writes into the base directory,
        /// plus delete-boot-entry.cmd under RECOVERYCD_ISO. Missing files are skipped. One try
        /// covers all three, so an exception on one leaves the remaining files in place with
        /// nothing logged.
        /// </summary>
        private void DeleteAllRecoveryFiles()
        {
            string BootRecoveryPath = "";
            try
            {
                BootRecoveryPath = AppDomain.CurrentDomain.BaseDirectory + @"boot-to-pelravel-winpe.cmd";
                if (File.Exists(BootRecoveryPath))
                {
                    File.Delete(BootRecoveryPath);
                }

                BootRecoveryPath = AppDomain.CurrentDomain.BaseDirectory + @"ReadGUID.vbs";
                if (File.Exists(BootRecoveryPath))
                {
                    File.Delete(BootRecoveryPath);
                }

                BootRecoveryPath = $@"{Environment.GetFolderPath(Environment.SpecialFolder.Windows)}\RE_DRIVE\RECOVERYCD_ISO\delete-boot-entry.cmd";
                if (File.Exists(BootRecoveryPath))
                {
                    File.Delete(BootRecoveryPath);
                }

            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces any previous watcher with a new one on userNamePackagePath, the parent folder,
        /// so it sees the package folder being created. Only direct children raise Created because
        /// subdirectories are excluded. If the folder does not exist, the FileSystemWatcher
        /// constructor throws ArgumentException, which is logged and leaves the field null.
        /// </summary>
        private void Watch_Pro_UI_Created()
        {

            try
            {
                if (_FileSystemWatcher != null)
                {
                    _FileSystemWatcher.Dispose();
                    _FileSystemWatcher = null;
                    LogToFile.WriteLine(@"Watch UI release.");
                }
            }
            catch (Exception exception)
            {
                LogToFile.WriteLine(@"Watch_Pro_UI_Created exception: " + exception.Message);
            }

            try
            {
                if (_FileSystemWatcher == null)
                {

                    _FileSystemWatcher = new System.IO.FileSystemWatcher(userNamePackagePath);
                    LogToFile.WriteLine(@"Add file system watcher to " + userNamePackagePath + " folder.");

                    // The Created handler is attached, and its task awaited, before
                    // EnableRaisingEvents turns on, so no event is raised without a handler.
                    Task.Factory.StartNew(() => _FileSystemWatcher.Created += Watcher_Created).Wait();
                    _FileSystemWatcher.EnableRaisingEvents = true;
                    _FileSystemWatcher.IncludeSubdirectories = false;
                }

            }
            catch (Exception exception)
            {
                LogToFile.WriteLine(@"Watch UI exception error: " + exception.Message + ".");
            }


        }

        /// <summary>
        /// Acts only when the created entry's full path contains packageName. It then prompts,
        /// detaches itself, disposes the watcher and deletes UserNamePkgPath, so
        /// Process_StartupEnable does nothing on the next run. The body runs on a task that the
        /// event thread waits on, so it finishes before the handler returns.
        /// </summary>
        private void Watcher_Created(object sender, FileSystemEventArgs e)
        {
            Task.Factory.StartNew(() =>
            {
                if (e.FullPath.Contains(packageName))
                {
                    LogToFile.WriteLine(@"Watcher_Created contains 9426 package folder");
                    CS_CommonAPI.C_Task.ExecuteTask(@"C:\Program Files (x86)\PELRAVEL\One Dragon Center\PELRAVEL.NotifyServer.exe", @"ShowUI pelravel-bc:startup_restore_enable", false, 0);
                    LogToFile.WriteLine(@"Call PELRAVEL Center Pro  pelravel-bc:startup_restore_enable and remove watcher.");
                    _FileSystemWatcher.Created -= Watcher_Created;
                    _FileSystemWatcher.Dispose();

                    RWRegistry("SOFTWARE\\WOW6432Node\\PELRAVEL\\One Dragon Center\\Component\\PELRAVEL Recovery", "UserNamePkgPath", "", "Delete");
                    LogToFile.WriteLine(@"Delete the UserNamePkgPath of registry.");

                }
            }).Wait();

        }


        /// <summary>
        /// Releases the usage counter only if Transfer_Command created it; the watcher and worker
        /// threads are not touched here.
        /// </summary>
        public void Release()
        {

            if (DataCenter.mDataCenter != null)
            {
                DataCenter.mDataCenter.Release();
            }

        }
        /// <summary>
        /// Stores the platform data that MainEntry branches on.
        /// </summary>
        public void Transfer_StructData(CS_CommonAPI.Struct_PlatformInfo PlatformInfo)
        {
            DataCenter.PlatformInfo = PlatformInfo;
        }
        /// <summary>
        /// Null or empty input returns a single zero byte, as does any message that nothing below
        /// recognises. Text containing semicolons is split: seven or more fields try the count
        /// command, five or six try the registry command, and two to four return "false". Split
        /// messages that match neither prefix fall through to the plain-text switch.
        /// </summary>
        public byte[] Transfer_Command(byte[] SourceData)
        {
            if (SourceData != null && SourceData.Length > 0)
            {
                if ((CS_CommonAPI.C_API.CompareBytes(SourceData, DataCenter.CMD_SendUWP_Version, 0, 8)) == 0)
                {
                    try
                    {
                        byte[] VersionBytes = new byte[SourceData.Length - 8];
                        Array.Copy(SourceData, 8, VersionBytes, 0, VersionBytes.Length);
                        Version version = Version.Parse(Encoding.UTF8.GetString(VersionBytes));
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine(exception.Message);
                    }
                }
                string command = System.Text.Encoding.UTF8.GetString(SourceData);
                if (command.Contains(";"))
                {
                    // For example, "PELRAVELRecovery;1;0;2;0;0;3" gives seven fields and adds 1,
                    // 0, 2, 0, 0 and 3 to P140 through P145. A seven-field message starting with
                    // PELRAVELRecoveryRwRegistry never reaches the registry branch, because the
                    // length test chooses the first branch.
                    string[] dataSource = command.Split(';');
                    string PelravelRecoveryFirstString;
                    if (dataSource.Length >= 7)
                    {
                        PelravelRecoveryFirstString = dataSource[0];
                        if (PelravelRecoveryFirstString == "PELRAVELRecovery")
                        {
                            // Fields past the seventh are ignored. A field that is not an integer
                            // makes Convert.ToInt32 throw out of Transfer_Command, since no
                            // handler surrounds these conversions.
                            int CountP140 = Convert.ToInt32(dataSource[1]);
                            int CountP141 = Convert.ToInt32(dataSource[2]);
                            int CountP142 = Convert.ToInt32(dataSource[3]);
                            int CountP143 = Convert.ToInt32(dataSource[4]);
                            int CountP144 = Convert.ToInt32(dataSource[5]);
                            int CountP145 = Convert.ToInt32(dataSource[6]);

                            // The counter object is created lazily on the first counting command,
                            // here or in UC_Loaded; if its constructor throws, the reply is an
                            // error text and nothing is counted.
                            if (DataCenter.mDataCenter == null)
                            {
                                try
                                {
                                    DataCenter.mDataCenter = new MiscellaneousDataCenter();
                                }
                                catch (Exception)
                                {
                                    return Encoding.UTF8.GetBytes("Failed to create object.");
                                }
                            }
                            if (DataCenter.mDataCenter != null)
                            {
                                DataCenter.mDataCenter.DataCount("P140", CountP140);
                                DataCenter.mDataCenter.DataCount("P141", CountP141);
                                DataCenter.mDataCenter.DataCount("P142", CountP142);
                                DataCenter.mDataCenter.DataCount("P143", CountP143);
                                DataCenter.mDataCenter.DataCount("P144", CountP144);
                                DataCenter.mDataCenter.DataCount("P145", CountP145);

                                return Encoding.UTF8.GetBytes("increase count of P140, P141, P142, P143, P144, P145");
                            }
                        }

                    }
                    else if (dataSource.Length >= 5)
                    {
                        PelravelRecoveryFirstString = dataSource[0];
                        if (PelravelRecoveryFirstString == "PELRAVELRecoveryRwRegistry")
                        {
                            // Fields are key path, value name, value and mode, so
                            // "PELRAVELRecoveryRwRegistry;HKEY_LOCAL_MACHINE\SOFTWARE\X;Name;Val;W"
                            // writes Name as Val; the reply is RWRegistry's string result.
                            string resultString = RWRegistry(dataSource[1], dataSource[2], dataSource[3], dataSource[4]);
                            return Encoding.UTF8.GetBytes(resultString);
                        }
                    }
                    else
                    {
                        return Encoding.UTF8.GetBytes("false");
                    }
                }

                // Exact, case-sensitive match on the whole decoded text; anything else falls to
                // the single zero byte at the end.
                switch (System.Text.Encoding.UTF8.GetString(SourceData))
                {
                    case "GetTimeTicks":
                        {
                            // Dereferences the object MainEntry creates, so this command depends
                            // on MainEntry having run.
                            return Encoding.UTF8.GetBytes(DataCenter._pelravelRecovery.CurCounts.ToString());
                        }
                    case "UpdateAll":
                        {
                            string perfMonData = DataCenter._pelravelRecovery._perfMonData;
                            Console.WriteLine("Assign monitor data to return value");
                            return Encoding.UTF8.GetBytes(perfMonData);
                        }
                    case "RunPELRAVELRecovery":
                        {
                            // Answers "True" only when the scripts were written and the named-pipe
                            // service reports that the cmd ran; any failure, including a failed
                            // copy, gives "False".
                            if (ExecutePELRAVELRecovery())
                            {
                                return Encoding.UTF8.GetBytes("True");
                            }
                            
                            return Encoding.UTF8.GetBytes("False");
                        }
                    case "RunPELRAVELRecoveryInitial":
                        {
                            // Always answers "True" because DeleteAllRecoveryFiles swallows its
                            // own failures.
                            DeleteAllRecoveryFiles();
                            return Encoding.UTF8.GetBytes("True");
                        }
                    case "UC_Loaded":
                        {
                            if (DataCenter.mDataCenter == null)
                            {
                                try
                                {
                                    DataCenter.mDataCenter = new MiscellaneousDataCenter();
                                }
                                catch (Exception)
                                {
                                    return Encoding.UTF8.GetBytes("Failed to create object.");
                                }
                            }
                            if (DataCenter.mDataCenter != null)
                            {
                                // Each UC_Loaded message adds 1 to P025.
                                DataCenter.mDataCenter.DataCount("P025", 1);

                                return Encoding.UTF8.GetBytes("increase count of P025");
                            }
                            break;
                        }
                    default:
                        break;
                }
            }
            return new byte[1];
        }

        /// <summary>
        /// Rewrites both embedded scripts beside the assembly, then asks the named-pipe service to
        /// run boot-to-pelravel-winpe.cmd with no window. The result is the service's isExecuteOk,
        /// and a failed write returns false before any launch.
        /// </summary>
        private bool ExecutePELRAVELRecovery()
        {
            bool PELRAVELRecoverySuccessful = false;
            string RecoveryTXTPath = "c:\\boot-to-pelravel-winpe.cmd";

            if (!CopyRecoveryFileToRelativeFolder())
                return false;

            try
            {
                // Rebuilt from BaseDirectory so that the existence check below looks at the file
                // CopyRecoveryFileToRelativeFolder just wrote.
                RecoveryTXTPath = AppDomain.CurrentDomain.BaseDirectory + @"boot-to-pelravel-winpe.cmd";
            }
            catch
            {

            }

            if (File.Exists(RecoveryTXTPath))
            {
                try
                {
                    int exitCode = -1;
                    bool isExecuteOk = false;

                    NativeNamedPipeClient.RunExecutableByService(new ProcessStartInfo
                    {
                        FileName = AppDomain.CurrentDomain.BaseDirectory + @"boot-to-pelravel-winpe.cmd",
                        Arguments = "",
                        CreateNoWindow = true
                    }, out exitCode, out isExecuteOk);

                    PELRAVELRecoverySuccessful = isExecuteOk;

                }
                catch
                {
                    PELRAVELRecoverySuccessful = false;
                }
            }
            return PELRAVELRecoverySuccessful;
        }

        /// <summary>
        /// Overwrites both files from the embedded resources on every call, so an existing copy is
        /// always replaced; any write failure is logged and returns false.
        /// </summary>
        private bool CopyRecoveryFileToRelativeFolder()
        {
            bool CopyRecoveryFileToRelativeFolderSuccessful = false;
            try
            {
                File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + @"boot-to-pelravel-winpe.cmd", Properties.Resources.boot_to_pelravel_winpe);
                File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + @"ReadGUID.vbs", Properties.Resources.ReadGUID);
                CopyRecoveryFileToRelativeFolderSuccessful = true;
            }
            catch(Exception exception)
            {
                Console.WriteLine(@"PELRAVEL Recovery : " + exception.ToString());
                LogToFile.WriteLine(@"Failed to cpoy boot-to-pelravel-winpe.cmd and ReadGUID.vbs.");
                CopyRecoveryFileToRelativeFolderSuccessful = false;
            }
            return CopyRecoveryFileToRelativeFolderSuccessful;
        }


        /// <summary>
        /// Dispatches on mode. "W" writes a string value, "R" returns a value read through the
        /// named-pipe service, "Delete" removes one value, and any other mode deletes the whole
        /// PELRAVEL Recovery key under WOW6432Node. Replies are text such as "True", "False",
        /// "Null" or the value read.
        /// </summary>
        private string RWRegistry(string sRegistryPath, string sRegistryName, string sRegistryValue, string RWriteDelete)
        {
            if (RWriteDelete == "W")
            {
                try
                {
                    // Registry.SetValue takes a full key name beginning with a root such as
                    // HKEY_LOCAL_MACHINE and creates the key if it is missing; a path without a
                    // valid root, or denied access, ends in the catch as "False".
                    Registry.SetValue(sRegistryPath, sRegistryName, sRegistryValue, RegistryValueKind.String);
                    return "True";
                }
                catch
                {
                    return "False";
                }

            }
            else if (RWriteDelete == "R")
            {
                try
                {
                    bool bDataExist = false;
                    // This mode reads RPSessionInterval under the SystemRestore key through the
                    // pipe service and returns the text it gets back.
                    string sValue = NativeNamedPipeClient.ReadRegistry(NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", "RPSessionInterval", out bDataExist); //Call NamedPipeService read registry value.
                    return sValue;
                }
                catch (Exception exception)
                {
                    Console.WriteLine(@"SystemRestore RW registry failed: " + exception.ToString());
                    return "False";
                }
            }
            else if (RWriteDelete == "Delete")
            {
                try
                {
                    // Opens the 64-bit view explicitly, so callers put WOW6432Node in the path to
                    // reach 32-bit keys.
                    using (RegistryKey hkey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        using (RegistryKey subKey = hkey.OpenSubKey(sRegistryPath, true))
                        {
                            // When the key cannot be opened, deletion is still attempted through
                            // the pipe service and through C_Registry under Component\PELRAVEL
                            // Recovery; each result is only logged, and "Null" is returned
                            // whatever they report.
                            if (subKey == null)
                            {
                                LogToFile.WriteLine(@"PELRAVEL Recovery key doesn't exist, does't delete.");
                                bool DeleteSuccessful = NativeNamedPipeClient.DeleteRegistry(NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, sRegistryPath, sRegistryName); //Call NamedPipeService delete registry value.
                                LogToFile.WriteLine($@"Call namepipe delete registry result: {DeleteSuccessful}.");
                                bool IsSuccessfull = CS_CommonAPI.C_Registry.DeleteKey(@"Component\PELRAVEL Recovery", sRegistryName);
                                LogToFile.WriteLine($@"Call CS_CommonAPI.C_Registry.DeleteKey: {IsSuccessfull}.");

                                return "Null";
                            }
                            else
                            {
                                // RegistryKey.DeleteValue throws when the value does not exist, so
                                // a key without it answers "False" through the catch.
                                subKey.DeleteValue(sRegistryName);
                                subKey.Close();
                                LogToFile.WriteLine(@"PELRAVEL Recovery delete registry success.");
                                return "True";
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    LogToFile.WriteLine(@"PELRAVEL Recovery delete registry exception: " + exception.Message + ".");
                    return "False";
                }
            }
            else
            {
                // An absent key counts as success, and an existing key is removed with its whole
                // subtree. "False" comes back when the delete throws or the second open does not
                // find the key.
                string RIDRegistryPath64 = @"SOFTWARE\WOW6432Node\PELRAVEL Recovery";
                using (RegistryKey RIDKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RIDRegistryPath64, true))
                {
                    if (RIDKey == null)
                        return "True";

                    RIDKey.Close();
                    using (RegistryKey HKLM = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\", true))
                    using (RegistryKey RecoveryKey = HKLM.OpenSubKey(@"PELRAVEL Recovery"))
                    {
                        if (RecoveryKey != null)
                        {
                            try
                            {
                                HKLM.DeleteSubKeyTree(@"PELRAVEL Recovery");
                                return "True";
                            }
                            catch
                            {
                                return "False";
                            }
                        }
                    }
                }
                return "False";
            }
        }


        /// <summary>
        /// Keeps the host's callback in DataCenter; this class itself never invokes it.
        /// </summary>
        public void Transfer_ToAPI(CS_CommonAPI.CommandHandler FeedBackHandler)
        {
            DataCenter.Transfer_ToAPI = FeedBackHandler;
        }

        /// <summary>
        /// Host event hooks: USB and power events are only written to the console, and process
        /// changes are ignored.
        /// </summary>
        public void USB_Event_Arrived(CS_CommonAPI.USBEventType EventType, string DeviceID)
        {
            Console.WriteLine(@"USB_Event_Arrived : " + EventType.ToString() + ", " + DeviceID);
        }
        public void Power_Event_Arrived(CS_CommonAPI.PowerEventType EventType)
        {
            Console.WriteLine(@"Power_Event_Arrived : " + EventType.ToString());
        }

        public void ProcessChange_Event_Arrived(string Type, string Process_Name, int Process_ID)
        {
        }
        #endregion

        #region    run in API
        #endregion
    }
}
