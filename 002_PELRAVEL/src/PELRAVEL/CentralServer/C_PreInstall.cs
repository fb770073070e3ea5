/*
 * Downloads a pre-install manifest from the platform web site and drops entries the online API
 * list doesn't name. It orders the rest by that list's priority, then downloads and hash-checks
 * each supported file, runs the uninstall pass, and finally executes the downloaded installers.
 * Progress is published by writing codes into the shared DataCenter.NewEventStatus (ID_1 301 for
 * pre-install, 401 for uninstall) and DataCenter.CurSDKStatus. The manifest lives in the
 * PreInstallData field and is edited in place: Priority, IsSupport and FileType are overwritten so
 * the later install pass knows which entries to skip. Once the main try block is entered, its
 * finally removes the whole working folder and the IsPreInstall registry entry, whatever happened
 * inside.
 */
using CS_CommonAPI;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PELRAVEL.CentralServer
{
    class C_PreInstall
    {
        /// <summary>
        /// Manifest version suffix put into the download URL; with "v2" the file requested is
        /// Define_PreInstall_v2.dat.
        /// </summary>
        private string DatVer = "v2";     
        /// <summary>
        /// Working folder for the manifest and every downloaded file; the trailing backslash lets
        /// names be appended directly, and the folder is deleted recursively once the main try
        /// block ends.
        /// </summary>
        private string Path_PreInstall = DataCenter.PlatformInfo.Path_DC_Root + "PreInstall\\";

        /// <summary>
        /// Parsed manifest whose List_Data is filtered, sorted and mutated in place, so the index i
        /// used in both passes refers to the same entry in the list and in the status arrays.
        /// </summary>
        private Define_PreInstall PreInstallData;

        #region Main Method
        /// <summary>
        /// Runs the whole job on a thread-pool task and blocks in task.Wait() until it ends, so
        /// callers see it as synchronous; errors inside the main try block are logged rather than
        /// rethrown.
        /// </summary>
        internal void Process_Main()
        {
            Task task = Task.Run(() =>
            {
                bool rDownloadStatus = false;

                DataCenter.NewEventStatus.ID_1 = 301;
                // ID_2 2 marks the manifest download as started; 3, 4 and 5 below report a failed
                // download, empty content and a parse failure.
                DataCenter.NewEventStatus.ID_2 =  2;

                /* Download */
                for (int j = 1; j < 4; j++)
                {
                    // Up to three attempts (j = 1..3); NB platforms fetch from an /NB/ subfolder,
                    // e.g. .../NB/Define_PreInstall_v2.dat, and either way the file is saved
                    // locally as Define_PreInstall.dat.
                    if (CS_CommonAPI.DataCenter.Platform_Type == Enum_Platform.NB)
                    {
                        rDownloadStatus = C_Web.Download(DataCenter.PlatformInfo.WebSiteTargetUrl + "/NB/Define_PreInstall_" + DatVer + ".dat", Path_PreInstall, "Define_PreInstall.dat");
                    }
                    else
                    {
                        rDownloadStatus = C_Web.Download(DataCenter.PlatformInfo.WebSiteTargetUrl + "/Define_PreInstall_" + DatVer + ".dat", Path_PreInstall, "Define_PreInstall.dat");
                    }
                    if (rDownloadStatus)
                    {
                        break;
                    }
                    else
                    {
                        C_Log.Print("Download Preinstall data failed (" + j + ").");
                    }

                    // SpinUntil with a condition that never holds simply waits out its timeout,
                    // here 1000 ms; it is only reached after a failed attempt because success
                    // breaks first.
                    SpinWait.SpinUntil(() => false, 1000);
                }

                // This return happens before the try/finally below, so on this path the working
                // folder and the IsPreInstall entry are not cleaned up; the same holds for the
                // empty-content return.
                if (!rDownloadStatus)
                {
                    DataCenter.NewEventStatus.ID_1 = 301;
                    DataCenter.NewEventStatus.ID_2 =  3;
                    return;
                }

                /* Json convert to object */
                string rFileContent = C_File.GetFileContent(Path_PreInstall + "Define_PreInstall.dat");
                // Whitespace-only content counts as empty and reports ID_2 4 without attempting to
                // parse.
                if (string.IsNullOrWhiteSpace(rFileContent))
                {
                    DataCenter.NewEventStatus.ID_1 = 301;
                    DataCenter.NewEventStatus.ID_2 =  4;
                    return;
                }
                // Any deserialization exception is turned into null so a throw and a null result
                // share the same status 5 report.
                try
                {
                    PreInstallData = C_JSON.JSONDeSerializer<Define_PreInstall>(rFileContent);
                }
                catch
                {
                    PreInstallData = null;
                }
                if (PreInstallData == null)
                {
                    DataCenter.NewEventStatus.ID_1 = 301;
                    DataCenter.NewEventStatus.ID_2 =  5;
                    C_Log.Print("Parse preinstall file failed.");
                }

                string rLocalFileLocation = "";
                int rCurPreInstallIndex = -1;
                try
                {
                    DataCenter._Common.RefreshData();

                    // The three status rows (name, description, substep) are sized before
                    // unmatched entries are removed, so they can be longer than the final list;
                    // index i always stays inside them because the list only shrinks.
                    DataCenter.NewEventStatus.Content = new string[3][]{ new string[PreInstallData.List_Data.Count], /*Infomation   */
                                                                         new string[PreInstallData.List_Data.Count], /*Step        */
                                                                         new string[PreInstallData.List_Data.Count]};/*SubStep     */

                    /* Refresh Priority */
                    int rIndex;
                    for (int i = 0; i < PreInstallData.List_Data.Count; i++)
                    { 
                        // Matching is an exact, case-sensitive comparison of each online API Name
                        // with the entry's DisplayStr, and the first match supplies the priority.
                        rIndex = DataCenter._OnlineData.OnlineData.List_API.FindIndex(x => x.Name.Equals(PreInstallData.List_Data[i].DisplayStr));
                        if (rIndex == -1)
                        {
                            PreInstallData.List_Data[i].Priority = -1;
                        }
                        else
                        {
                            PreInstallData.List_Data[i].Priority = DataCenter._OnlineData.OnlineData.List_API[rIndex].Priority;
                        }
                    }
                    // Entries marked -1 are dropped, which covers entries with no online match and
                    // also any whose online priority is itself -1.
                    PreInstallData.List_Data.RemoveAll(x => x.Priority == -1);

                    /* Sort Priority */
                    PreInstallData.List_Data.Sort(delegate(PreInstall_Data x, PreInstall_Data y)
                    {
                        // Negating CompareTo sorts by descending priority, e.g. 3, 10, 5 becomes
                        // 10, 5, 3; List.Sort is not stable, so entries with equal priority can
                        // come out in any order.
                        return -x.Priority.CompareTo(y.Priority);
                    });

                    // The second condition keeps the loop running when the last entry is to be
                    // retried: with 3 entries and index 2 retried, i becomes 3 but
                    // rCurPreInstallIndex is 2, so the body resets i to 2 and processes that entry
                    // again.
                    for (int i = 0; i < PreInstallData.List_Data.Count || rCurPreInstallIndex > -1; i++)
                    {
                        if (rCurPreInstallIndex > -1)
                        {
                            // Jumps back to the entry chosen for retry and clears the marker so
                            // the following pass advances normally.
                            i = rCurPreInstallIndex;
                            rCurPreInstallIndex = -1;
                        }

                        switch (PreInstallData.List_Data[i].FileType)
                        {
                            // File types 1 and 2 are always treated as supported; any other type
                            // depends on ParseIsSupport over the entry's Support text.
                            case 1:
                            case 2:
                                PreInstallData.List_Data[i].IsSupport = true;
                                break;
                            default:
                                PreInstallData.List_Data[i].IsSupport = DataCenter._Common.ParseIsSupport(PreInstallData.List_Data[i].Support);
                                break;
                        }
                        if (PreInstallData.List_Data[i].IsSupport)
                        {
                            // Publishes the entry as code 2001 with its name and description, and
                            // fills slot i of each status row, starting the substep at 0001.
                            DataCenter.CurSDKStatus = "2001," + PreInstallData.List_Data[i].DisplayStr + "," + PreInstallData.List_Data[i].Description;
                            DataCenter.NewEventStatus.ID_1 = 301;
                            DataCenter.NewEventStatus.ID_2 = 101;
                            DataCenter.NewEventStatus.Content[0][i] = PreInstallData.List_Data[i].DisplayStr;
                            DataCenter.NewEventStatus.Content[1][i] = PreInstallData.List_Data[i].Description;
                            DataCenter.NewEventStatus.Content[2][i] = "0001";   /*Downloading*/
                            SpinWait.SpinUntil(() => false, 500);

                            // A null LocalPath means the file sits directly in the working folder;
                            // normalizing it to empty makes the later path builds and the install
                            // pass use the same location.
                            if (PreInstallData.List_Data[i].LocalPath == null) { PreInstallData.List_Data[i].LocalPath = ""; }
                            rLocalFileLocation = Path_PreInstall + PreInstallData.List_Data[i].LocalPath + PreInstallData.List_Data[i].Name;
                            /*remove old file*/
                            if (File.Exists(rLocalFileLocation))
                            {
                                // If an old copy cannot be deleted, the entry reports 7001 and
                                // continue skips its download, retry prompt and -99 mark, leaving
                                // FileType unchanged for the install pass.
                                try { File.Delete(rLocalFileLocation); }
                                catch
                                {
                                    DataCenter.NewEventStatus.Content[2][i] = "7001";   /*Remove old file failed*/
                                    SpinWait.SpinUntil(() => false, 500);
                                    continue;
                                }
                            }

                            C_Log.Print("Downloading preinstall " + PreInstallData.List_Data[i].Name + " file [" + PreInstallData.List_Data[i].FileType + "].");
                            Console.WriteLine("Downloading preinstall {0} file [{1}].", PreInstallData.List_Data[i].Name, PreInstallData.List_Data[i].FileType);

                            /* Begin download */
                            for (int retry = 1; retry < 4; retry++)
                            {
                                // Three attempts; the URL is the site root plus WebPath plus Name,
                                // and the file is saved under the working folder's LocalPath with
                                // the same name, i.e. at rLocalFileLocation.
                                rDownloadStatus = C_Web.Download(DataCenter.PlatformInfo.WebSiteTargetUrl + "" + PreInstallData.List_Data[i].WebPath + PreInstallData.List_Data[i].Name, Path_PreInstall + PreInstallData.List_Data[i].LocalPath, PreInstallData.List_Data[i].Name);
                                if (rDownloadStatus)
                                {
                                    DataCenter.NewEventStatus.ID_1 = 301;
                                    DataCenter.NewEventStatus.ID_2 = 101;
                                    // An empty or whitespace CRC skips verification, so the entry
                                    // stays at 0002.
                                    DataCenter.NewEventStatus.Content[2][i] = "0002";   /*Download Success*/
                                    /*Check CRC*/
                                    if (!string.IsNullOrWhiteSpace(PreInstallData.List_Data[i].CRC))
                                    {
                                        // Compares the text returned by C_File.GetSHA256 with the
                                        // manifest CRC using exact, case-sensitive Equals.
                                        if (C_File.GetSHA256(rLocalFileLocation).Equals(PreInstallData.List_Data[i].CRC))
                                        {
                                            DataCenter.NewEventStatus.ID_1 = 301;
                                            DataCenter.NewEventStatus.ID_2 = 101;
                                            DataCenter.NewEventStatus.Content[2][i] = "0003"; /* CRC Success */
                                            C_Log.Print("Preinstall check " + PreInstallData.List_Data[i].Name + " file ok.");
                                            Console.WriteLine("Preinstall check {0} file ok.", PreInstallData.List_Data[i].Name);
                                        }
                                        else
                                        {
                                            DataCenter.NewEventStatus.ID_1 = 301;
                                            DataCenter.NewEventStatus.ID_2 = 101;
                                            DataCenter.NewEventStatus.Content[2][i] = "7003"; /* CRC Fail */
                                            C_Log.Print("Preinstall check " + PreInstallData.List_Data[i].Name + " file CRC failed.");
                                            Console.WriteLine("Preinstall check {0} file CRC failed.", PreInstallData.List_Data[i].Name);
                                            // On a hash mismatch the file is removed, but the loop
                                            // still breaks and rDownloadStatus stays true, so the
                                            // entry is not marked -99; the install pass then finds
                                            // no file and reports 7001.
                                            try { File.Delete(rLocalFileLocation); }
                                            catch { }
                                        }
                                    }
                                    // Any successful download ends the retries, whether or not the
                                    // hash matched.
                                    break;
                                }
                                else
                                {
                                    DataCenter.NewEventStatus.ID_1 = 301;
                                    DataCenter.NewEventStatus.ID_2 = 101;
                                    DataCenter.NewEventStatus.Content[2][i] = "7002"; /*Download failed*/
                                    C_Log.Print("Preinstall download " + PreInstallData.List_Data[i].Name + " file failed (" + retry + ").");
                                    Console.WriteLine("Preinstall download  file failed ({0}).", PreInstallData.List_Data[i].Name, retry);
                                    SpinWait.SpinUntil(() => false, 1000);
                                }
                            }

                            // With IsNewStatus set, any entry not ending in 0002 or 0003 (a 7002
                            // download failure or a 7003 hash failure) pauses here with ID_2 102.
                            if (DataCenter.IsNewStatus)
                            {
                                if (!DataCenter.NewEventStatus.Content[2][i].Equals("0002") && !DataCenter.NewEventStatus.Content[2][i].Equals("0003"))
                                {
                                    DataCenter.NewEventStatus.ID_1 = 301;
                                    DataCenter.NewEventStatus.ID_2 = 102;

                                    // Polls once a second until another component sets
                                    // RetryPreInstall; there is no timeout, so both the task and
                                    // the blocked caller wait until that happens.
                                    while (!DataCenter.RetryPreInstall)
                                    {
                                        SpinWait.SpinUntil(() => false, 1000);
                                    }

                                    // PassRetry false schedules this same entry again through
                                    // rCurPreInstallIndex, while true moves on; both flags are
                                    // reset afterwards so the next prompt starts from false.
                                    if (!DataCenter.PassRetry)
                                    {
                                        rCurPreInstallIndex = i;
                                    }

                                    DataCenter.PassRetry = false;
                                    DataCenter.RetryPreInstall = false;
                                }
                            }

                            // A failed download that will not be retried is marked -99 so the
                            // install pass skips it.
                            if (!rDownloadStatus && rCurPreInstallIndex != i)
                            {
                                PreInstallData.List_Data[i].FileType = -99;
                            }

                            SpinWait.SpinUntil(() => false, 100);
                        }
                        else
                        {
                            // -98 marks unsupported entries so the install pass skips them.
                            PreInstallData.List_Data[i].FileType = -98;
                        }
                    }

                    /*Uninstall utility*/
                    SpinWait.SpinUntil(() => false, 500);
                    // UninstallApp replaces NewEventStatus.Content with its own one-row array,
                    // which is why Content is allocated again below before the install pass
                    // indexes it.
                    UninstallApp();
                    SpinWait.SpinUntil(() => false, 500);

                    /* Main Save*/
                    DataCenter.NewEventStatus.ID_1 = 301;
                    DataCenter.NewEventStatus.ID_2 = 201;
                    // Two rows (name, install substep) sized to the filtered list; slots of
                    // skipped entries stay null.
                    DataCenter.NewEventStatus.Content = new string[2][]{new string[PreInstallData.List_Data.Count], /*Infomation   */
                                                                        new string[PreInstallData.List_Data.Count]};/*SubStep     */

                    for (int i = 0; i < PreInstallData.List_Data.Count; i++)
                    {
                        // -99 and -98 come from the download pass; type 1 files are downloaded but
                        // never executed here, and they are removed along with the working folder
                        // at the end.
                        switch (PreInstallData.List_Data[i].FileType)
                        {
                            case -99:   /*DownloadFailed*/
                            case -98:   /*NotSupport*/
                            case  1:    /*Main*/
                                SpinWait.SpinUntil(() => false, 100);
                                continue;
                            default:
                                break;
                        }

                        try
                        {
                            DataCenter.CurSDKStatus = "1005," + PreInstallData.List_Data[i].DisplayStr + "," + PreInstallData.List_Data[i].Description;
                            DataCenter.NewEventStatus.Content[0][i] = PreInstallData.List_Data[i].DisplayStr;
                            DataCenter.NewEventStatus.Content[1][i] = "0001";/*Install*/
                            SpinWait.SpinUntil(() => false, 500);

                            rLocalFileLocation = Path_PreInstall + PreInstallData.List_Data[i].LocalPath + PreInstallData.List_Data[i].Name;
                            if (File.Exists(rLocalFileLocation))
                            {
                                DataCenter.NewEventStatus.Content[1][i] = "0002";/*Install*/
                                // A blank or whitespace Parameter is replaced by an empty argument
                                // string before execution.
                                if (string.IsNullOrWhiteSpace(PreInstallData.List_Data[i].Parameter))
                                {
                                    PreInstallData.List_Data[i].Parameter = "";
                                }

                                // Runs the installer with true as the third argument; only exit
                                // code 0 counts as success, any other value reports 7002.
                                int rInstallErrorLevel = C_Task.ExecuteTask(rLocalFileLocation, PreInstallData.List_Data[i].Parameter, true);
                                if (rInstallErrorLevel == 0)
                                {
                                    DataCenter.NewEventStatus.Content[1][i] = "0003";/*Success*/
                                    C_Log.Print(string.Format("Preinstall {0} is done [{1}].", PreInstallData.List_Data[i].DisplayStr, rInstallErrorLevel));
                                    Console.WriteLine("Preinstall {0} is done[{1}].", PreInstallData.List_Data[i].DisplayStr, rInstallErrorLevel);
                                }
                                else
                                {
                                    DataCenter.NewEventStatus.Content[1][i] = "7002";/*Failed*/
                                    C_Log.Print(string.Format("LU Install {0} failed. [{1}]", PreInstallData.List_Data[i].DisplayStr, rInstallErrorLevel));
                                    Console.WriteLine("LU Install {0} failed. [{1}]", PreInstallData.List_Data[i].DisplayStr, rInstallErrorLevel);
                                }
                                SpinWait.SpinUntil(() => false, 200);

                                // The installer file is deleted after it runs, whether it
                                // succeeded or failed, and deletion errors are ignored.
                                try { File.Delete(rLocalFileLocation); }
                                catch { }
                            }
                            else
                            {
                                // 7001 covers entries whose file was removed after a hash mismatch
                                // or was never written.
                                DataCenter.NewEventStatus.Content[1][i] = "7001";/*Not_Exist*/
                                C_Log.Print(string.Format("Preinstall {0} file is not exist.", PreInstallData.List_Data[i].DisplayStr));
                                Console.WriteLine("Preinstall {0} file is not exist.", PreInstallData.List_Data[i].DisplayStr);
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception for one entry is recorded as 7003 and the loop
                            // continues with the next entry.
                            DataCenter.NewEventStatus.Content[1][i] = "7003";/*Exception*/
                            C_Log.Print(string.Format("Preinstall {0} : {1}", PreInstallData.List_Data[i].DisplayStr, ex.ToString()));
                            Console.WriteLine("Preinstall {0} : {1}", PreInstallData.List_Data[i].DisplayStr, ex.ToString());
                        }
                        SpinWait.SpinUntil(() => false, 100);
                    }
                }
                catch (Exception ex)
                {
                    // Errors outside the per-entry handlers end both passes here and are only
                    // logged; cleanup still runs in finally.
                    C_Log.Print(string.Format("Preinstall exception : {0}", ex.ToString()));
                    Console.WriteLine("Preinstall exception : {0}", ex.ToString());
                }
                finally
                {
                    /*Delete*/
                    try { Directory.Delete(Path_PreInstall, true); }
                    catch { }

                    /*stop*/
                    C_Registry.DeleteKey(@"Component\SDK", "IsPreInstall");
                }
            });
            // Blocks until the task finishes; an exception thrown in the task body outside the try
            // block would surface here wrapped in an AggregateException.
            task.Wait();
        }

        /// <summary>
        /// Runs the uninstaller of each iType 1 entry in the online uninstall list whose install
        /// folder is found in the registry, reporting ID_1 401 with ID_2 1 at start, 2 per entry
        /// and 3 at the end; nothing, not even the end code, is reported when the list is null.
        /// </summary>
        internal void UninstallApp()
        {
            DataCenter.NewEventStatus.ID_1 = 401;
            DataCenter.NewEventStatus.ID_2 = 1;

            /*Process*/
            if (DataCenter._OnlineData.OnlineData.List_UninstallApp != null)
            {
                C_Log.Print("Detect old version software : Start");
                string rInstallPath = "";
                // One row of two slots: [0][0] holds the component name and [0][1] its step code
                // (0001 check, 0002 running, 0003 done, 7001 failed).
                DataCenter.NewEventStatus.Content = new string[1][] { new string[2] };
                foreach (Define_UninstallApp data in DataCenter._OnlineData.OnlineData.List_UninstallApp)
                {
                    if (data.iType == 1)
                    {
                        try
                        {
                            DataCenter.CurSDKStatus = "2002," + data.Component;
                            DataCenter.NewEventStatus.ID_1 = 401;
                            DataCenter.NewEventStatus.ID_2 = 2;
                            DataCenter.NewEventStatus.Content[0][0] = data.Component;
                            DataCenter.NewEventStatus.Content[0][1] = "0001";   /*Check Install Path*/

                            // WorkDir is read from the Wow6432Node view first, and from the native
                            // SOFTWARE\PELRAVEL key only when that result is blank.
                            rInstallPath = C_Registry.GetExternKeyValue(@"SOFTWARE\Wow6432Node\PELRAVEL\" + data.Component, "WorkDir");
                            if (string.IsNullOrWhiteSpace(rInstallPath))
                            {
                                rInstallPath = C_Registry.GetExternKeyValue(@"SOFTWARE\PELRAVEL\" + data.Component, "WorkDir");
                            }
                            // A trailing backslash is added when missing, e.g. D:\Tools becomes
                            // D:\Tools\, so the file name can be appended directly.
                            if (rInstallPath.Length > 0)
                            {
                                if (rInstallPath.LastIndexOf(@"\") != (rInstallPath.Length - 1))
                                {
                                    rInstallPath += @"\";
                                }
                            }

                            if (string.IsNullOrWhiteSpace(data.File))
                            {
                                // A missing File defaults to unins000.exe; this writes into the
                                // shared online data entry, so the default stays set for later
                                // readers.
                                data.File = "unins000.exe";
                            }

                            // Entries whose folder or uninstaller file is not found are skipped
                            // silently, leaving step 0001 in place.
                            if (!string.IsNullOrWhiteSpace(rInstallPath) && File.Exists(rInstallPath + data.File))
                            {
                                C_Log.Print("Uninstall : " + rInstallPath + data.File);

                                SpinWait.SpinUntil(() => false, 1000);
                                DataCenter.NewEventStatus.ID_1 = 401;
                                DataCenter.NewEventStatus.ID_2 = 2;
                                DataCenter.NewEventStatus.Content[0][1] = "0002";   /*Uninstall*/
                                // Exit code 0 means done; any other code reports 7001.
                                int rUninstallErrorLevel = C_Task.ExecuteTask(rInstallPath + data.File, data.Parameter, true);
                                if (rUninstallErrorLevel == 0)
                                {
                                    DataCenter.NewEventStatus.Content[0][1] = "0003";   /*Done*/
                                    C_Log.Print(string.Format("Uninstall {0} is done. [{1}]", data.Component, rUninstallErrorLevel));
                                }
                                else
                                {
                                    DataCenter.NewEventStatus.Content[0][1] = "7001";   /*Failed*/
                                    C_Log.Print(string.Format("Uninstall {0} failed. [{1}]", data.Component, rUninstallErrorLevel));
                                }
                                SpinWait.SpinUntil(() => false, 200);
                                // Set after any executed uninstaller, including one that returned
                                // a nonzero code.
                                DataCenter.IsRunUninstall = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception is reported as 7001 for that component and the loop
                            // moves on to the next entry.
                            DataCenter.NewEventStatus.ID_1 = 401;
                            DataCenter.NewEventStatus.ID_2 = 2;
                            DataCenter.NewEventStatus.Content[0][1] = "7001"; /*Failed*/
                            C_Log.Print(string.Format("Uninstall {0} failed. [{1}]", data.Component, ex.ToString()));
                        }
                    }
                }
                C_Log.Print("Detect old version software : Stop");

                DataCenter.NewEventStatus.ID_1 = 401;
                DataCenter.NewEventStatus.ID_2 = 3;/*end*/
            }
        }
        #endregion
    }
}
