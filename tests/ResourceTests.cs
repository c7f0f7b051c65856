using System.IO;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Resources;
using Xunit;

namespace ELVAZO.NetworkClient.Tests
{
    public class ResourceTests
    {
        public ResourceTests()
        {
            Assert.NotNull(TestEnvironment.Root);
        }

        [Fact]
        public void CommandLineNamesProgramFunctionAndIndex()
        {
            var session = ResourceProvider.ParseCommandLine("KUNDEN0001-300-1000");
            Assert.Equal("KUNDEN0001", session.LoginProgram);
            Assert.Equal("3", session.LoginFkt);
            Assert.Equal("1000", session.ExtendedIndex);
        }

        [Fact]
        public void Elvazo400FileGivesTheProgramToStart()
        {
            var file = Path.Combine(TestEnvironment.NewFolder(), "start.elvazo400");
            File.WriteAllLines(file, new[] { "KUNDEN0002-300" });

            Assert.Equal("KUNDEN0002", ResourceProvider.ParseCommandLine(file).LoginProgram);
        }

        [Fact]
        public void ConfigTracksOnlyChangedValues()
        {
            var config = new ConfigPresentation();
            config.LastUsedSavePath = "a";
            Assert.True(config.HasModified());
            config.GetModifiedValuesAndReset();
            config.LastUsedSavePath = "a";
            Assert.False(config.HasModified());
        }
    }
}
