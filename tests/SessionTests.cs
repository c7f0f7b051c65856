using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ELVAZO.NetworkClient.Controller;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Model.Actions;
using ELVAZO.NetworkClient.Stubs;
using Xunit;

namespace ELVAZO.NetworkClient.Tests
{
    public class SessionTests
    {
        /// <summary>
        /// Logs in with a wrong password first, then with the right one, and records what the controller shows.
        /// </summary>
        private class TestView : INetworkClientView
        {
            public readonly List<string> Errors = new List<string>();
            public readonly List<ScreenStructure> Screens = new List<ScreenStructure>();
            private int logins;

            public void Init(SessionData sessionData) { }
            public void Uninit() { }
            public void DisplayError(SessionData sessionData, string message) { Errors.Add(message); }
            public void ShowStatus(SessionData sessionData) { }
            public int BuildScreenAndCalcContainerSize(SessionData sessionData) { return 10; }
            public ScreenAction ShowDialog(SessionData sessionData, ScreenDialogSave dialog) { return null; }

            public ScreenAction RequestLoginData(LoginInformation loginInformation, SessionData sessionData)
            {
                sessionData.ConfigClient = new ConfigClient { Name = "Test", ServerAddress = "localhost:8766", Port = 8766, Library = "ELVLIB" };
                sessionData.LoginUserId = "demo";
                sessionData.LoginPassword = logins++ == 0 ? "falsch" : "geheim";
                return new EnterAction();
            }

            public ScreenAction RequestScreen(SessionData sessionData)
            {
                Screens.Add(sessionData.Screens.Last());
                return new EnterAction();
            }
        }

        [Fact]
        public void SessionLogsInShowsMenuAndScreenAndExecutesCommand()
        {
            TestEnvironment.StartManager();
            var folder = TestEnvironment.NewFolder();
            var script = Path.Combine(folder, "session.txt");
            File.WriteAllLines(script, new[] {
                "Login|demo|geheim", "Version|4.1", "Menu|PGZAGNMENU|MENU", "Show",
                "Screen|KUNDEN0001|KUNDE", "Field|KUNDE|1|0|10|Kunde|1000", "Show",
                "Command|touch " + folder + "/%usr%-%lib%" });
            var view = new TestView();
            var adapter = new ScriptAdapter { ScriptFile = script, WebFolder = Path.Combine(TestEnvironment.Repository, "stubs", "web") };

            new NetworkClientController { Adapter = adapter, View = view }.StartProgram("PGZAGNMENU-300 /LOGIN");

            Assert.Single(view.Errors);
            var menu = view.Screens[0].Elements.OfType<ScreenMenuTree>().Single().Menufile;
            Assert.NotEmpty(menu.Entries);
            Assert.Equal("KUNDEN0001", view.Screens[1].ProgramName);
            var command = Path.Combine(folder, "demo-ELVLIB");
            for (int i = 0; i < 50 && !File.Exists(command); i++) Thread.Sleep(100);
            Assert.True(File.Exists(command));
        }
    }
}
