/*
 * Windows Update policy of the machine (HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU):
 * whether automatic updates are off, whether drivers are left out of quality updates and whether a
 * signed-in user keeps the machine from an automatic restart.
 */
using Microsoft.Win32;
using CS_CommonAPI;

namespace PELRAVEL.CentralServer
{
    internal class C_WSUS
    {
        private const string Path_AU = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";
        private const string Path_WU = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";

        /// <summary>
        /// The fields hold the policy as last read by UpdateCurrentStatus and stay false until it
        /// runs.
        /// </summary>
        internal bool Disable_AU = false;
        internal bool Exclude_Drivers = false;
        internal bool NoAutoReboot = false;

        internal void UpdateCurrentStatus()
        {
            // GetExternKeyIntValue answers -1 for a missing key or value, so an unset policy reads
            // as false, as does any value other than 1.
            Disable_AU = C_Registry.GetExternKeyIntValue(Path_AU, "NoAutoUpdate") == 1;
            Exclude_Drivers = C_Registry.GetExternKeyIntValue(Path_WU, "ExcludeWUDriversInQualityUpdate") == 1;
            NoAutoReboot = C_Registry.GetExternKeyIntValue(Path_AU, "NoAutoRebootWithLoggedOnUsers") == 1;
            C_Log.Print(string.Format("Windows update : Disable_AU {0}, Exclude_Drivers {1}, NoAutoReboot {2}.", Disable_AU, Exclude_Drivers, NoAutoReboot));
        }

        /// <summary>
        /// The parameters share the fields' names and shadow them; the fields change only through
        /// the UpdateCurrentStatus call that follows the writes.
        /// </summary>
        internal bool ApplyWuSettings(bool Disable_AU, bool Exclude_Drivers, bool NoAutoReboot)
        {
            // && stops at the first failed write, so the later values keep their old settings
            // while the method reports false.
            bool done = C_Registry.SetExternKeyValue(Path_AU, "NoAutoUpdate", Disable_AU ? 1 : 0, RegistryValueKind.DWord)
                && C_Registry.SetExternKeyValue(Path_WU, "ExcludeWUDriversInQualityUpdate", Exclude_Drivers ? 1 : 0, RegistryValueKind.DWord)
                && C_Registry.SetExternKeyValue(Path_AU, "NoAutoRebootWithLoggedOnUsers", NoAutoReboot ? 1 : 0, RegistryValueKind.DWord);
            // Rereads the registry so the fields show what was actually stored, even after a
            // partial failure.
            UpdateCurrentStatus();
            return done;
        }
    }
}
