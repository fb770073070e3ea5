/*
 * Tests the host's data jobs end to end. Counts sent with ActionCommand are kept encrypted in
 * Data/ActionData.dat and must still be there after the host is killed and restarted. After
 * Command(2) the earlier days' counts are posted to the update server, whose request bodies the
 * test reads back from the posts folder, and only then is a registration sent with Command(1)
 * posted.
 */
using System;
using System.IO;
using System.Linq;
using CS_CommonAPI;
using Xunit;

namespace Tests
{
    /// <summary>The host's data jobs: registrations and the cloud sync post to the update server stand-in; the action counts kept in ActionData.dat.</summary>
    public class DataJobTests
    {
        /// <summary>
        /// The last byte picks the job: the test sends 1 with a JSON list of registrations and 2
        /// with an email and a MAC address.
        /// </summary>
        private static byte[] Command(byte b7)
        {
            return new byte[] { 5, 3, 1, 8, 0, 0, 7, b7 };
        }

        private static readonly byte[] ActionCommand = { 5, 3, 1, 8, 0, 0, 8, 1 };

        private static string Posts(Host host)
        {
            string folder = Path.Combine(host.Folder, "posts");
            // Bodies are joined in file-name order; the result is empty until the server has
            // written a posts folder.
            return Directory.Exists(folder) ? string.Concat(Directory.GetFiles(folder, "*.body").OrderBy(x => x).Select(File.ReadAllText)) : "";
        }

        /// <summary>ActionData.dat read back through the program's own cipher and the host's key (DataCenter.CryptoKey).</summary>
        private static string ActionData(Host host)
        {
            return C_Encrypt.DecryptBase64(File.ReadAllText(Path.Combine(host.App, "Data", "ActionData.dat")), 232345599.ToString("X"));
        }

        [Fact]
        public void Action_counts_survive_a_restart_and_earlier_days_are_posted_after_RegisterReady()
        {
            using (Host host = new Host())
            {
                string data = Path.Combine(host.Www, "DefineData", "Define_Base.dat");
                // Switches the sync settings in this run's copy of the define data; Replace
                // changes nothing if this exact text is missing, and the test then runs with the
                // copied settings.
                File.WriteAllText(data, File.ReadAllText(data).Replace("\"SyncMode\": 0, \"SyncCycle\": 0", "\"SyncMode\": 4, \"SyncCycle\": 1"));
                Directory.CreateDirectory(Path.Combine(host.App, "Data"));
                // Seeds an earlier day, 20261201, with an Open count of 2, encrypted with the same
                // cipher and key that ActionData uses to read the file back.
                File.WriteAllText(Path.Combine(host.App, "Data", "ActionData.dat"), C_Encrypt.EncryptBase64("{\"DataType\":\"Action Data\",\"ActionDatas\":[{\"Date\":\"20261201\",\"Ticks\":0,\"Actions\":[\"Open\"],\"Datas\":[2]}]}", 232345599.ToString("X")));
                host.Start();
                host.Send(9999, ActionCommand, "P001");
                host.Send(9999, ActionCommand, "P001");
                // Killing the host gives it no chance to save on exit, so the count of 3 checked
                // below shows that the first two sends were already written to the file.
                host.Process.Kill();
                host.Process.WaitForExit();
                host.Start();
                host.Send(9999, ActionCommand, "P001");
                string today = "\"Actions\":[\"P001\"],\"Datas\":[3],\"Date\":\"" + DateTime.Now.ToString("yyyyMMdd") + "\"";
                Assert.Contains(today, ActionData(host));
                Assert.Contains("\"Date\":\"20261201\"", ActionData(host));

                // A registration sent before Command(2) only logs a failed cloud sync, and the
                // last assertion shows it is never posted.
                host.Send(9999, Command(1), "[{\"email\":\"before@example.com\",\"SN\":\"A1\"}]");
                Assert.Contains("Sync Cloud Data Fail.", host.Log);
                host.Send(9999, Command(2), "user@example.com,00:11:22:33:44:55");
                Assert.True(Host.Wait(() => Posts(host).Contains("user@example.com"), 30));
                Assert.True(Host.Wait(() => Posts(host).Contains("\"Date\":\"20261201\""), 30), host.Log);
                // The file keeps only today's entry: one read, as the rewrite may be under way.
                Assert.True(Host.Wait(() => { string kept = ActionData(host); return kept.Contains(today) && !kept.Contains("20261201"); }, 10));
                host.Send(9999, Command(1), "[{\"email\":\"buyer@example.com\",\"SN\":\"PN2026A000001\"}]");
                Assert.True(Host.Wait(() => Posts(host).Contains("\"DataType\":\"Registration\"") && Posts(host).Contains("buyer@example.com"), 10));
                Assert.DoesNotContain("before@example.com", Posts(host));
            }
        }
    }
}
