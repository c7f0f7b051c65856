/*
 * Checks how the session manager tracks registered sessions, both through the static Client calls
 * once TestEnvironment.StartManager has set it up in this process and through a Manager built
 * directly.
 */
using System.Diagnostics;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Resources;
using Xunit;

namespace ELVAZO.NetworkClient.Tests
{
    public class ManagerTests
    {
        /// <summary>
        /// Each session carries this test process's own id, so GetInstanceByPid can find it; only
        /// the hidden flag varies.
        /// </summary>
        private static SessionInfo Session(bool hidden)
        {
            return new SessionInfo { ProcessId = Process.GetCurrentProcess().Id, Hidden = hidden, LoginUserId = "demo", LoginPassword = "geheim", ConfigClient = new ConfigClient { ServerAddress = "manager-test", Library = "ELVLIB" } };
        }

        [Fact]
        public void ManagerListsAVisibleSessionOnceAndFindsItsProcess()
        {
            TestEnvironment.StartManager();

            Assert.True(Client.RegisterInstance(Session(false)));
            var converter = ResourceMultiSizeImage.Converter;
            // A second visible session for the same process is refused, while hidden ones are
            // accepted each time.
            Assert.False(Client.RegisterInstance(Session(false)));
            Assert.True(Client.RegisterInstance(Session(true)));
            Assert.True(Client.RegisterInstance(Session(true)));

            // Only the visible session is listed; the hidden ones do not appear.
            Assert.Single(Client.GetActiveSessions(), x => x.ConfigClient.ServerAddress == "manager-test");
            Assert.Equal(Process.GetCurrentProcess().Id, Client.GetInstanceByPid(Process.GetCurrentProcess().Id).ProcessId);
            // the calls left no further channel open for the images
            Assert.True(ReferenceEquals(converter, ResourceMultiSizeImage.Converter));
        }

        [Fact]
        public void ManagerRemovesASessionGivenAsTheCopyThatThePipeDelivers()
        {
            var manager = new Manager();
            manager.RegisterInstance(Session(true));
            manager.RegisterInstance(Session(false));

            // A fresh object equal in content to the visible session is removed, so removal
            // matches by value rather than by reference.
            manager.RemoveInstance(Session(false));

            Assert.Empty(manager.GetAllInstances());
            // GetAllInstances leaves the hidden session out, yet GetInstanceByPid still finds it.
            Assert.True(manager.GetInstanceByPid(Process.GetCurrentProcess().Id).Hidden);
        }
    }
}
