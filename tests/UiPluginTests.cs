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
                Assert.Equal("increase count of P140, P141, P142, P143, P144, P145", host.SendText(1012, None, "PELRAVELRecovery;1;0;2;0;1;0"));
            }
        }

        [Fact]
        public void SystemRestore_page_requests_reach_the_plugin()
        {
            using (Host host = new Host().Start())
            {
                // UC_System_Restore.xaml.cs: page load, scan and the protection interval read through the service.
                Assert.Equal("increase count of P024", host.SendText(1007, None, "UC_Loaded"));
                host.SendText(1007, None, @"SystemRestoreRwRegistry;HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore;RPSessionInterval;1;W");
                Assert.True(Host.Wait(() => host.SendText(1007, None, @"SystemRestoreRwRegistry;HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore;RPSessionInterval; ;R") == "1", 20));
                Assert.Equal("true", host.SendText(1007, None, "SystemRestore;restoreDriveoOpen;1; "));
                Assert.Equal("true", host.SendText(1007, None, "SystemRestore;openWindowsDefaultRestore;1; "));
                Assert.True(Host.Wait(() => File.ReadAllText(host.Programs).Contains("SystemPropertiesProtection.exe"), 10));
                // UC_SystemRestore.xaml.cs: the create dialog keeps the package path, creates, polls and clears the path.
                Assert.Equal("True", host.SendText(1007, None, @"SystemRestoreRwRegistry;HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\PELRAVEL\One Dragon Center\Component\System Restore;UserNamePkgPath;C:\Users\u\Packages;W"));
                Assert.Equal("failed", host.SendText(1007, None, "SystemRestoreResult;reset; ; "));
                Assert.Equal("failed", host.SendText(1007, None, "SystemRestore;create;0;Before update"));
                Assert.True(Host.Wait(() => host.SendText(1007, None, "SystemRestoreResult; ; ; ") == "true", 10));
                Assert.Equal("True", host.SendText(1007, None, @"SystemRestoreRwRegistry;SOFTWARE\WOW6432Node\PELRAVEL\One Dragon Center\Component\System Restore;UserNamePkgPath; ;Delete"));
                // SRP_Restore.xaml.cs and SRP_Delete.xaml.cs send "SystemRestore;restore;<n>; " and
                // "SystemRestore;delete;<n>; ", which ApiPluginTests sends.
            }
        }
    }
}
