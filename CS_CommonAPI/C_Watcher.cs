/*
 * Starts the WMI event watchers that the host subscribes to and reads their events. Which event a
 * watcher listens for follows from the handler's name: power, USB, process start or stop.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace CS_CommonAPI
{
    public static class C_Watcher
    {
        private static List<ManagementEventWatcher> Watchers = new List<ManagementEventWatcher>();

        public static void StartWatcher(EventArrivedEventHandler Handler)
        {
            string name = Handler.Method.Name;
            string query;
            if (name.Contains("Power")) query = "SELECT * FROM Win32_PowerManagementEvent";
            else if (name.Contains("USB")) query = "SELECT * FROM __InstanceOperationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'";
            else if (name.Contains("ProcessStart")) query = "SELECT * FROM Win32_ProcessStartTrace";
            else if (name.Contains("ProcessStop")) query = "SELECT * FROM Win32_ProcessStopTrace";
            else throw new ArgumentException("No event for handler " + name);
            try
            {
                ManagementEventWatcher watcher = new ManagementEventWatcher(new WqlEventQuery(query));
                watcher.EventArrived += Handler;
                watcher.Start();
                lock (Watchers) Watchers.Add(watcher);
            }
            catch (Exception ex)
            {
                C_Log.Print("Watcher " + name + " : " + ex.Message);
            }
        }

        public static PowerEventType GetPowerEventType(EventArrivedEventArgs e)
        {
            return (PowerEventType)Convert.ToInt32(e.NewEvent.Properties["EventType"].Value);
        }

        /// <summary>PNPDeviceID of the device in a USB creation or deletion event.</summary>
        public static string GetUSBPNPDeviceID(EventArrivedEventArgs e)
        {
            ManagementBaseObject device = e.NewEvent.Properties["TargetInstance"].Value as ManagementBaseObject;
            string id = device == null ? "" : Convert.ToString(device.Properties["PNPDeviceID"].Value);
            return id.StartsWith("USB", StringComparison.OrdinalIgnoreCase) ? id : "";
        }
    }
}
