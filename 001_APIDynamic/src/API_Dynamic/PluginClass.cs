/*
 * Runs a plugin that manages Windows System Restore. The host calls ComponentID,
 * Transfer_StructData and MainEntry, then sends UTF-8 byte commands to Transfer_Command.
 * Transfer_Command splits semicolon-separated requests and sends them to the scan, create,
 * restore, delete, drive-protection and tool-launch helpers. Create and restore run on background
 * threads and write their outcome to strSystemRestoreResult, which callers poll with a
 * "SystemRestoreResult" request. At startup a separate thread reads a package path from the
 * registry. If the package folder already exists there, it launches a notifier executable and
 * deletes the registry value at once; otherwise it installs a FileSystemWatcher that does the same
 * when the folder appears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using CS_CommonAPI;
using System.IO;
using System.Management;
using System.Threading.Tasks;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Globalization;
using Microsoft.Win32;
using NamedPipeClientLib;

namespace API_Dynamic
{
    /// <summary>
    /// Implements IPlugin_SDK. The instance fields below are written on the host's command path and
    /// then read or overwritten by the worker threads it starts.
    /// </summary>
    public class PluginClass : IPlugin_SDK
    {


        private const int ALT = 0xA4;
        private const int EXTENDEDKEY = 0x1;
        private const int KEYUP = 0x2;
        /// <summary>
        /// Process-wide logger shared by the startup, watcher and registry paths.
        /// </summary>
        private readonly LogWriter LogToFile = LogWriter.GlobalInstance;
        //===========================================
        [DllImport("Srclient.dll")]
        public static extern int SRRemoveRestorePoint(int index);


        private const uint Restore = 9;
        /// <summary>
        /// Starts as "failed" and stays there until a create or restore worker sets "true" or
        /// "false". Only a "reset" request puts it back to "failed". RunSystemRestore itself never
        /// writes it.
        /// </summary>
        private string strSystemRestoreResult = "failed";
        /// <summary>
        /// Passes the description from RunSystemRestore to the Process_Create thread. It is written
        /// before that thread starts.
        /// </summary>
        private string strSystemRestoreDescription = "";
        /// <summary>
        /// Passes the sequence number from RunSystemRestore to the Process_Restore thread. It is
        /// written before that thread starts.
        /// </summary>
        private int inSystemRestoreIndex = 0;
        /// <summary>
        /// Filled by Process_StartupEnable from the registry. It is the directory that
        /// Watch_Pro_UI_Created watches.
        /// </summary>
        private string userNamePackagePath = "";
        /// <summary>
        /// Folder name checked for under userNamePackagePath at startup. Watcher events also match
        /// it as a substring of their full path.
        /// </summary>
        private String packageName = "9426TELLAREL.BusinessCenter_kzh8wxbdkxb8p"; //PELRAVEL_Center_Pro
        /// <summary>
        /// Created by Watch_Pro_UI_Created and disposed by Watcher_Created once the package folder
        /// shows up.
        /// </summary>
        private FileSystemWatcher _FileSystemWatcher;
        /// <summary>
        /// Stores the ID in the static DataCenter so the rest of the component shares it.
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
        /// Builds the SystemRestore object and runs Process_Main synchronously before anything
        /// else. The "GetTimeTicks" and "UpdateAll" commands read that object, so MainEntry must
        /// run before they arrive.
        /// </summary>
        public int MainEntry()
        {
            DataCenter._systemRestore = new SystemRestore();
            DataCenter._systemRestore.Process_Main();         

            //process system restore enable at startup
            Thread th = new Thread(Process_StartupEnable);
            // The startup check runs on its own thread, so MainEntry returns without waiting for
            // the registry read or the directory test.
            th.Start();


            // Error stays 0 for WinForm, QtQuick and any unlisted platform; only the standard WPF
            // platform returns WPF_UI_Loaded. This reads PlatformInfo, so Transfer_StructData must
            // be called first.
            int Error = 0;
            switch (DataCenter.PlatformInfo.UI_Platform)
            {
                case (int)enumPlatform_Type.plat_WPF_Standard:
                    Error = (int)Error_Code.WPF_UI_Loaded;
                    break;
                case (int)enumPlatform_Type.plat_WinForm:
                    break;
                case (int)enumPlatform_Type.plat_QtQuick:
                    break;
            }

            return Error;
        }

        /// <summary>
        /// Registry.GetValue returns the "Failed" default when the value is absent, so that
        /// sentinel means there is no pending request. Any exception, including one from
        /// Path.Combine or the directory test, is logged and swallowed.
        /// </summary>
        private void Process_StartupEnable()
        {
            try
            {
                userNamePackagePath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\PELRAVEL\\One Dragon Center\\Component\\System Restore", "UserNamePkgPath", "Failed");

                if (userNamePackagePath != "Failed")
                {
                    // If the package folder is missing, a watcher waits for it. If it is present,
                    // the notifier runs now and the registry value is deleted, so the next startup
                    // takes the "Failed" branch.
                    if (!Directory.Exists(Path.Combine(userNamePackagePath, packageName)))
                    {
                        LogToFile.WriteLine("Package doesn't exist, run thread to add the file system watcher.");
                        Thread th = new Thread(Watch_Pro_UI_Created);
                        th.Start();
                    }
                    else
                    {
                        LogToFile.WriteLine("Package folder exist, do call MCP protocol and delete registry, avoid the system restore failed.");
                        C_Task.ExecuteTask(@"C:\Program Files (x86)\PELRAVEL\One Dragon Center\PELRAVEL.NotifyServer.exe", "ShowUI pelravel-bc:startup_restore_enable", false);
                        // Uses RWRegistry's "Delete" mode. That mode opens this relative path
                        // under the 64-bit HKLM view, so the explicit WOW6432Node segment is
                        // addressed directly.
                        RWRegistry(@"SOFTWARE\WOW6432Node\PELRAVEL\One Dragon Center\Component\System Restore", "UserNamePkgPath", "", "Delete");
                    }
                }
                else
                {
                    LogToFile.WriteLine("No userNamePackagePath flag. Do nothing.");
                }
            }
            catch (Exception ex)
            {
                LogToFile.WriteLine("System Restore Process_StartupEnable exception: " + ex.Message);
            }
        }

        /// <summary>
        /// The first block disposes any existing watcher, so the second block always builds a fresh
        /// one. The two blocks log their own errors, so a failed disposal does not stop the new
        /// watcher being created.
        /// </summary>
        private void Watch_Pro_UI_Created()
        {
            try
            {

                if (_FileSystemWatcher != null)
                {
                    _FileSystemWatcher.Dispose();
                    _FileSystemWatcher = null;
                    LogToFile.WriteLine("Watch UI release.");
                }
               
            }
            catch (Exception ex)
            {              

                LogToFile.WriteLine("Watch_Pro_UI_Created exception: " + ex.Message);
            }

            try
            {

                if (_FileSystemWatcher == null)
                {
                    _FileSystemWatcher = new FileSystemWatcher(userNamePackagePath);
                    LogToFile.WriteLine("Add file system watcher to " + userNamePackagePath + " folder.");


                    // Waiting on the task guarantees the Created handler is attached before
                    // EnableRaisingEvents turns events on.
                    Task.Factory.StartNew(() =>
                    {
                        _FileSystemWatcher.Created += Watcher_Created;
                    }).Wait();
                    // Events start flowing as soon as this is set. IncludeSubdirectories=false
                    // restricts notifications to direct children of userNamePackagePath.
                    _FileSystemWatcher.EnableRaisingEvents = true;
                    _FileSystemWatcher.IncludeSubdirectories = false;
                }
            }
            catch (Exception ex)
            {
                LogToFile.WriteLine("Watch UI exception error: " + ex.Message + ".");
            }

        }
        /// <summary>
        /// Runs on the watcher's callback thread and blocks it with Wait until the work finishes.
        /// The match is a substring test on the full path, so any created entry whose path contains
        /// packageName qualifies, including the folder itself.
        /// </summary>
        private void Watcher_Created(object sender, FileSystemEventArgs e)
        {
            Task.Factory.StartNew(() =>
            {
                if (e.FullPath.Contains(packageName))
                {
                    LogToFile.WriteLine("Watcher_Created contains 9426 package folder");
                    C_Task.ExecuteTask(@"C:\Program Files (x86)\PELRAVEL\One Dragon Center\PELRAVEL.NotifyServer.exe", "ShowUI pelravel-bc:startup_restore_enable", false);
                    LogToFile.WriteLine("Call PELRAVEL Center Pro  pelravel-bc:startup_restore_enable and remove watcher.");
                    // Unsubscribing before Dispose stops further Created callbacks from reaching
                    // this handler. The same registry delete as the startup path then clears the
                    // flag.
                    _FileSystemWatcher.Created -= Watcher_Created;
                    _FileSystemWatcher.Dispose();
                    LogToFile.WriteLine("Delete the UserNamePkgPath of registry.");
                    RWRegistry(@"SOFTWARE\WOW6432Node\PELRAVEL\One Dragon Center\Component\System Restore", "UserNamePkgPath", "", "Delete");
                }


            }).Wait();
        }

        /// <summary>
        /// mDataCenter exists only after a "UC_Loaded" command has created it, so Release does
        /// nothing before then.
        /// </summary>
        public void Release()
        {
            if (DataCenter.mDataCenter != null)
                DataCenter.mDataCenter.Release();
        }

        #region "Message Transfer"
        /// <summary>
        /// Stores the platform info that MainEntry reads to choose its return code.
        /// </summary>
        public void Transfer_StructData(Struct_PlatformInfo PlatformInfo)
        {
            DataCenter.PlatformInfo = PlatformInfo;
        }

        /// <summary>
        /// Null or empty input, or any request that matches nothing, yields a single zero byte. For
        /// example, "SystemRestore;create;0;My pointJR661212A" splits into four fields and returns
        /// the bytes of "failed" while creation runs in the background.
        /// </summary>
        public byte[] Transfer_Command(byte[] SourceData)
        {
            if (SourceData != null && SourceData.Length > 0)
            {
                // Compares the first 8 bytes with the version command and parses the remaining
                // bytes as UTF-8 into a Version. Parse errors go to the console, and control falls
                // through to the text handling below in every case.
                if (C_API.CompareBytes(SourceData, DataCenter.CMD_SendUWP_Version, 0, 8) == 0)
                {
                    try
                    {
                        byte[] CMD_Hex = new byte[SourceData.Length - 8];
                        Array.Copy(SourceData, 8, CMD_Hex, 0, CMD_Hex.Length);
                        string val = System.Text.Encoding.UTF8.GetString(CMD_Hex);
                        Version ver = Version.Parse(val);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }

                string sourceData = Encoding.UTF8.GetString(SourceData);
                // Semicolon requests use field 0 as the command. Fewer than four fields returns
                // "false". Four or more fields with an unknown command fall through to the
                // plain-text switch, which cannot match a string containing ';', so the result is
                // a single zero byte.
                if (sourceData.Contains(";"))
                {
                    string[] resultArray = sourceData.Split(';');
                    string strResult = "";
                    string strPkgResult = "";
                    if (resultArray.Length >= 4)
                    {
                        switch (resultArray[0])
                        {
                            case "SystemRestore":
                                // The third field must be a decimal integer; Convert.ToInt32
                                // throws otherwise, and nothing in this method catches it.
                                int index = Convert.ToInt32(resultArray[2]);
                                // Because ';' separates fields, a description carries semicolons
                                // as this token and gets them back here. For example, "a JR661212
                                // b" becomes "a ; b".
                                if (resultArray[3].Contains("JR661212"))
                                    resultArray[3] = resultArray[3].Replace("JR661212", ";");

                                strResult = RunSystemRestore(resultArray[1], index, resultArray[3]);

                                return Encoding.UTF8.GetBytes(strResult);
                            case "SystemRestoreRwRegistry":
                                // RWRegistry takes its mode from the fifth field, so this request
                                // needs path, name, value and mode after the command name.
                                strPkgResult = RWRegistry(resultArray[1], resultArray[2], resultArray[3], resultArray[4]);
                                return Encoding.UTF8.GetBytes(strPkgResult);
                            case "SystemRestoreResult":
                                // "reset" sets the result back to "failed" before returning it, so
                                // the next poll reflects only a later create or restore.
                                if (resultArray[1] == "reset")
                                    strSystemRestoreResult = "failed";
                                return Encoding.UTF8.GetBytes(strSystemRestoreResult);
                        }
                    }
                    else
                        return Encoding.UTF8.GetBytes("false");
                }
                // Plain-text commands without ';' are matched on the whole decoded string.
                switch (Encoding.UTF8.GetString(SourceData))
                {
                    // Local Control Purpose
                    case "UC_Loaded":
                        // The data center is created lazily on the first "UC_Loaded". If its
                        // constructor throws, the reply is an error message instead of a count.
                        if (DataCenter.mDataCenter == null)
                        {
                            try
                            {
                                //新增功能計數
                                DataCenter.mDataCenter = new MiscellaneousDataCenter();
                            }
                            catch
                            {
                                return Encoding.UTF8.GetBytes("Failed to create object.");
                            }
                        }
                        if (DataCenter.mDataCenter != null)
                        {
                            // Each "UC_Loaded" adds 1 to the P024 counter, including the one that
                            // created the data center.
                            DataCenter.mDataCenter.DataCount("P024", 1);
                            return Encoding.UTF8.GetBytes("increase count of P024");
                        }
                        break;
                    case "GetTimeTicks":
                        // Reads the SystemRestore object that MainEntry created.
                        return Encoding.UTF8.GetBytes(DataCenter._systemRestore.CurCounts.ToString());
                    case "UpdateAll":
                        // Returns the monitor text held by SystemRestore unchanged.
                        string strResult = DataCenter._systemRestore._perfMonData;
                        Console.WriteLine("Assign monitor data to return value");
                        return Encoding.UTF8.GetBytes(strResult);
                }

            }
            // Default reply of one zero byte for anything unrecognised.
            return new byte[1];
        }


        /// <summary>
        /// "create" and "restore" start a thread and return "failed" at once; callers then poll
        /// "SystemRestoreResult" for "true" or "false". "delete", "scan", "restoreDriveoOpen" and
        /// "openWindowsDefaultRestore" finish before returning. An unknown cmd returns "false".
        /// </summary>
        private string RunSystemRestore(string cmd, int index, string description)
        {
            string strResult = "false";
            switch (cmd)
            {
                // create restore point
                case "create":
                    strResult = "failed";
                    // Stored in a field before the thread starts because Thread's entry point
                    // takes no argument. Overlapping create requests share this one field.
                    strSystemRestoreDescription = description;
                    Thread t1 = new Thread(Process_Create);
                    t1.Start();
                    break;
                // delete restore point by index
                case "delete":
                    strResult = DeleteSystemRestorePoint(index);
                    break;
                // restore by index
                case "restore":
                    strResult = "failed";
                    // Same field handoff as create: Process_Restore reads the index after this
                    // assignment.
                    inSystemRestoreIndex = index;
                    Thread t = new Thread(Process_Restore);
                    t.Start();
                    break;
                case "scan":
                    strResult = ScanSystemRestorePoint();
                    break;
                case "restoreDriveoOpen":
                    // An index of 1 enables protection on every fixed drive; any other value
                    // disables it.
                    strResult = SwitchDriveSystemProtection(index);
                    break;
                case "openWindowsDefaultRestore":
                    strResult = OpenWindowsDefaultSystemRestoreTool();
                    break;
            }
            return strResult;
        }

        private void Process_Restore()
        {
            RestoreSystemRestorePoint(inSystemRestoreIndex);
        }

        private void Process_Create()
        {
            CreateSystemRestorePoint(strSystemRestoreDescription);
        }

        /// <summary>
        /// If the protection dialog is already running, this returns "true" without launching it or
        /// bringing it forward. Otherwise the executable is looked for in the system folder, then
        /// in Environment.SystemDirectory, then under %windir%\System32. Failing all three, the
        /// Sysnative path is used without an existence check.
        /// </summary>
        private string OpenWindowsDefaultSystemRestoreTool()
        {
            Process[] specialProc = Process.GetProcessesByName("SystemPropertiesProtection");
            if (specialProc.Length > 0)
            {
                return "true";
            }
            else
            {

                string processPath = "";
                if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\SystemPropertiesProtection.exe"))
                {
                    processPath = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\SystemPropertiesProtection.exe";
                }
                else if (File.Exists(Environment.SystemDirectory + "\\SystemPropertiesProtection.exe"))
                {
                    processPath = Environment.SystemDirectory + "\\SystemPropertiesProtection.exe";
                }
                else if (File.Exists(Environment.GetEnvironmentVariable("windir") + "\\System32\\SystemPropertiesProtection.exe"))
                {
                    processPath = Environment.GetEnvironmentVariable("windir") + "\\System32\\SystemPropertiesProtection.exe";
                }
                else
                {
                    processPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\Sysnative\\SystemPropertiesProtection.exe";
                }

                try
                {
                    int processPID = -1;
                    Process restoreProc = new Process();
                    restoreProc.StartInfo.FileName = processPath;
                    DateTime StartTime = System.DateTime.Now;
                    bool bSuccess;
                    // The executable is started by the named-pipe service client, not by
                    // Process.Start; restoreProc only carries the StartInfo.
                    NamedPipeClientLib.NativeNamedPipeClient.RunExecutableByService(restoreProc.StartInfo, out processPID, out bSuccess);
                    if (bSuccess == true)
                    {
                        Process[] procs = Process.GetProcessesByName("SystemPropertiesProtection");
                        if (procs != null && procs.Length > 0)
                        {
                            foreach (Process proc in procs)
                            {
                                DateTime started = proc.StartTime;
                                // Brings forward the first matching process that started after
                                // StartTime and within 1000 ms of it. For example, StartTime
                                // 10:00:00.000 and a process started at 10:00:00.400 gives 400 ms,
                                // which qualifies. The return value reflects only bSuccess,
                                // lowercased.
                                if (started > StartTime)
                                {
                                    if (proc.StartTime.Subtract(StartTime).TotalMilliseconds < 1000)
                                    {
                                        SetForegroundWindow(proc.MainWindowHandle);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    return bSuccess.ToString().ToLower();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("NB: API_System Restore : " + ex.ToString());
                    return "false";
                }

            }
        }

        [DllImport("USER32.DLL")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("USER32.DLL", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Walks the fixed, ready drives in DriveInfo order and calls the WMI SystemRestore Enable
        /// or Disable for each. It returns "false" at the first non-zero ReturnValue, and drives
        /// already changed keep their new state. With no fixed drives it returns "true".
        /// </summary>
        private string SwitchDriveSystemProtection(int index)
        {
            DriveInfo[] allDrives = DriveInfo.GetDrives();
            foreach (var drive in allDrives)
            {
                if (drive.DriveType.ToString() == "Fixed" && drive.IsReady == true)
                {
                    if (index == 1)
                    {
                        ManagementClass mgmtClass = new ManagementClass("root\\DEFAULT", "SystemRestore", null);
                        ManagementBaseObject inParams = mgmtClass.GetMethodParameters("Enable");
                        // WaitTillEnabled makes the Enable call block until protection is on for
                        // that drive.
                        inParams["WaitTillEnabled"] = true;
                        inParams["Drive"] = drive.Name;

                        ManagementBaseObject outParams = mgmtClass.InvokeMethod("Enable", inParams, null);

                        int ReturnValue = Convert.ToInt32(outParams["ReturnValue"]);

                        if (ReturnValue != 0)
                        {
                            return "false";
                        }
                    }
                    else
                    {
                        ManagementClass mgmtClass = new ManagementClass("root\\DEFAULT", "SystemRestore", null);
                        ManagementBaseObject inParams = mgmtClass.GetMethodParameters("Disable");
                        inParams["Drive"] = drive.Name;
                        ManagementBaseObject outParams = mgmtClass.InvokeMethod("Disable", inParams, null);

                        int ReturnValue = Convert.ToInt32(outParams["ReturnValue"]);

                        if (ReturnValue != 0)
                        {
                            return "false";
                        }
                    }


                }
            }
            return "true";
        }

        #region "Scan"
        /// <summary>
        /// Reads every WMI SystemRestore instance into CRestorePoint objects and serialises the
        /// list to JSON with DataContractJsonSerializer; no points gives an empty JSON array. Only
        /// ManagementException is turned into "false"; other exceptions propagate to
        /// Transfer_Command.
        /// </summary>
        private string ScanSystemRestorePoint()
        {
            List<CRestorePoint> restorePoints = new List<CRestorePoint>();
            try
            {

                ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("root\\DEFAULT", "SELECT * FROM SystemRestore");

                foreach (ManagementObject obj in moSearcher.Get())
                {
                    // ManagementDateTimeConverter turns the WMI DMTF timestamp into a DateTime.
                    // Date and time are then formatted with the invariant culture, so the output
                    // does not depend on the machine locale.
                    DateTime CreationTime = ManagementDateTimeConverter.ToDateTime(obj["CreationTime"].ToString());
                    string date = CreationTime.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                    string time = CreationTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

                    restorePoints.Add(new CRestorePoint
                    {
                        Date = date,
                        Time = time,
                        Description = obj["Description"].ToString(),
                        EventType = Convert.ToInt16(obj["EventType"].ToString()),
                        RestorePointType = Convert.ToInt16(obj["RestorePointType"].ToString()),
                        SequenceNumber = Convert.ToInt16(obj["SequenceNumber"].ToString())
                    });
                }
            }
            catch (ManagementException)
            {
                return "false";
            }

            string SRs = string.Empty;
            using (MemoryStream ms = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(restorePoints.GetType());
                serializer.WriteObject(ms, restorePoints);
                byte[] jsonDataBytes = ms.ToArray();
                SRs = Encoding.UTF8.GetString(jsonDataBytes, 0, jsonDataBytes.Length);
            }
            return SRs;
        }
        #endregion

        #region "Restore"
        /// <summary>
        /// Runs on the restore thread. It passes index as the WMI SequenceNumber and records "true"
        /// only when ReturnValue is 0; a non-zero value or any exception records "false".
        /// </summary>
        private void RestoreSystemRestorePoint(int index)
        {
            try
            {
                ManagementClass mgmtClass = new ManagementClass("root\\DEFAULT", "SystemRestore", null);

                ManagementBaseObject inParams = mgmtClass.GetMethodParameters("Restore");
                inParams["SequenceNumber"] = index;

                ManagementBaseObject outParams = mgmtClass.InvokeMethod("Restore", inParams, null);

                int ReturnValue = Convert.ToInt32(outParams["ReturnValue"]);

                if (ReturnValue != 0)
                {
                    strSystemRestoreResult = "false";
                    return;
                }
            }
            catch
            {
                strSystemRestoreResult = "false";
                return;
            }
            strSystemRestoreResult = "true";
        }
        #endregion
        #region "Delete"
        /// <summary>
        /// Calls SRRemoveRestorePoint directly and returns its outcome synchronously. A result of 0
        /// becomes "true". Any other value, or an exception such as a failed DLL load (mapped to
        /// -1), becomes "false".
        /// </summary>
        private string DeleteSystemRestorePoint(int index)
        {
            int nResult = -1;
            try
            {
                nResult = SRRemoveRestorePoint(index);
            }
            catch
            {
                nResult = -1;
            }


            if (nResult != 0)
            {

                return "false";
            }
            else
            {

                return "true";
            }
        }
        #endregion
        #region "Create"
        /// <summary>
        /// Runs on the create thread and records "true" only when CreateRestorePoint's ReturnValue
        /// is 0. Any exception records "false".
        /// </summary>
        private void CreateSystemRestorePoint(string description)
        {
            try
            {
                ManagementClass mgmtClass = new ManagementClass("root\\DEFAULT", "SystemRestore", null);

                ManagementBaseObject inParams = mgmtClass.GetMethodParameters("CreateRestorePoint");

                inParams["Description"] = description;
                inParams["EventType"] = 100;
                inParams["RestorePointType"] = 0x10;

                ManagementBaseObject outParams = mgmtClass.InvokeMethod("CreateRestorePoint", inParams, null);

                int ReturnValue = Convert.ToInt32(outParams["ReturnValue"]);

                if (ReturnValue != 0)
                {
                    strSystemRestoreResult = "false";
                }
                else
                {
                    strSystemRestoreResult = "true";
                }
            }
            catch
            {
                strSystemRestoreResult = "false";
            }
        }
        #endregion
        /// <summary>
        /// Behaviour depends on RWriteDelete: "W" writes a string value, "R" reads a fixed System
        /// Restore value through the named-pipe service, and "Delete" removes a value. Any other
        /// mode removes the whole WOW6432Node "System Restore" key tree. Results are "True",
        /// "False", "Null" or the read string.
        /// </summary>
        private string RWRegistry(string sRegistryPath, string sRegistryName, string sRegistryValue, string RWriteDelete)
        {
            if (RWriteDelete == "W")
            {
                try
                {
                    // Registry.SetValue needs the path to begin with a hive name such as
                    // HKEY_LOCAL_MACHINE and creates missing keys. An invalid root throws, and the
                    // catch turns that into "False".
                    Registry.SetValue(sRegistryPath, sRegistryName, sRegistryValue, RegistryValueKind.String);
                    return "True";
                }
                catch
                { return "False"; }
            }
            else if (RWriteDelete == "R")
            {
                try
                {

                    bool b_result;//read registry return result
                    string s_registry_value;
                    // Ignores the path, name and value arguments and returns whatever string the
                    // service reads.
                    s_registry_value = NativeNamedPipeClient.ReadRegistry(NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", "RPSessionInterval", out b_result);

                    return s_registry_value;

                }
                catch (Exception ex)
                {
                    LogToFile.WriteLine("SystemRestore R registry failed: " + ex.Message);
                    return "False";
                }
            }
            else if (RWriteDelete == "Delete")
            {
                try
                {
                    using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        using (RegistryKey subKey = localKey.OpenSubKey(sRegistryPath, true))
                        {
                            // A null subKey means the key is not present in the 64-bit view. The
                            // delete is then passed to the service and to the CS_CommonAPI helper,
                            // and "Null" is returned whatever they report. When the key exists,
                            // DeleteValue throws if the value is absent, and the catch turns that
                            // into "False".
                            if (subKey == null)
                            {
                                LogToFile.WriteLine("SystemRestore key doesn't exist, does't delete. Call namepipe");
                                //Service delete registry
                                bool value = NativeNamedPipeClient.DeleteRegistry(NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, sRegistryPath, sRegistryName);
                                LogToFile.WriteLine(String.Format("Call namepipe delete registry result: {0}.", value));
                                value = CS_CommonAPI.C_Registry.DeleteKey(@"Component\System Restore", sRegistryName);
                                LogToFile.WriteLine(String.Format("Call CS_CommonAPI.C_Registry.DeleteKey: {0}.", value));
                                return "Null";
                            }
                            else
                            {
                                /* Delete the value. */
                                subKey.DeleteValue(sRegistryName);
                                subKey.Close();
                                LogToFile.WriteLine("SystemRestore delete registry success.");
                                return "True";
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogToFile.WriteLine("SystemRestore delete registry exception: " + ex.Message + ".");
                    return "False";
                }
            }
            else
            {
                //check work with PELRAVEL.NotifyServer check file system
                string path = @"SOFTWARE\WOW6432Node\System Restore";
                // Returns "True" when the key is already gone, so repeated calls report success.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true))
                {
                    if (key == null)
                    {
                        return "True";
                    }
                    key.Close();

                    // Reopens the parent key so the child tree can be removed with
                    // DeleteSubKeyTree.
                    using (RegistryKey key2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\", true))
                    {
                        if (key2.OpenSubKey("System Restore") != null)
                        {
                            try
                            {
                                key2.DeleteSubKeyTree("System Restore");
                                return "True";
                            }
                            catch (Exception ex)
                            {
                                LogToFile.WriteLine("SystemRestore RWRegistry other exception: " + ex.Message + ".");
                                return "False";
                            }
                        }
                    }
                }
                // Reached only when the parent no longer has the child, for example if it
                // disappeared between the two opens.
                return "False";
            }

        }

        /// <summary>
        /// Starts the recovery executable under the Windows folder if it exists, and returns true
        /// once Start succeeds. WaitForExit(0) does not wait, so the exit status is never observed.
        /// A missing file or a failed Start returns false.
        /// </summary>
        public bool ExecuteBurnRecovery()
        {
            string processPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\RE_DRIVE\\RECOVERY\\BurnRecovery.exe";

            if (!File.Exists(processPath))
            {
                processPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\RE_DRIVE\\RECOVERY\\BurnRecovery.exe";
            }

            bool bResult = false;
            if (File.Exists(processPath))
            {
                try
                {
                    Process Proc = new Process()
                    {
                        StartInfo = { FileName = processPath, UseShellExecute = false }
                    };
                    Proc.Start();
                    Proc.WaitForExit(0);
                    bResult = true;
                    return bResult;
                }
                catch
                {
                    return bResult;
                }
            }
            else
            {
                return bResult;
            }
        }

        /// <summary>
        /// Stores the host's feedback callback in DataCenter for code that reports back to the
        /// host.
        /// </summary>
        public void Transfer_ToAPI(CommandHandler FeedBackHandler)
        {
            DataCenter.Transfer_ToAPI = FeedBackHandler;
        }
        #endregion

        #region "Event Arrived"
        /// <summary>
        /// USB events are only written to the console.
        /// </summary>
        public void USB_Event_Arrived(USBEventType EventType, string DeviceID)
        {
            Console.WriteLine("USB_Event_Arrived : " + EventType.ToString() + ", " + DeviceID);
        }

        /// <summary>
        /// Power events are only written to the console.
        /// </summary>
        public void Power_Event_Arrived(PowerEventType EventType)
        {
            Console.WriteLine("Power_Event_Arrived : " + EventType.ToString());
        }
        #endregion

        /// <summary>
        /// Process change notifications are accepted and ignored.
        /// </summary>
        public void ProcessChange_Event_Arrived(string Type, string Process_Name, int Process_ID)
        {
        }
    }
}
