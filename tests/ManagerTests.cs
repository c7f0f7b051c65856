using System.Diagnostics;
using System.Linq;
using System.Threading;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Resources;
using Xunit;

namespace ELVAZO.NetworkClient.Tests
{
    public class ManagerTests
    {
        private static SessionInfo Session(int processId, bool hidden)
        {
            return new SessionInfo { ProcessId = processId, Hidden = hidden, LoginUserId = "demo", LoginPassword = "geheim", ConfigClient = new ConfigClient { ServerAddress = "manager-test", Library = "ELVLIB" } };
        }

        [Fact]
        public void ManagerListsVisibleSessionsOnceAndDropsEndedOnes()
        {
            TestEnvironment.StartManager();
            // a session process that is not the test's own child, as sessions are not the manager's
            var start = Process.Start(new ProcessStartInfo("sh", "-c 'sleep 5 > /dev/null & echo $!'") { UseShellExecute = false, RedirectStandardOutput = true });
            var child = Process.GetProcessById(int.Parse(start.StandardOutput.ReadLine()));

            Assert.True(Client.RegisterInstance(Session(Process.GetCurrentProcess().Id, false)));
            Assert.False(Client.RegisterInstance(Session(child.Id, false)));
            Assert.True(Client.RegisterInstance(Session(child.Id, true)));
            Assert.True(Client.RegisterInstance(Session(child.Id, true)));

            Assert.Single(Client.GetActiveSessions(), x => x.ConfigClient.ServerAddress == "manager-test");
            Assert.True(Client.GetInstanceByPid(child.Id).Hidden);

            for (int i = 0; i < 50 && Client.GetInstanceByPid(child.Id) != null; i++) Thread.Sleep(100);
            Assert.Null(Client.GetInstanceByPid(child.Id));
        }
    }
}
