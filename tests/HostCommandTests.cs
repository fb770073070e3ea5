/*
 * Sends eight-byte requests from Command, with optional text payloads, to the running host's ID
 * 9999 and checks the replies, the registry values it writes and the programs it records. Each
 * test starts its own Host in a using block so the process is disposed afterwards. Results that
 * the host applies later are checked through Host.Wait rather than right after the Send. The
 * watcher tests trigger the host through event files, helper runs of the host with an argument, or
 * a loopback address change.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests
{
    /// <summary>The host's own commands (ID 9999), its helper arguments and its watchers, against the running host.</summary>
    public class HostCommandTests
    {
        private const string Sdk = @"SOFTWARE\WOW6432Node\PELRAVEL\One Dragon Center\Component\SDK";
        /// <summary>
        /// One-byte replies for success and failure, compared directly with what Send returns.
        /// </summary>
        private static readonly byte[] Done = { 1 };
        private static readonly byte[] Failed = { 0 };

        /// <summary>
        /// The first four bytes are fixed, b8 goes in the fifth byte and b6, b7 in the last two;
        /// Command(9, 17) gives {5, 3, 1, 8, 0, 0, 9, 17}.
        /// </summary>
        private static byte[] Command(byte b6, byte b7, byte b8 = 0)
        {
            return new byte[] { 5, 3, 1, 8, b8, 0, b6, b7 };
        }

        [Fact]
        public void Status_commands_answer_and_store_what_the_host_keeps()
        {
            using (Host host = new Host().Start())
            {
                Assert.Equal("{\"IsNotSupportNB\":false}", host.SendText(9999, Command(0, 9)));
                Assert.Equal(host.Website + "/ODC", host.SendText(9999, Command(2, 1)));
                // The reply is ignored; the payload is stored as the SDK status, which the next
                // line polls for.
                host.Send(9999, Command(0, 255), "7001,Updating.");
                Assert.True(Host.Wait(() => host.Registry(Sdk, "CurSDKStatus") == "7001,Updating.", 10));
                Assert.Equal(Host.AliveStatus, host.Send(9999, Host.AliveStatus));
                Assert.Equal(Done, host.Send(9999, Command(0, 5)));
                Assert.Contains("\"ID_1\":8888", host.SendText(9999, Host.AliveStatus));
            }
        }

        [Fact]
        public void Refresh_DisplayID_rereads_the_language_and_the_refreshed_data_come_from_the_regional_site()
        {
            using (Host host = new Host().Start())
            {
                // Each registry payload is 'subkey,name,value' under the component key, so this
                // sets the language value that the refresh at Command(0, 8) reads again.
                Assert.Equal(Done, host.Send(9999, Command(9, 17), @"Component\SDK,Run_LCID,2052"));
                Assert.Equal(Done, host.Send(9999, Command(0, 8)));
                Assert.Contains("Define_CloudSetting", host.SendText(9999, Command(1, 2)));
                Assert.Equal(host.Website.Replace("liveupdate.example", "liveupdate-cn.example") + "/ODC", host.SendText(9999, Command(2, 1)));
            }
        }

        [Fact]
        public void Registry_commands_write_and_delete_values_and_refuse_a_short_payload()
        {
            using (Host host = new Host().Start())
            {
                Assert.Equal(Done, host.Send(9999, Command(9, 17), @"Component\Test,Count,12"));
                Assert.Equal(Done, host.Send(9999, Command(9, 18), @"Component\Test,Raw,AB"));
                Assert.Equal(Done, host.Send(9999, Command(9, 19), @"Component\Test,Name,Value"));
                // Commands 9,33 and 9,34 take a full key path instead of one under the component
                // key.
                Assert.Equal(Done, host.Send(9999, Command(9, 33), @"SOFTWARE\Vendor,Count,3"));
                Assert.Equal(Done, host.Send(9999, Command(9, 34), @"SOFTWARE\Vendor,Name,Text"));
                Assert.True(Host.Wait(() => host.Registry(@"SOFTWARE\WOW6432Node\PELRAVEL\One Dragon Center\Component\Test", "Count") == "12", 10));
                Assert.Equal("QUI=", host.Registry(@"SOFTWARE\WOW6432Node\PELRAVEL\One Dragon Center\Component\Test", "Raw"));
                Assert.Equal("Value", host.Registry(@"SOFTWARE\WOW6432Node\PELRAVEL\One Dragon Center\Component\Test", "Name"));
                Assert.True(Host.Wait(() => host.Registry(@"SOFTWARE\Vendor", "Name") == "Text", 10));

                Assert.Equal(Done, host.Send(9999, Command(9, 49), @"Component\Test,Name"));
                // Deleting a value that is already gone answers Failed.
                Assert.Equal(Failed, host.Send(9999, Command(9, 49), @"Component\Test,Name"));
                Assert.Equal(Done, host.Send(9999, Command(9, 50), @"Component,Test"));
                // The registry is kept as lower-case folders under the host's folder, so removing
                // the subkey with 9,50 shows up as the directory vanishing.
                Assert.True(Host.Wait(() => !Directory.Exists(Path.Combine(host.Folder, "registry", "LocalMachine", "software", "wow6432node", "pelravel", "one dragon center", "component", "test")), 10));
                // Two fields where three are needed is the short payload that the host refuses.
                Assert.Equal(Failed, host.Send(9999, Command(9, 19), @"Component\Test,Name"));
            }
        }

        [Fact]
        public void Windows_update_and_store_auto_update_settings_switch_and_report()
        {
            using (Host host = new Host().Start())
            {
                // 6,3 and 6,2 switch the setting without a checked reply, and 6,1 then reports 1
                // or 2.
                host.Send(9999, Command(6, 3));
                Assert.Equal(Done, host.Send(9999, Command(6, 1)));
                host.Send(9999, Command(6, 2));
                Assert.Equal(new byte[] { 2 }, host.Send(9999, Command(6, 1)));

                // For the store setting, 255 goes in the fifth byte: after 1,3 the report 1,1
                // gives 2, and after 1,2 it gives 1.
                Assert.Equal(Done, host.Send(9999, Command(1, 3, 255)));
                Assert.Equal(new byte[] { 2 }, host.Send(9999, Command(1, 1, 255)));
                Assert.Equal(Done, host.Send(9999, Command(1, 2, 255)));
                Assert.Equal(Done, host.Send(9999, Command(1, 1, 255)));
            }
        }

        [Fact]
        public void Reboot_releases_the_plugins_and_starts_shutdown()
        {
            using (Host host = new Host().Start())
            {
                host.Send(9999, Command(0, 1, 255));
                // The reboot command has no checked reply; the restart shows up in the recorded
                // programs, and the log is the failure message.
                Assert.True(Host.Wait(() => File.Exists(host.Programs) && File.ReadAllText(host.Programs).Contains("shutdown.exe -r -f -t 2"), 10), host.Log);
            }
        }

        [Fact]
        public void Session_logon_sends_the_resume_event_to_the_plugins_with_power_permission()
        {
            using (Host host = new Host().Start())
            {
                Assert.True(host.Run("SESSION_LOGON").WaitForExit(30000));
                Assert.True(Host.Wait(() => host.OutputText.Contains("Power_Event_Arrived : ResumeAutomatic"), 10));
            }
        }

        [Fact]
        public void Uninstall_argument_releases_the_running_host()
        {
            using (Host host = new Host().Start())
            {
                Assert.True(host.Run("Uninstall").WaitForExit(30000));
                Assert.True(host.Process.WaitForExit(30000));
            }
        }

        [Fact]
        public void Power_resume_and_USB_arrival_reach_the_plugins()
        {
            using (Host host = new Host().Start())
            {
                File.WriteAllText(Path.Combine(host.Folder, "events", "1"), "Class=Win32_PowerManagementEvent\nEventType=18\n");
                File.WriteAllText(Path.Combine(host.Folder, "events", "2"), "Class=__InstanceCreationEvent\nPNPDeviceID=USB\\VID_1234&PID_5678\\A1\n");
                Assert.True(Host.Wait(() => host.OutputText.Contains("Power_Event_Arrived : ResumeAutomatic"), 10));
                Assert.True(Host.Wait(() => host.OutputText.Contains("USB_Event_Arrived : Arrive, USB\\VID_1234&PID_5678\\A1"), 10));
            }
        }

        [Fact]
        public void A_network_change_records_the_VPN_status()
        {
            using (Host host = new Host().Start())
            {
                string address = "127.0.0." + (2 + host.Port % 250) + "/32";
                Process("ip", "addr add " + address + " dev lo");
                try
                {
                    Assert.True(Host.Wait(() => host.Registry(Sdk, "VPN Status") == "0", 10));
                }
                finally
                {
                    // Removed in finally so the loopback interface is restored even when the wait
                    // fails.
                    Process("ip", "addr del " + address + " dev lo");
                }
            }
        }

        /// <summary>
        /// Blocks until the program exits; its exit code is not checked.
        /// </summary>
        private static void Process(string Program, string Arguments)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Program, Arguments) { UseShellExecute = false }).WaitForExit();
        }
    }
}
