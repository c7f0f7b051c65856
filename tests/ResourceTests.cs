/*
 * Exercises ResourceProvider and its neighbours on files, the registry and processes: command
 * lines and the files they name, saved login configurations, cached menus and images, presentation
 * settings, binary serialization of screen trees and the start of external commands. Tests that
 * need files take a fresh folder from TestEnvironment.NewFolder. Legacy types are reached by name
 * through reflection in CallLegacy.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using ELVAZO.NetworkClient.Exceptions;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Model.Enums;
using ELVAZO.NetworkClient.Resources;
using Microsoft.Win32;
using Xunit;

namespace ELVAZO.NetworkClient.Tests
{
    public class ResourceTests
    {
        /// <summary>
        /// Reading Root runs TestEnvironment's static constructor, so the redirected TEMP, APPDATA
        /// and registry are in place before any test reaches ResourceProvider.
        /// </summary>
        public ResourceTests()
        {
            Assert.NotNull(TestEnvironment.Root);
        }

        /// <summary>
        /// Looks up a type of the LegacyResources namespace in ResourceProvider's assembly by its
        /// short name and invokes a public static method on it; a name that is not found ends in a
        /// NullReferenceException.
        /// </summary>
        private static object CallLegacy(string type, string method, params object[] arguments)
        {
            return typeof(ResourceProvider).Assembly.GetType("ELVAZO.NetworkClient.Resources.LegacyResources." + type).GetMethod(method).Invoke(null, arguments);
        }

        [Fact]
        public void CommandLineNamesProgramFunctionAndIndex()
        {
            // The line splits at its dashes: the test expects the middle part 300 to give LoginFkt
            // "3" and the last part to become ExtendedIndex.
            var session = ResourceProvider.ParseCommandLine("KUNDEN0001-300-1000");
            Assert.Equal("KUNDEN0001", session.LoginProgram);
            Assert.Equal("3", session.LoginFkt);
            Assert.Equal("1000", session.ExtendedIndex);
        }

        [Fact]
        public void Elvazo400FileGivesTheProgramToStart()
        {
            // A path ending in .elvazo400 is read as a file whose line holds the command line, so
            // the program comes from its content, not from the path.
            var file = Path.Combine(TestEnvironment.NewFolder(), "start.elvazo400");
            File.WriteAllLines(file, new[] { "KUNDEN0002-300" });

            Assert.Equal("KUNDEN0002", ResourceProvider.ParseCommandLine(file).LoginProgram);
        }

        [Fact]
        public void ConfigTracksOnlyChangedValues()
        {
            // Assigning a value marks the config modified; GetModifiedValuesAndReset clears the
            // mark, and assigning the value it already holds leaves it clear.
            var config = new ConfigPresentation();
            config.LastUsedSavePath = "a";
            Assert.True(config.HasModified());
            config.GetModifiedValuesAndReset();
            config.LastUsedSavePath = "a";
            Assert.False(config.HasModified());
        }

        [Fact]
        public void MaskFileStartsItsProgramWithItsFieldData()
        {
            var folder = TestEnvironment.NewFolder();
            var mask = new MaskFile { ProgramName = "PGKUNDE001", MaskName = "KUNDE" };
            mask.FieldData.Add("KUNDE", "1000");
            mask.FieldData.Add("FILTER", "ORT=Bern");
            // Round trip through WriteNcm and ParseCommandLine: program, mask name and each field
            // value, including one that contains an equals sign, come back from the file.
            MaskFileProvider.WriteNcm(mask, Path.Combine(folder, "kunde.ncm"));

            var session = ResourceProvider.ParseCommandLine(Path.Combine(folder, "kunde.ncm"));
            Assert.Equal("PGKUNDE001", session.LoginProgram);
            Assert.Equal("KUNDE", session.LoginNcm.MaskName);
            Assert.Equal("1000", session.LoginNcm.FieldData["KUNDE"]);
            Assert.Equal("ORT=Bern", session.LoginNcm.FieldData["FILTER"]);

            // A .ncm holding only a section header is rejected with ParseCommandLineException
            // instead of yielding a session.
            File.WriteAllLines(Path.Combine(folder, "fremd.ncm"), new[] { "[KUNDE]" });
            Assert.Throws<ParseCommandLineException>(() => ResourceProvider.ParseCommandLine(Path.Combine(folder, "fremd.ncm")));
        }

        [Fact]
        public void LoginInformationIsSavedWithoutDuplicatesAndLoadedBack()
        {
            // A, B and D share server host:1 and library LIB, while C differs only in its library;
            // keeping A and C means the first configuration of each server-and-library pair wins,
            // whatever the names.
            var info = new LoginInformation();
            info.Configurations.Add(new ConfigClient { Name = "A", ServerAddress = "host:1", Library = "LIB" });
            info.Configurations.Add(new ConfigClient { Name = "B", ServerAddress = "host:1", Library = "LIB" });
            info.Configurations.Add(new ConfigClient { Name = "C", ServerAddress = "host:1", Library = "LIB2" });
            info.Configurations.Add(new ConfigClient { Name = "D", ServerAddress = "host:1", Library = "LIB" });
            ResourceProvider.SaveLoginInformation(info);

            Assert.Equal(new[] { "A", "C" }, ResourceProvider.AssembleLoginInformation().Configurations.Select(x => x.Name));
        }

        [Fact]
        public void LegacyConfigurationsAreListedWithoutTheMainOrTheTempKey()
        {
            Func<LoginInformation> read = () => (LoginInformation)CallLegacy("VB6Environement", "AssembleLoginInformation");
            using (var root = Registry.CurrentUser.CreateSubKey(@"Software\VB and VBA Program Settings\ELVAZOClient"))
            {
                // Passing false lets a missing key go without error; with both special keys gone,
                // nothing may be listed.
                root.DeleteSubKeyTree("*MAIN", false);
                root.DeleteSubKeyTree("*TEMP", false);
                Assert.Empty(read().Configurations);

                using (var key = root.CreateSubKey("Alt")) key.SetValue("IP", "alt:1");
                // *MAIN names Alt as a value; the listing must hold Alt with its IP as server
                // address, but not the *MAIN key itself.
                using (var key = root.CreateSubKey("*MAIN")) key.SetValue("Alt", "");
                var configurations = read().Configurations;
                // *MAIN is deleted before the assertion, so a failing check does not leave it in
                // the user's registry.
                root.DeleteSubKeyTree("*MAIN");
                Assert.Equal("alt:1", Assert.Single(configurations).ServerAddress);
            }
        }

        [Fact]
        public void RememberedLoginIsClearedThoughTheTrayIgnoresTheCloseRequest()
        {
            // A copy of /bin/sleep named ELVAZOTray is found by that process name.
            var exe = Path.Combine(TestEnvironment.NewFolder(), "ELVAZOTray");
            File.Copy("/bin/sleep", exe);
            // The shell ignores SIGTERM and the sleeper inherits that, so a close request has no
            // effect; left alone, it would run 30 seconds.
            using (var tray = Process.Start("sh", "-c \"trap '' TERM; " + exe + " 30 & wait\""))
            {
                Assert.True(SpinWait.SpinUntil(() => Process.GetProcessesByName("ELVAZOTray").Any(), 5000));
                var watch = Stopwatch.StartNew();

                CallLegacy("ELVAZOTray", "ClearRememberedLogin", new SessionData());

                // Finishing within 20 seconds, short of the 30-second sleep, shows that
                // ClearRememberedLogin ended the tray instead of waiting for it to quit.
                tray.WaitForExit();
                Assert.InRange(watch.Elapsed.TotalSeconds, 0, 20);
            }
        }

        [Fact]
        public void MenuComesFromTheCacheWhenTheServerIsUnreachable()
        {
            // as in a new process: the file is cached, but its resource was never loaded
            var cached = Resource.GetResource("menufile.dat");
            // The shared menufile.dat resource points at a fresh folder with FullPath and
            // Timestamp cleared, so the file on disk is all it can load.
            cached.TempPath = TestEnvironment.NewFolder();
            cached.FullPath = null;
            cached.Timestamp = null;
            File.WriteAllLines(Path.Combine(cached.TempPath, "menufile.dat"), new[] { "V4.1", "ITM;Aus dem Cache;3;KUNDEN0001;300" });

            // Port 1 on localhost is not expected to answer, so GetMenuFile has to fall back on
            // the cached copy.
            var menu = ResourceProvider.GetMenuFile(new SessionData { ConfigClient = new ConfigClient { ServerAddress = "localhost:1", PresentationConfig = new ConfigPresentation() } });

            Assert.Equal("Aus dem Cache", menu.Entries.Last().Beschreibung);
        }

        [Fact]
        public void LegacyPresentationConfigIsWrittenToTheRegistryAndReadBack()
        {
            // A random configuration name keeps this test's registry entries apart from those of
            // other runs.
            var session = new SessionData { ConfigClient = new ConfigClient { Name = "Test-" + Guid.NewGuid().ToString("N") } };
            var config = new ConfigPresentation { FontNormal = "Arial", FontFixed = "Courier", FontSizeDelta = 1.5f, RecognitionText = "TEST", RecognitionColor = Color.Red };
            ResourceProvider.VB6WritePresentationConfig(session, config);

            var read = ResourceProvider.VB6ReadPresentationConfiguration(session);
            // Colours are compared by ARGB value; FullscreenDevice was never set and must read
            // back as null.
            Assert.Equal(new object[] { "Arial", "Courier", 1.5f, "TEST", Color.Red.ToArgb(), null }, new object[] { read.FontNormal, read.FontFixed, read.FontSizeDelta, read.RecognitionText, read.RecognitionColor.Value.ToArgb(), read.FullscreenDevice });
            Assert.False(read.HasModified());

            // the configuration that stands in when the registry has none is written without its unset texts
            ResourceProvider.VB6WritePresentationConfig(session, new ConfigPresentation { FontSizeDelta = 2f });
            // Only FontSizeDelta is set here; reading back 2 shows that the second write replaced
            // the 1.5 from the first.
            Assert.Equal(2f, ResourceProvider.VB6ReadPresentationConfiguration(session).FontSizeDelta);
        }

        [Fact]
        public void ImageResourceIsScaledDownOnceItsDataArrives()
        {
            // A unique name keeps GetResource from returning an image another test has already
            // filled.
            var image = ResourceMultiSizeImage.GetResource("bild-" + Guid.NewGuid().ToString("N") + ".png", TestEnvironment.NewFolder());
            using (var bitmap = new Bitmap(120, 40))
            using (var data = new MemoryStream())
            {
                bitmap.Save(data, ImageFormat.Png);
                image.UpdateCache(data.ToArray(), DateTime.Now);
            }
            Assert.Equal(AsyncResourceStatus.NewData, image.Status);
            // Data just handed in via UpdateCache gives Status NewData, and a 200 by 200 request
            // returns the 120 by 40 original unchanged because it already fits.
            Assert.Equal(new Size(120, 40), image.GetImage(200, 200).Size);

            var scaled = new ManualResetEvent(false);
            // The handler is attached before the smaller size is requested, so the Reload raised
            // when scaling finishes cannot be missed.
            image.Reload += (s, e) => scaled.Set();
            // A size not yet produced returns null while scaling runs in the background; 120 by 40
            // fitted into 60 by 60 scales by one half to 60 by 20, keeping the 3:1 ratio.
            Assert.Null(image.GetImage(60, 60));
            Assert.True(scaled.WaitOne(10000));
            Assert.Equal(new Size(60, 20), image.GetImage(60, 60).Size);
        }

        [Fact]
        public void ImageThatIsAlreadyInTheCacheIsServedAtTheFirstRequest()
        {
            var image = ResourceMultiSizeImage.GetResource("im-cache.png", TestEnvironment.NewFolder());
            // The PNG is written straight into TempPath under the resource's Name, and LoadInfo
            // picks it up without any UpdateCache call.
            using (var bitmap = new Bitmap(120, 40)) bitmap.Save(Path.Combine(image.TempPath, image.Name), ImageFormat.Png);
            image.LoadInfo();

            // Unlike newly arrived data, an image found in the cache is returned on the very first
            // GetImage call.
            Assert.Equal(new Size(120, 40), image.GetImage(200, 200).Size);
        }

        [Fact]
        public void TreeOfEveryKindOfScreenElementSurvivesBinarySerialization()
        {
            var icon = ResourceIcon.GetResource("baum.ico");
            var screen = new ScreenStructureMenu { MaskPresentationConfig = new ConfigPresentationMask() };
            // One element of each kind, with nested records and a menu tree holding group entries,
            // so any type in the graph that BinaryFormatter cannot serialize makes Serialize
            // throw.
            screen.Elements.AddRange(new ScreenElement[]
            {
                new ScreenAufgabengruppenItem { Name = "Aufgabe", Icon = icon }, new ScreenFunctionAdditional { Text = "Geo" }, new ScreenFunctionExternalApp { Text = "Rechner" },
                new ScreenField { Name = "KUNDE" }, new ScreenImage { Name = "baum.png", Image = ResourceMultiSizeImage.GetResource("baum.png") },
                new ScreenContainer { Columns = { new ScreenColumn() }, Records = { new ScreenRecord { Cells = { new ScreenCell(new[] { "1000" }) } } } },
                new ScreenMenuTree { Menufile = new Menufile { Icon = icon, Version = MenufileVersion.Parse("V4.1"), Entries = { new MenufileGroupRecent { IconOpen = icon }, new MenufileGroupFavoriten(), new MenufileItem { Icon = icon } } } }
            });
            var stream = new MemoryStream();

            new BinaryFormatter().Serialize(stream, screen);

            var copy = (ScreenElement)new BinaryFormatter().Deserialize(new MemoryStream(stream.ToArray()));
            // ToString covers each top-level element, the cell text checks data inside nested
            // records, and the count checks the menu's entry list.
            Assert.Equal(screen.Elements.Select(x => x.ToString()), copy.Elements.Select(x => x.ToString()));
            Assert.Equal("1000", copy.Elements.OfType<ScreenContainer>().Single().Records[0].Cells[0].Text);
            Assert.Equal(3, copy.Elements.OfType<ScreenMenuTree>().Single().Menufile.Entries.Count);
        }

        [Fact]
        public void CurrentOfficeApplicationIsFoundByTheVersionOfItsClass()
        {
            // OfficeVersion caches what it reads first: these keys stand before any call of it
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Office\16.0\Word\InstallRoot")) key.SetValue("Path", @"C:\Office16\");
            // the same version ends the first branch that is read and begins the second
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Office\16.0").Dispose();
            // CurVer names the class's current version; the path is expected to come from the
            // matching 16.0 InstallRoot key.
            using (var key = Registry.ClassesRoot.CreateSubKey(@"Word.Application\CurVer")) key.SetValue("", "Word.Application.16");

            Assert.Equal(@"C:\Office16\", OfficeVersion.GetCurrentOfficeApplicationVersionInformation(OfficeApplicationType.Word).Path);
        }

        [Fact]
        public void StartHandsAFolderToTheDesktop()
        {
            // No assertion: the test passes when ExecuteCommand hands the folder to START without
            // throwing.
            ResourceProvider.ExecuteCommand(new SessionData(), "START " + TestEnvironment.NewFolder());
        }

        [Fact]
        public void CommandWithoutArgumentsStartsItsProgram()
        {
            var folder = TestEnvironment.NewFolder() + "/";
            // $0 is the script's own path, so running it creates run.sh.done beside it.
            File.WriteAllText(folder + "run.sh", "#!/bin/sh\ntouch \"$0.done\"\n");
            Process.Start("chmod", "+x " + folder + "run.sh").WaitForExit();

            ResourceProvider.ExecuteCommand(new SessionData(), folder + "run.sh");

            // The command runs in another process, so the file is polled 50 times at 100 ms, five
            // seconds in all.
            for (int i = 0; i < 50 && !File.Exists(folder + "run.sh.done"); i++) Thread.Sleep(100);
            Assert.True(File.Exists(folder + "run.sh.done"));
        }

        [Fact]
        public void OfficePathOfTheRegistryStartsAnOfficeCommand()
        {
            var folder = TestEnvironment.NewFolder() + "/";
            File.WriteAllText(folder + "office.sh", "#!/bin/sh\ntouch \"$1\"\n");
            Process.Start("chmod", "+x " + folder + "office.sh").WaitForExit();
            // The Installer key names the Office version whose InstallRoot Path, read from the
            // 32-bit registry view, %OFFICEPATH% is expected to expand to.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\VB and VBA Program Settings\ELVAZOClient\Installer")) key.SetValue("OutlookVersion", "16.0");
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(@"Software\Microsoft\Office\16.0\Common\InstallRoot")) key.SetValue("Path", folder);

            // The folder ends in a slash, so %OFFICEPATH%office.sh becomes a full script path; the
            // script touches its first argument, brief.txt.
            ResourceProvider.ExecuteCommand(new SessionData(), "%OFFICEPATH%office.sh " + folder + "brief.txt");

            for (int i = 0; i < 50 && !File.Exists(folder + "brief.txt"); i++) Thread.Sleep(100);
            Assert.True(File.Exists(folder + "brief.txt"));
        }
    }
}
