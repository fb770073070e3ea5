using System.Text;
using Xunit;

namespace Tests
{
    public class HostStartTests
    {
        [Fact]
        public void AliveStatus_without_update_server_answers_the_status_of_the_failed_stage()
        {
            using (Host host = new Host().Start())
            {
                Assert.True(Host.Wait(() => host.SendText(9999, Host.AliveStatus).StartsWith("9001"), 30));
                Assert.Equal("9001,Parse online data fails.", host.SendText(9999, Host.AliveStatus));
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
                Assert.Empty(host.Send(9999, Host.AliveStatus));
            }
        }
    }
}
