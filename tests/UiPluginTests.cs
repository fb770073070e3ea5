using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>The requests that the WPF pages build, sent as they send them, through the host to the API plug-ins.</summary>
    public class UiPluginTests : IClassFixture<RecoveryDrive>
    {
        private const string Key = @"SOFTWARE\WOW6432Node\PELRAVEL\One Dragon Center\Component\";
        private static readonly byte[] None = new byte[0];

        [Fact]
        public void PELRAVELRecovery_page_load_and_warning_yes_reach_the_plugin()
        {
            using (Host host = new Host().Start())
            {
                // UC_PELRAVELRecovery.xaml.cs: the page's load requests.
                Assert.Equal("True", host.SendText(1012, None, "RunPELRAVELRecoveryInitial"));
                Assert.Equal("increase count of P025", host.SendText(1012, None, "UC_Loaded"));
                // PELRAVELRecovery_Warn.xaml.cs: yes sends the package path, the run and the usage counts.
                Assert.Equal("True", host.SendText(1012, None, @"PELRAVELRecoveryRwRegistry;HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\PELRAVEL\One Dragon Center\Component\PELRAVEL Recovery;UserNamePkgPath;C:\Users\u\Packages;W"));
                Assert.True(Host.Wait(() => host.Registry(Key + "PELRAVEL Recovery", "UserNamePkgPath") == @"C:\Users\u\Packages", 10));
                Assert.Equal("False", host.SendText(1012, None, "RunPELRAVELRecovery"));
                // The boot script that the privileged service runs is written to the product's folder, not the system drive's root.
                Assert.True(File.Exists(Path.Combine(host.App, "boot-to-pelravel-winpe.cmd")));
                // Its usage counts, "PELRAVELRecovery;...", are sent in ApiPluginTests.
            }
        }

        [Fact]
        public void SystemRestore_page_opens_the_Windows_tool_and_the_create_dialog_keeps_the_package_path()
        {
            using (Host host = new Host().Start())
            {
                // UC_SystemRestore.xaml.cs: the Windows tool. Its page load, scan and protection requests are sent in ApiPluginTests.
                Assert.Equal("true", host.SendText(1007, None, "SystemRestore;openWindowsDefaultRestore;1; "));
                Assert.True(Host.Wait(() => File.ReadAllText(host.Programs).Contains("SystemPropertiesProtection.exe"), 10));
                // CreateSystemRestore.xaml.cs: the create dialog keeps the package path and clears it after
                // the create and its poll, which ApiPluginTests sends with SRP_Restore's and SRP_Delete's requests.
                Assert.Equal("True", host.SendText(1007, None, @"SystemRestoreRwRegistry;HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\PELRAVEL\One Dragon Center\Component\System Restore;UserNamePkgPath;C:\Users\u\Packages;W"));
                Assert.True(Host.Wait(() => host.Registry(Key + "System Restore", "UserNamePkgPath") == @"C:\Users\u\Packages", 10));
                Assert.Equal("True", host.SendText(1007, None, @"SystemRestoreRwRegistry;SOFTWARE\WOW6432Node\PELRAVEL\One Dragon Center\Component\System Restore;UserNamePkgPath; ;Delete"));
            }
        }
    }
}
