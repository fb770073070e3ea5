/*
 * Holds the service's shared state as static members: install paths, the plug-in loader, setup
 * data objects and runtime flags. Other classes read and write these fields directly. For example,
 * the watcher handlers walk DynamicLoading.List_IPlugin_SDK and launch programs from
 * PlatformInfo.Path_DC_Root. The path properties are recomputed on each read, and the setup
 * objects stay null until code elsewhere assigns them.
 */
using System;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

using CS_CommonAPI;

namespace PELRAVEL.CentralServer
{
    static class DataCenter
    {
        #region === PlatformInfo ===

        static internal Struct_PlatformInfo PlatformInfo;

        /// <summary>
        /// Path_SDK_Data appends "Data\" directly to this value, so it relies on the trailing
        /// separator that BaseDirectory returns.
        /// </summary>
        static internal string Path_SDK_Root
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        static internal string Path_SDK_Data
        {
            get { return Path_SDK_Root + @"Data\"; }
        }

        /// <summary>
        /// Appends a PELRAVEL folder to the all-users application data folder. The result ends in a
        /// backslash so file names can be added directly.
        /// </summary>
        static internal string Path_ProgramData
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\PELRAVEL\";
            }
        }

        /// <summary>
        /// Created when the class is first used. Its List_IPlugin_SDK is the list every watcher
        /// handler iterates.
        /// </summary>
        static internal C_DynLoad_SDK DynamicLoading = new C_DynLoad_SDK();
        #endregion

        #region === SetupInfo ===
        /// <summary>
        /// Each of these four is null until assigned, so readers must check before use.
        /// </summary>
        static internal C_BaseData _BaseData = null;
        static internal C_Common _Common = null;
        static internal C_OnlineData _OnlineData = null;
        static internal C_PreInstall _PreInstall = null;
        #endregion

        #region === RuntimeInfo ===

        static internal bool ProcessReady = false;
        static internal bool NetworkAvailable = false;

        static internal string CurSDKStatus = "";
        static internal bool IsUpdateMode = false;
        static internal bool IsRunUninstall = false;

        static internal bool Toast_Show_Eye = false;
        static internal bool CheckLaunchUI = false;
        static internal bool IsNewStatus = false;
        static internal EventStatus NewEventStatus = new EventStatus();
        static internal bool RetryPreInstall = false;
        static internal bool PassRetry = false;

        static internal string UnComponent = "";
        static internal bool IsNBUpdating = false;
        static internal C_WSUS _WSUS = null;
        static internal bool SDK_AutoUpdate = true;
        #endregion

        static internal string CryptoKey = 232345599.ToString("X");
        /// <summary>
        /// -1 means no index has been assigned.
        /// </summary>
        static internal int IPlugin_Engine_Index = -1;

        static internal bool IsRunCounts = true;

        static internal Struct_PatchInfo PatchInfo = new Struct_PatchInfo();
    }
}
