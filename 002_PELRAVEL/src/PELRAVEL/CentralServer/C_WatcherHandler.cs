/*
 * Receives WMI, system and network event callbacks and turns each one into an action. USB,
 * power-resume and process start/stop events are forwarded to every plug-in in
 * DataCenter.DynamicLoading.List_IPlugin_SDK whose Permission mask has the matching bit: 1 for
 * power, 2 for USB, 4 for process. A display change launches a helper executable, and a network
 * change records VPN state in the registry. The handlers keep no state of their own and read the
 * shared plug-in list at call time, so a change to that list takes effect on the next event.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Management;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.ServiceProcess;
using Microsoft.Win32;

using CS_CommonAPI;

namespace PELRAVEL.CentralServer
{
    static class C_WatcherHandler
    {

        #region === WatcherHandler_Driver ===


        /// <summary>
        /// Picks the USB event type from the WMI class name: a name containing "CreationEvent"
        /// becomes USBEventType.Arrive, one containing "DeletionEvent" becomes Removal, and any
        /// other class is only logged.
        /// </summary>
        static internal void USBEventWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            string DeviceID = C_Watcher.GetUSBPNPDeviceID(e);

            Console.WriteLine("CentralServer USBEventWatcher_EventArrived : " + e.NewEvent.ClassPath.ClassName + ", GetDeviceID : " + DeviceID);

            // A null or blank ID means nothing is forwarded, even for a known event class.
            if (!string.IsNullOrWhiteSpace(DeviceID))
            {
                if (e.NewEvent.ClassPath.ClassName.Contains("CreationEvent") == true)
                {
                    for (int iLoop = 0; iLoop < DataCenter.DynamicLoading.List_IPlugin_SDK.Count; iLoop++)
                    {
                        // Permission is a bit mask, so a plug-in with Permission 6 (2 | 4) gets
                        // USB and process events but not power events.
                        if ((DataCenter.DynamicLoading.List_IPlugin_SDK[iLoop].Permission & 2) > 0)
                            DataCenter.DynamicLoading.List_IPlugin_SDK[iLoop]._IPlugin.USB_Event_Arrived(USBEventType.Arrive, DeviceID);
                    }
                }
                else if (e.NewEvent.ClassPath.ClassName.Contains("DeletionEvent") == true)
                {
                    for (int iLoop = 0; iLoop < DataCenter.DynamicLoading.List_IPlugin_SDK.Count; iLoop++)
                    {
                        if ((DataCenter.DynamicLoading.List_IPlugin_SDK[iLoop].Permission & 2) > 0)
                            DataCenter.DynamicLoading.List_IPlugin_SDK[iLoop]._IPlugin.USB_Event_Arrived(USBEventType.Removal, DeviceID);
                    }
                }


            }




        }

        /// <summary>
        /// Logs every power event but forwards only ResumeAutomatic, and only to plug-ins with bit
        /// 1 set. The closing log line is written either way.
        /// </summary>
        static internal void PowerEventWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            PowerEventType NowType = C_Watcher.GetPowerEventType(e);

            C_Log.Print("Power Event : " + Enum.GetName(typeof(PowerEventType), NowType));

            if (NowType == PowerEventType.ResumeAutomatic)
            {
                for (int iLoop = 0; iLoop < DataCenter.DynamicLoading.List_IPlugin_SDK.Count; iLoop++)
                {
                    if ((DataCenter.DynamicLoading.List_IPlugin_SDK[iLoop].Permission & 1) > 0)
                        DataCenter.DynamicLoading.List_IPlugin_SDK[iLoop]._IPlugin.Power_Event_Arrived(NowType);
                }
            }
            
            C_Log.Print("Power Event End.");
        }

        /// <summary>
        /// Sends ("START", process name lower-cased with the invariant culture, process ID) to
        /// plug-ins with bit 4 set, so plug-ins can compare names without regard to case.
        /// </summary>
        static internal void ProcessStartTrace_EventArrived(object sender, EventArrivedEventArgs e)
        {
            for (int iLoop = 0; iLoop < DataCenter.DynamicLoading.List_IPlugin_SDK.Count; iLoop++)
            {
                if ((DataCenter.DynamicLoading.List_IPlugin_SDK[iLoop].Permission & 4) > 0)
                    DataCenter.DynamicLoading.List_IPlugin_SDK[iLoop]._IPlugin.ProcessChange_Event_Arrived("START",
                        Convert.ToString(e.NewEvent.Properties["ProcessName"].Value).ToLowerInvariant(),
                        Convert.ToInt32(e.NewEvent.Properties["ProcessID"].Value));
            }

        }

        /// <summary>
        /// Same as the start handler but passes "STOP". Both handlers read the event properties
        /// again for each plug-in that receives them.
        /// </summary>
        static internal void ProcessStopTrace_EventArrived(object sender, EventArrivedEventArgs e)
        {
            for (int iLoop = 0; iLoop < DataCenter.DynamicLoading.List_IPlugin_SDK.Count; iLoop++)
            {
                if ((DataCenter.DynamicLoading.List_IPlugin_SDK[iLoop].Permission & 4) > 0)
                    DataCenter.DynamicLoading.List_IPlugin_SDK[iLoop]._IPlugin.ProcessChange_Event_Arrived("STOP",
                        Convert.ToString(e.NewEvent.Properties["ProcessName"].Value).ToLowerInvariant(),
                        Convert.ToInt32(e.NewEvent.Properties["ProcessID"].Value));
            }
        }

        /// <summary>
        /// No plug-in is told of the change; the handler only launches PELRAVEL.NotifyServer.exe
        /// from PlatformInfo.Path_DC_Root with the argument "Detect_Monitor".
        /// </summary>
        static internal void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            C_Log.Print("Display Settings Changed.");
            C_Task.ExecuteTask(DataCenter.PlatformInfo.Path_DC_Root + "PELRAVEL.NotifyServer.exe", "Detect_Monitor", true, 0);
        }

        /// <summary>
        /// Only an interface that is both Up and of type Ppp counts as a VPN. The registry is
        /// written on every change event, even when the status is the same as before.
        /// </summary>
        static internal void NetworkInterfaceChanged(object sender, EventArgs e)
        {
            int PPPIndex = NetworkInterface.GetAllNetworkInterfaces().ToList().FindIndex(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType == NetworkInterfaceType.Ppp);

            // FindIndex returns -1 when nothing matches, which stores VPN Status 0. A match stores
            // 1 and also writes AutoDownload; the -1 branch leaves AutoDownload as it is.
            if (PPPIndex == -1)
            {      
                C_Registry.SetKeyValue(@"Component\SDK", "VPN Status", 0x0, RegistryValueKind.DWord);
            }
            else
            {
                Console.WriteLine("Detect VPN connection.");
                C_Registry.SetKeyValue(@"Component\SDK", "VPN Status", 0x1, RegistryValueKind.DWord);
                C_Registry.SetExternKeyValue(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsStore\WindowsUpdate","AutoDownload", 0x02, RegistryValueKind.DWord);
                C_Log.Print("Detect VPN connection.");
            }
        }
        #endregion
    }
}
