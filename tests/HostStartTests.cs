/*
 * Starts the host under different conditions (without the update server, with a device file, from
 * its cache, or with registry overrides) and checks the state it reaches through the status,
 * platform, component and online-data queries on ID 9999. Host(WithServer: false) and Start(Ready:
 * false) let a test observe a host that does not reach ready. StopServer, StartServer and repeated
 * Start calls restart one host against a changed server.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests
{
    public class HostStartTests
    {
        /// <summary>
        /// Fixed query requests that differ only in their last two bytes.
        /// </summary>
        private static readonly byte[] PlatformInfo = { 5, 3, 1, 8, 0, 0, 0, 2 };
        private static readonly byte[] ComponentInfo = { 5, 3, 1, 8, 0, 0, 0, 3 };
        private static readonly byte[] OnlineData = { 5, 3, 1, 8, 0, 0, 1, 1 };

        [Fact]
        public void Without_update_server_or_cached_definitions_startup_stops_at_9001()
        {
            using (Host host = new Host(WithServer: false).Start(Ready: false))
            {
                // Polled because the 9001 status only appears once the online data have failed to
                // parse; the exact text is checked next.
                Assert.True(Host.Wait(() => host.SendText(9999, Host.AliveStatus).StartsWith("9001"), 30));
                Assert.Equal("9001,Parse online data fails.", host.SendText(9999, Host.AliveStatus));
                Assert.Equal(new byte[1], host.Send(9999, PlatformInfo));
            }
        }

        [Fact]
        public void Notebook_reaches_ready_with_the_server_definitions_and_its_device()
        {
            using (Host host = new Host("device.ini").Start())
            {
                string platform = host.SendText(9999, PlatformInfo);
                Assert.Contains("\"Platform_Manufacturer\":\"PELRAVEL Co., Ltd.\"", platform);
                Assert.Contains("\"Model\":\"Vantor 15 N1\"", platform);
                Assert.Contains("\"UI_Platform\":2", platform);
                Assert.Contains("\"Name\":\"Burn Recovery\"", host.SendText(9999, OnlineData));
                Assert.StartsWith("[", host.SendText(9999, ComponentInfo));
                // The notification program's task at startup ran and ended with 0.
                Assert.Contains("PELRAVEL.NotifyServer.exe Detect_DisplayID", File.ReadAllText(host.Programs));
                Assert.Contains("Execute [READY] : 0.", host.Log);
            }
        }

        [Fact]
        public void Without_update_server_the_cached_definitions_still_bring_the_host_to_ready()
        {
            using (Host host = new Host().Start())
            {
                // This request makes the host exit, which the next line waits for, so the restart
                // without a server has only the definitions cached by the first run.
                host.Send(9999, new byte[] { 5, 3, 1, 8, 255, 255, 255, 255 });
                Assert.True(host.Process.WaitForExit(30000));
                host.StopServer();
                host.Start();
                Assert.Contains("No network available.", host.Log);
                Assert.Contains("\"Name\":\"System Restore\"", host.SendText(9999, OnlineData));
                // A base file from the server that does not parse leaves the cached one in place.
                string cached = File.ReadAllText(Path.Combine(host.App, "Data", "Define_Base.dat"));
                host.Send(9999, new byte[] { 5, 3, 1, 8, 255, 255, 255, 255 });
                Assert.True(host.Process.WaitForExit(30000));
                // Truncated JSON on the server, so the next start fails to parse it and must leave
                // the cached file unchanged byte for byte.
                File.WriteAllText(Path.Combine(host.Www, "DefineData", "Define_Base.dat"), "{\"Define_API\": [");
                host.StartServer();
                host.Start();
                Assert.Contains("Failed to parse online base data.", host.Log);
                Assert.Equal(cached, File.ReadAllText(Path.Combine(host.App, "Data", "Define_Base.dat")));
            }
        }

        [Fact]
        public void Release_argument_makes_the_running_host_exit()
        {
            using (Host host = new Host().Start())
            {
                var helper = host.Run("Release");
                Assert.True(helper.WaitForExit(30000));
                Assert.True(host.Process.WaitForExit(30000));
                // With the host gone, a send gets an empty reply.
                Assert.Empty(host.Send(9999, Host.AliveStatus));
            }
        }

        [Fact]
        public void A_board_of_another_maker_is_reset_to_no_platform()
        {
            using (Host host = new Host())
            {
                string device = Path.Combine(host.Folder, "device.ini");
                // The maker is changed before Start, so the host reads the edited device file and
                // clears the platform fields checked below.
                File.WriteAllText(device, File.ReadAllText(device).Replace("PELRAVEL Co., Ltd.", "Other Inc."));
                host.Start();
                string platform = host.SendText(9999, PlatformInfo);
                Assert.Contains("\"Platform_Manufacturer\":\"\"", platform);
                Assert.Contains("\"Platform_Type\":0", platform);
                Assert.Contains("\"PCB_Ver\":\"0.0\"", platform);
            }
        }

        [Fact]
        public void The_registry_UI_platform_overrides_the_rules_and_decides_which_plugins_load()
        {
            using (Host host = new Host())
            {
                // Set before Start; the value 3 is then reported as the UI platform and System
                // Restore is missing from the component list.
                host.SetRegistry(@"SOFTWARE\WOW6432Node\PELRAVEL\One Dragon Center\Component\SDK", "Is_UI_Platform", 3);
                host.Start();
                Assert.Contains("\"UI_Platform\":3", host.SendText(9999, PlatformInfo));
                Assert.DoesNotContain("System Restore", host.SendText(9999, ComponentInfo));
            }
        }
    }
}
