/*
 * Places definition files and a package under host.Www for the local update server, starts the
 * host, and checks the versions it writes under the component registry keys and the lines in its
 * log. Package copies the app's Install.exe to Setup on the server and returns its SHA-256. The
 * definitions give that hash as CRC, so a matching checksum lets an install go ahead. In the
 * pre-install flow the test follows the alive-status text and sends the retry and continue
 * commands while the host waits.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace Tests
{
    /// <summary>The host's update flows against the update server stand-in, with the installers' stand-in as the package.</summary>
    public class UpdateFlowTests
    {
        /// <summary>
        /// Prefix of the per-component keys; tests append a name such as SDK or Burn Recovery.
        /// </summary>
        private const string Component = @"SOFTWARE\WOW6432Node\PELRAVEL\One Dragon Center\Component\";

        /// <summary>
        /// Like HostCommandTests.Command, but the fifth byte is always 0.
        /// </summary>
        private static byte[] Command(byte b6, byte b7)
        {
            return new byte[] { 5, 3, 1, 8, 0, 0, b6, b7 };
        }

        /// <summary>Lays out the installers' stand-in as the package Setup/Install.exe and answers its SHA-256.</summary>
        private static string Package(Host host)
        {
            string file = Path.Combine(host.Www, "ODC", "Setup", "Install.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // File.Copy throws if the file already exists, so Package can run only once per host.
            File.Copy(Path.Combine(host.App, "Install.exe"), file);
            // BitConverter.ToString gives dash-separated uppercase pairs; dropping the dashes
            // leaves a 64-character hex string.
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
        }

        [Fact]
        public void AutoUpdate_installs_a_newer_package_and_skips_one_whose_checksum_differs()
        {
            using (Host host = new Host())
            {
                string crc = Package(host);
                File.WriteAllText(Path.Combine(host.Www, "ODC", "Define_Data_v4.dat"), "{\"Define_Common\": [" +
                    "{\"Component\": \"Burn Recovery\", \"DisplayStr\": \"Burn Recovery\", \"File\": \"Install.exe\", \"CRC\": \"" + crc + "\", \"Parameter\": \"\\\"Burn Recovery\\\" 2.0.0.0\", \"OnlineVer\": \"2.0.0.0\", \"UpdateMminVer\": \"1.0.0.0.1\", \"WebPath\": \"/Setup/\"}," +
                    "{\"Component\": \"PELRAVEL Recovery\", \"DisplayStr\": \"PELRAVEL Recovery\", \"File\": \"Install.exe\", \"CRC\": \"00\", \"Parameter\": \"\\\"PELRAVEL Recovery\\\" 2.0.0.0\", \"OnlineVer\": \"2.0.0.0\", \"WebPath\": \"/Setup/\"}]}");
                // Started only after the definitions are on the server, so the automatic update at
                // startup finds them.
                host.Start();
                Assert.Equal("2.0.0.0", host.Registry(Component + "Burn Recovery", "Version"));
                Assert.Equal("1.0.0.0", host.Registry(Component + "PELRAVEL Recovery", "Version"));
                Assert.Contains("Auto Update Burn Recovery is done [0].", host.Log);
            }
        }

        [Fact]
        public void Download_UpdateDat_fetches_a_missing_update_file_again()
        {
            using (Host host = new Host().Start())
            {
                string tips = Path.Combine(host.App, "Update", "Tips.txt");
                Assert.Equal(File.ReadAllText(Path.Combine(host.Www, "ODC", "Data", "Update", "Tips.txt")), File.ReadAllText(tips));
                // Command 3,1 fetches the update files again; the file is checked right after
                // Send, without waiting.
                File.Delete(tips);
                host.Send(9999, Command(3, 1));
                Assert.True(File.Exists(tips));
            }
        }

        [Fact]
        public void AvailableModule_reports_the_install_status_from_the_registry_versions()
        {
            using (Host host = new Host().Start())
            {
                string modules = host.SendText(9999, Command(5, 1));
                // [^}]* keeps each match inside one JSON object, so each status is tied to its own
                // component.
                Assert.Matches("\"Component\":\"System Restore\"[^}]*\"InstallStatus\":3", modules);
                Assert.Matches("\"Component\":\"Burn Recovery\"[^}]*\"InstallStatus\":2", modules);
            }
        }

        [Fact]
        public void PreInstall_waits_for_the_retry_choice_after_a_failed_download_and_installs_the_rest()
        {
            using (Host host = new Host())
            {
                string crc = Package(host);
                // System Restore's file appears on the server only before the retry; Burn Recovery goes to a local subfolder
                // and denies an HID device that is not attached; PELRAVEL Recovery's file is missing and passed.
                File.WriteAllText(Path.Combine(host.Www, "ODC", "Define_PreInstall_v2.dat"), "{\"Define_PreInstall\": [" +
                    "{\"Name\": \"Late.exe\", \"DisplayStr\": \"System Restore\", \"Description\": \"Restore\", \"Parameter\": \"\\\"System Restore\\\" 3.0.0.0\", \"WebPath\": \"/Setup/\", \"FileType\": 0}," +
                    "{\"Name\": \"Install.exe\", \"DisplayStr\": \"Burn Recovery\", \"Description\": \"Recovery media\", \"Parameter\": \"\\\"Burn Recovery\\\" 3.0.0.0\", \"WebPath\": \"/Setup/\", \"LocalPath\": \"BR\\\\\", \"FileType\": 0, \"CRC\": \"" + crc + "\"," +
                    " \"Support\": {\"Allow\": [\"Forge\"], \"DenyDeviceType\": [\"HID\"], \"DenyDeviceID\": [[\"VID_0000&PID_0000\"]]}}," +
                    "{\"Name\": \"Missing.exe\", \"DisplayStr\": \"PELRAVEL Recovery\", \"Description\": \"Recovery\", \"WebPath\": \"/Setup/\", \"FileType\": 0}]}");
                // Set before Start to enter the pre-install flow; Ready: false because the host
                // stops to wait for choices.
                host.SetRegistry(Component + "SDK", "IsPreInstall", 1);
                host.Start(Ready: false);
                Assert.Equal(new byte[] { 1 }, host.Send(9999, Command(0, 5)));
                // The test treats ID_1 301 with ID_2 102 as the host waiting for a choice;
                // Late.exe is copied to the server only after this, so the first download fails.
                Assert.True(Host.Wait(() => host.SendText(9999, Host.AliveStatus).Contains("\"ID_1\":301,\"ID_2\":102"), 30), host.Log);
                File.Copy(Path.Combine(host.App, "Install.exe"), Path.Combine(host.Www, "ODC", "Setup", "Late.exe"));
                host.Send(9999, Command(0, 6));
                // After the retry the host waits again, now naming the third entry, whose file is
                // never on the server.
                Assert.True(Host.Wait(() => { string status = host.SendText(9999, Host.AliveStatus); return status.Contains("\"ID_1\":301,\"ID_2\":102") && status.Contains("PELRAVEL Recovery"); }, 60), host.Log);
                host.Send(9999, Command(0, 7));
                // 0,7 followed by 0,6 lets the host go past that entry; the test then waits for
                // 8888 in ID_1 before checking the installed versions.
                host.Send(9999, Command(0, 6));
                Assert.True(Host.Wait(() => host.SendText(9999, Host.AliveStatus).Contains("\"ID_1\":8888"), 60), host.Log);
                Assert.Equal("3.0.0.0", host.Registry(Component + "System Restore", "Version"));
                Assert.Equal("3.0.0.0", host.Registry(Component + "Burn Recovery", "Version"));
                // The flag is deleted once pre-install has finished.
                Assert.Null(host.Registry(Component + "SDK", "IsPreInstall"));
            }
        }

        [Fact]
        public void LU_InstallData_restarts_the_notebook_host_into_update_mode_which_installs_the_package()
        {
            // The install data go to the root of the host's drive, as on Windows: here /PELRAVEL/OneDC.
            bool created = !Directory.Exists("/PELRAVEL");
            try
            {
                using (Host host = new Host("device.ini").Start())
                {
                    string crc = Package(host);
                    host.Send(9999, Command(5, 2), "[{\"Component\":\"Burn Recovery\",\"DisplayStr\":\"Burn Recovery\",\"FileName\":\"Install.exe\",\"WebPath\":\"/Setup/\"," +
                        "\"Parameter\":\"\\\"Burn Recovery\\\" 4.0.0.0\",\"CRC\":\"" + crc + "\",\"Size\":1,\"iType\":81,\"InstallReboot\":0,\"IsProcessed\":0}]");
                    Assert.True(host.Process.WaitForExit(30000));
                    Assert.True(File.Exists("/PELRAVEL/OneDC/InstallData.dat"));
                    host.Start();
                    Assert.Equal("4.0.0.0", host.Registry(Component + "Burn Recovery", "Version"));
                    Assert.Contains("LU Install Burn Recovery is done [0].", host.Log);
                    Assert.False(File.Exists("/PELRAVEL/OneDC/InstallData.dat"));
                }
            }
            finally
            {
                if (created && Directory.Exists("/PELRAVEL")) Directory.Delete("/PELRAVEL", true);
            }
        }

        [Fact]
        public void Update_mode_on_a_board_looks_for_the_Support_plugin_and_then_starts_as_usual()
        {
            using (Host host = new Host())
            {
                // UpdateStatus 2 puts the host into update mode; without a Support plugin file it
                // logs that, sets IsUpdateMode to 1, resets UpdateStatus to 0 and starts normally.
                host.SetRegistry(Component + "SDK", "UpdateStatus", 2);
                host.SetRegistry(Component + "Support", "UnComponent", "Burn Recovery");
                host.Start();
                Assert.Contains("Load component Support : File is not exist.", host.Log);
                Assert.Equal("1", host.Registry(Component + "SDK", "IsUpdateMode"));
                Assert.Equal("0", host.Registry(Component + "SDK", "UpdateStatus"));
            }
        }
    }
}
