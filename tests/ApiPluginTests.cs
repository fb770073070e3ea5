/*
 * Tests the host's plug-ins through its command port. Each test builds a Host from a fresh copy of
 * the run folder, sends it a command of eight bytes (or none) followed by semicolon-separated
 * text, and checks the text replies, the registry values Host reads back from disk, files in the
 * run folder and the host's console output. RecoveryDrive is a class fixture, so xUnit creates it
 * once before the first test here and disposes it after the last. Tests that need registry values
 * to be there at startup write them with SetRegistry before calling Start.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>The recovery drive that the Burn Recovery and PELRAVEL Recovery plug-ins look for (Windows folder is "" under mono).</summary>
    public sealed class RecoveryDrive : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so this records whether
        /// /RE_DRIVE existed before this fixture; Dispose then removes the folder only if the
        /// fixture made it and leaves an existing drive alone.
        /// </summary>
        private readonly bool Created = !Directory.Exists("/RE_DRIVE");

        public RecoveryDrive()
        {
            // CreateDirectory makes both levels in one call, and WriteAllText overwrites a file
            // left behind by an earlier run.
            Directory.CreateDirectory("/RE_DRIVE/RECOVERYCD_ISO");
            File.WriteAllText("/RE_DRIVE/RECOVERYCD_ISO/pelravelRecovery.exe", "");
        }

        public void Dispose()
        {
            if (Created) Directory.Delete("/RE_DRIVE", true);
        }
    }

    public class ApiPluginTests : IClassFixture<RecoveryDrive>
    {
        /// <summary>
        /// The trailing backslash lets a subkey be appended directly, as in Key + "System Restore";
        /// Host.ValuesFile turns the result into a folder path.
        /// </summary>
        private const string Key = @"SOFTWARE\WOW6432Node\PELRAVEL\One Dragon Center\Component\";
        private static readonly byte[] None = new byte[0];
        /// <summary>
        /// Sent to ID 9999, this command is answered with text that names the loaded plug-ins, as
        /// the first two tests check.
        /// </summary>
        private static readonly byte[] ComponentInfo = { 5, 3, 1, 8, 0, 0, 0, 3 };

        [Fact]
        public void Notebook_loads_the_recovery_plugins_and_not_System_Restore()
        {
            // With stubs/device.ini the recovery plug-ins load and System Restore does not; the
            // default device-desktop.ini, used by the next test, gives System Restore.
            using (Host host = new Host("device.ini").Start())
            {
                string loaded = host.SendText(9999, ComponentInfo);
                Assert.Contains("Burn Recovery", loaded);
                Assert.Contains("PELRAVEL Recovery", loaded);
                Assert.DoesNotContain("System Restore", loaded);
            }
        }

        [Fact]
        public void SystemRestore_creates_restores_and_deletes_restore_points()
        {
            using (Host host = new Host().Start())
            {
                Assert.Contains("System Restore", host.SendText(9999, ComponentInfo));
                // A scan with -1 answers a JSON array, "[]" while there are no restore points.
                Assert.Equal("[]", host.SendText(1007, None, "SystemRestore;scan;-1; "));
                // As the create dialog sends them: reset, create, poll.
                Assert.Equal("failed", host.SendText(1007, None, "SystemRestoreResult;reset; ; "));
                // Create answers failed at once; its outcome is read by polling
                // SystemRestoreResult, which gives true once the point exists, for up to 10
                // seconds.
                Assert.Equal("failed", host.SendText(1007, None, "SystemRestore;create;0;Before update"));
                Assert.True(Host.Wait(() => host.SendText(1007, None, "SystemRestoreResult; ; ; ") == "true", 10));
                Assert.Contains("\"Description\":\"Before update\"", host.SendText(1007, None, "SystemRestore;scan;-1; "));

                // Restoring point 1 shows up as restore-points.txt.restore next to the store named
                // by PELRAVEL_RESTORE_STORE; the result is reset first so that polling after
                // restoring the missing point 9 sees false and not an earlier outcome.
                host.SendText(1007, None, "SystemRestore;restore;1; ");
                Assert.True(Host.Wait(() => File.Exists(Path.Combine(host.Folder, "restore-points.txt.restore")), 10));
                Assert.Equal("failed", host.SendText(1007, None, "SystemRestoreResult;reset; ; "));
                host.SendText(1007, None, "SystemRestore;restore;9; ");
                Assert.True(Host.Wait(() => host.SendText(1007, None, "SystemRestoreResult; ; ; ") == "false", 10));

                // Deleting point 1 answers true the first time and false the second, as the point
                // is already gone, leaving the scan empty.
                Assert.Equal("true", host.SendText(1007, None, "SystemRestore;delete;1; "));
                Assert.Equal("false", host.SendText(1007, None, "SystemRestore;delete;1; "));
                Assert.Equal("[]", host.SendText(1007, None, "SystemRestore;scan;-1; "));
            }
        }

        /// <summary>
        /// Reads RPSessionInterval through the service; the next test expects 0 after
        /// restoreDriveoOpen;0 and 1 after restoreDriveoOpen;1.
        /// </summary>
        private const string ProtectionRead = @"SystemRestoreRwRegistry;HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore;RPSessionInterval; ;R";

        [Fact]
        public void SystemRestore_creates_no_point_while_protection_is_off()
        {
            using (Host host = new Host().Start())
            {
                // The page reads the protection state through the service, another process.
                Assert.Equal("true", host.SendText(1007, None, "SystemRestore;restoreDriveoOpen;0; "));
                Assert.Equal("0", host.SendText(1007, None, ProtectionRead));
                host.SendText(1007, None, "SystemRestore;create;0;Off");
                Assert.True(Host.Wait(() => host.SendText(1007, None, "SystemRestoreResult; ; ; ") == "false", 10));
                Assert.Equal("true", host.SendText(1007, None, "SystemRestore;restoreDriveoOpen;1; "));
                Assert.Equal("1", host.SendText(1007, None, ProtectionRead));
                host.SendText(1007, None, "SystemRestore;create;0;On");
                Assert.True(Host.Wait(() => host.SendText(1007, None, "SystemRestoreResult; ; ; ") == "true", 10));
            }
        }

        [Fact]
        public void SystemRestore_counts_P024_and_sends_the_previous_days_to_the_host()
        {
            using (Host host = new Host())
            {
                // P024 holds 3 with yesterday as LastDate, so UC_Loaded finds a new day: the count
                // goes back to 1, an entry with Code P024 appears in ListData, and the host writes
                // the command 05 03 01 08 00 00 08 02 to ID 9999 on its console.
                host.SetRegistry(Key + @"System Restore\MiscellaneousData", "P024", 3);
                host.SetRegistry(Key + @"System Restore\MiscellaneousData", "LastDate", DateTime.Now.AddDays(-1).ToString("yyyyMMdd"));
                host.Start();
                Assert.Equal("increase count of P024", host.SendText(1007, None, "UC_Loaded"));
                Assert.True(Host.Wait(() => host.Registry(Key + @"System Restore\MiscellaneousData", "P024") == "1", 10));
                Assert.Contains(">> 9999, 05 03 01 08 00 00 08 02", host.OutputText);
                Assert.Contains("\"Code\":\"P024\"", host.Registry(Key + @"System Restore\MiscellaneousData", "ListData"));
            }
        }

        [Fact]
        public void SystemRestore_startup_with_the_package_installed_clears_the_package_path()
        {
            using (Host host = new Host())
            {
                // The run folder's packages folder holds this package folder, and startup is
                // expected to delete UserNamePkgPath, which points at it.
                Directory.CreateDirectory(Path.Combine(host.Folder, "packages", "9426TELLAREL.BusinessCenter_kzh8wxbdkxb8p"));
                host.SetRegistry(Key + "System Restore", "UserNamePkgPath", Path.Combine(host.Folder, "packages"));
                host.Start();
                Assert.True(Host.Wait(() => host.Registry(Key + "System Restore", "UserNamePkgPath") == null, 10));
            }
        }

        [Fact]
        public void BurnRecovery_on_a_board_lays_out_its_tool_and_keeps_its_registry_settings()
        {
            // Deleting an earlier copy makes the check below prove that this startup wrote the
            // tool.
            if (File.Exists("/RE_DRIVE/RECOVERY/BurnRecovery.exe")) File.Delete("/RE_DRIVE/RECOVERY/BurnRecovery.exe");
            using (Host host = new Host().Start())
            {
                Assert.True(File.Exists("/RE_DRIVE/RECOVERY/BurnRecovery.exe"));
                // A write answers True, a read returns the path with a backslash appended, a read
                // after Clear answers Failed, and a command without the fourth field answers
                // False.
                Assert.Equal("True", host.SendText(1011, None, "BurnRecoveryRwRegistry;ISOPath;/tmp/iso;W"));
                Assert.Equal(@"/tmp/iso\", host.SendText(1011, None, "BurnRecoveryRwRegistry;ISOPath; ;R"));
                Assert.Equal("True", host.SendText(1011, None, "BurnRecoveryRwRegistry; ; ;Clear"));
                Assert.Equal("Failed", host.SendText(1011, None, "BurnRecoveryRwRegistry;ISOPath; ;R"));
                Assert.Equal("False", host.SendText(1011, None, "BurnRecoveryRwRegistry;ISOPath"));
            }
        }

        [Fact]
        public void PELRAVELRecovery_keeps_its_usage_counts_and_refuses_a_short_count_list()
        {
            using (Host host = new Host())
            {
                // A count kept from more than 30 days back is dropped, not added to today's.
                host.SetRegistry(Key + @"PELRAVEL Recovery\MiscellaneousData", "P142", 5);
                // LastDate is 40 days back, beyond 30, so the stored 5 is dropped and P142 becomes
                // the sent 2, not 7; the reply names all six codes, including those sent as 0, and
                // a list holding one count answers false.
                host.SetRegistry(Key + @"PELRAVEL Recovery\MiscellaneousData", "LastDate", DateTime.Now.AddDays(-40).ToString("yyyyMMdd"));
                host.Start();
                Assert.Equal("increase count of P140, P141, P142, P143, P144, P145", host.SendText(1012, None, "PELRAVELRecovery;1;0;2;0;1;0"));
                Assert.True(Host.Wait(() => host.Registry(Key + @"PELRAVEL Recovery\MiscellaneousData", "P142") == "2", 10));
                Assert.Equal("false", host.SendText(1012, None, "PELRAVELRecovery;1"));
            }
        }
    }
}
