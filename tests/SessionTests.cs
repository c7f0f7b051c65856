/*
 * Drives whole sessions through NetworkClientController, with a ScriptAdapter that reads its
 * messages line by line from a script file and a TestView that records errors and screens instead
 * of showing them. Each test writes a script, lets the controller run the command line to its end,
 * and then checks what the view collected or what the session left in the registry or in files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ELVAZO.NetworkClient.Controller;
using ELVAZO.NetworkClient.Events;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Model.Actions;
using ELVAZO.NetworkClient.Model.Enums;
using ELVAZO.NetworkClient.Resources;
using ELVAZO.NetworkClient.Stubs;
using Microsoft.Win32;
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
            /// <summary>
            /// Counts RequestLoginData calls; starting at 0 makes the first login use the wrong
            /// password, while starting at 1 skips it.
            /// </summary>
            private int logins;

            public TestView(bool wrongPasswordFirst)
            {
                logins = wrongPasswordFirst ? 0 : 1;
            }

            public SessionData Session;
            public event EventHandler<ReplaceVarsEventArgs> ReplaceVars { add { } remove { } }
            public void Init(SessionData sessionData) { Session = sessionData; }
            public void Uninit() { }
            public void DisplayError(SessionData sessionData, string message) { Errors.Add(message); }
            public void ShowStatus(SessionData sessionData) { }
            /// <summary>
            /// Returns a fixed container size of 10, whatever the screen holds.
            /// </summary>
            public int BuildScreenAndCalcContainerSize(SessionData sessionData) { return 10; }
            public string SaveAs;

            /// <summary>
            /// Every save dialog is answered with the path in SaveAs, which is null unless a test
            /// sets it.
            /// </summary>
            public ScreenAction ShowDialog(SessionData sessionData, ScreenDialogSave dialog) { return new DialogAction { File = SaveAs }; }

            public ScreenAction RequestLoginData(LoginInformation loginInformation, SessionData sessionData)
            {
                // Each login request fills configuration, user and password into the session and
                // confirms with EnterAction, so the controller goes on without input.
                sessionData.ConfigClient = new ConfigClient { Name = "Test", ServerAddress = "localhost:8766", Port = 8766, Library = "ELVLIB" };
                sessionData.LoginUserId = "demo";
                sessionData.LoginPassword = logins++ == 0 ? "falsch" : "geheim";
                return new EnterAction();
            }

            public ScreenAction RequestScreen(SessionData sessionData)
            {
                // Records only the newest screen, once for each time the controller asks for
                // input; EnterAction lets the script move on.
                Screens.Add(sessionData.Screens.Last());
                return new EnterAction();
            }
        }

        /// <summary>
        /// The files that the script's downloads serve are taken from this folder.
        /// </summary>
        private static readonly string Web = Path.Combine(TestEnvironment.Repository, "stubs", "web");

        /// <summary>
        /// Plays the script through the controller and the adapter stand-in, as Program.Main joins them.
        /// </summary>
        private static void Run(string folder, TestView view, string commandLine, params string[] script)
        {
            Controller(folder, view, script).StartProgram(commandLine);
        }

        private static NetworkClientController Controller(string folder, TestView view, params string[] script)
        {
            // Started first so the sessions this controller opens find the manager running in the
            // test process.
            TestEnvironment.StartManager();
            var file = Path.Combine(folder, "session.txt");
            // The script goes to session.txt in the given folder, one message per line, for
            // ScriptAdapter to read.
            File.WriteAllLines(file, script);
            return new NetworkClientController { Adapter = new ScriptAdapter { ScriptFile = file, WebFolder = Web }, View = view };
        }

        [Fact]
        public void ProgramStartedWithAFixedIndexGetsItAsFromTheCommandLine()
        {
            var view = new TestView(false);

            // StartProgramParm takes program, start type and index as values instead of a command
            // line; the session must match what parsing "KUNDEN0001-300-1000" gives.
            Controller(TestEnvironment.NewFolder(), view, "Login|demo|geheim").StartProgramParm("KUNDEN0001", ProgramStartType.START_UPDATE, 0, "1000");

            Assert.Equal("KUNDEN0001", view.Session.LoginProgram);
            Assert.Equal(ResourceProvider.ParseCommandLine("KUNDEN0001-300-1000").LoginIdx, view.Session.LoginIdx);
            // Trim allows for padding around the index held in the session.
            Assert.Equal("1000", view.Session.ExtendedIndex.Trim());
        }

        [Fact]
        public void StartWithLoginParameterOnAProfileWithoutLastUsedConfigurationReachesItsScreen()
        {
            var view = new TestView(false);
            const string configurations = @"Software\VB and VBA Program Settings\ELVAZOClient\";
            using (var key = Registry.CurrentUser.CreateSubKey(configurations + "Zweit"))
            {
                key.SetValue("IP", "localhost:8768");
                key.SetValue("Port", "8768");
                key.SetValue("Library", "ZWEITLIB");
                key.SetValue("UseSSL", "0");
            }
            // The saved login information holds only Lokal and no LastUsedConfiguration, so the
            // configuration must come from the /P parameter, which names Zweit from the legacy
            // registry.
            ResourceProvider.SaveLoginInformation(new LoginInformation { Configurations = { new ConfigClient { Name = "Lokal", ServerAddress = "localhost:8765", Port = 8765, Library = "ELVLIB" } } });
            using (var key = Registry.CurrentUser.CreateSubKey(configurations + "*MAIN")) key.SetValue("Zweit", "");
            try
            {
                // /P=demo-geheim-Zweit carries user, password and configuration name, separated by
                // dashes.
                Run(TestEnvironment.NewFolder(), view, "KUNDEN0001-300 /P=demo-geheim-Zweit", "Login|demo|geheim", "Version|4.1", "Screen|KUNDEN0001|KUNDE", "Show");
            }
            finally
            {
                // the user's registry outlasts the test run
                using (var key = Registry.CurrentUser.CreateSubKey(configurations + "*MAIN")) key.DeleteValue("Zweit");
            }

            Assert.Equal("KUNDEN0001", view.Screens.Single().ProgramName);
            // After login the user id is stored on the configuration with server localhost:8768,
            // which is Zweit.
            Assert.Equal("demo", ResourceProvider.AssembleLoginInformation().Configurations.Single(x => x.ServerAddress == "localhost:8768").LastUserId);
        }

        [Fact]
        public void SessionLogsInShowsMenuAndScreenAndExecutesCommand()
        {
            var folder = TestEnvironment.NewFolder();
            // true makes the first login fail, which must produce exactly one error before the
            // second attempt succeeds.
            var view = new TestView(true);

            // The menu screen comes first and the customer screen second; the command then runs
            // with %usr% and %lib% replaced by demo and ELVLIB.
            Run(folder, view, "PGZAGNMENU-300 /LOGIN",
                "Login|demo|geheim", "Version|4.1", "Menu|PGZAGNMENU|MENU", "Show",
                "Screen|KUNDEN0001|KUNDE", "Field|KUNDE|1|0|10|Kunde|1000", "Show",
                "Command|touch " + folder + "/%usr%-%lib%");

            Assert.Single(view.Errors);
            var menu = view.Screens[0].Elements.OfType<ScreenMenuTree>().Single().Menufile;
            Assert.NotEmpty(menu.Entries);
            Assert.Equal("KUNDEN0001", view.Screens[1].ProgramName);
            var command = Path.Combine(folder, "demo-ELVLIB");
            for (int i = 0; i < 50 && !File.Exists(command); i++) Thread.Sleep(100);
            Assert.True(File.Exists(command));
        }

        [Fact]
        public void PolicyOfTheScreenHidesProtectsAndRenamesFields()
        {
            var view = new TestView(false);

            // Policy lines after a W line apply to the program and mask it names; only the W
            // KUNDEN0001 KUNDE group matches, so KUNDE becomes protected with the text
            // Kundennummer, NAME invisible, and the HI under KUNDEN0003 leaves ORT unhidden.
            Run(TestEnvironment.NewFolder(), view, "KUNDEN0001-300 /LOGIN",
                "Login|demo|geheim", "Version|4.1",
                "Policy|W KUNDEN0002 KUNDE|W KUNDEN0001 KUNDE|P KUNDE      PR Kundennummer|P NAME       IV|W KUNDEN0003 KUNDE|P ORT        HI",
                "Screen|KUNDEN0001|KUNDE", "Field|KUNDE|1|0|10|Kunde|1000", "Field|NAME|2|0|30|Name|Muster AG", "Field|ORT|3|0|20|Ort|Bern", "Show");

            var fields = view.Screens.Single().Elements.OfType<ScreenField>().ToDictionary(x => x.Name);
            Assert.Equal(FieldDisplayMode.ProtectedField, fields["KUNDE"].DisplayMode);
            Assert.Equal("Kundennummer", fields["KUNDE"].Description);
            Assert.True(fields["NAME"].Invisible);
            Assert.False(fields["ORT"].Hidden);
        }

        [Fact]
        public void PolicyColoursTheLastColumnAndNoneBeyondIt()
        {
            var view = new TestView(false);

            // The B lines name 000002 and 000003 while the container has only two columns; the
            // test expects the first column uncoloured, the second FF8000, and nothing to fail on
            // the missing third.
            Run(TestEnvironment.NewFolder(), view, "KUNDEN0001-300 /LOGIN", "Login|demo|geheim", "Version|4.1", "Policy|W KUNDEN0001 KUNDE|B 000002 FF8000|B 000003 R",
                "Screen|KUNDEN0001|KUNDE", "Container|4|0|70|8", "Column|NR|6|Nr.", "Column|NAME|30|Name", "Show");

            var columns = view.Screens.Single().Elements.OfType<ScreenContainer>().Single().Columns;
            // Alpha is masked off so only the RGB bits are compared; an unset colour stays null
            // through the ?. chain.
            Assert.Equal(new int?[] { null, 0xFF8000 }, columns.Select(x => x.AlternativeColor?.ToArgb() & 0xFFFFFF));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DelayedDownloadIsSavedWhereTheUserChooses(bool targetExists)
        {
            var folder = TestEnvironment.NewFolder();
            var view = new TestView(false) { SaveAs = Path.Combine(folder, "liesmich.txt") };
            // In the second case the download has to overwrite an existing file.
            if (targetExists) File.WriteAllText(view.SaveAs, "alter Inhalt");

            Run(folder, view, "KUNDEN0001-300 /LOGIN", "Login|demo|geheim", "Version|4.1", "Screen|KUNDEN0001|KUNDE", "DelayedDownload|readme.txt|1");

            Assert.Equal(File.ReadAllText(Path.Combine(Web, "readme.txt")), File.ReadAllText(view.SaveAs));
        }
    }
}
