using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ELVAZO.NetworkClient.Controller;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Resources;
using ELVAZO.NetworkClient.Stubs;
using Microsoft.Win32;
using Xunit;

namespace ELVAZO.NetworkClient.Tests
{
    /// <summary>
    /// Sessions through the controller, the adapter stand-in and the Windows Forms view, as Program.Main joins them;
    /// the user logs in and then acts on each screen the view shows.
    /// </summary>
    public class ViewTests
    {
        /// <summary>
        /// Saves two configurations and marks the one to use as last used, prefixes the script with
        /// login, features and version messages, and runs the controller with the real view while
        /// the idle handler answers its forms.
        /// </summary>
        private static void Run(string commandLine, IEnumerable<Action<Form>> screens, params string[] script)
        {
            TestEnvironment.StartManager();
            var configuration = new ConfigClient { Name = "Ansicht", ServerAddress = "localhost:8767", Port = 8767, Library = "ELVLIB", LastUserId = "demo" };
            var other = new ConfigClient { Name = "Andere", ServerAddress = "localhost:8767", Port = 8767, Library = "ANDERE", LastUserId = "demo" };
            ResourceProvider.SaveLoginInformation(new LoginInformation { Configurations = { other, configuration }, LastUsedConfiguration = configuration });
            var file = Path.Combine(TestEnvironment.NewFolder(), "session.txt");
            File.WriteAllLines(file, new[] { "Login|demo|geheim", "Features|11", "Version|4.1" }.Concat(script));
            var next = screens.GetEnumerator();
            var acted = new HashSet<Form>();
            EventHandler idle = (s, e) =>
            {
                // Takes the topmost visible modal form not yet handled; the acted set keeps a form
                // that stays shown from getting its action again on the next idle pass.
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible && x.Modal && !acted.Contains(x));
                if (form == null) return;
                acted.Add(form);
                // Once the form hides it leaves the set, so a dialog shown again later counts as
                // new.
                form.VisibleChanged += (o, a) => acted.Remove(form);
                // The login dialog gets the password and its accept button instead of a scripted
                // action.
                if (form.Text == "Anmeldung")
                {
                    Controls(form).OfType<TextBox>().Single(x => x.UseSystemPasswordChar).Text = "geheim";
                    ((Button)form.AcceptButton).PerformClick();
                }
                else if (next.MoveNext())
                {
                    next.Current(form);
                }
                else
                {
                    // With no actions left, closing the form ends the session.
                    form.Close();
                }
            };
            Application.Idle += idle;
            try
            {
                var web = Path.Combine(TestEnvironment.Repository, "stubs", "web");
                new NetworkClientController { Adapter = new ScriptAdapter { ScriptFile = file, WebFolder = web }, View = new WindowsFormsView.WindowsFormsView() }.StartProgram(commandLine);
            }
            finally
            {
                // Removed in finally so the handler does not act on the forms of later tests.
                Application.Idle -= idle;
            }
        }

        /// <summary>
        /// Flattens the control tree depth-first, each control followed by its descendants.
        /// </summary>
        private static IEnumerable<Control> Controls(Control control)
        {
            return control.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Controls(x)));
        }

        private static IEnumerable<TreeNode> Nodes(TreeNodeCollection nodes)
        {
            return nodes.Cast<TreeNode>().SelectMany(x => new[] { x }.Concat(Nodes(x.Nodes)));
        }

        [Fact]
        public void FieldTakesNoCharacterTheServersMaskForbids()
        {
            string taken = null;
            Action<Form> type = form =>
            {
                var box = Controls(form).OfType<TextBox>().Single();
                // Only characters of the listed set are taken: from "A!?#1" just A and 1 remain.
                box.Text = "A!?#1";
                taken = box.Text;
                form.Close();
            };

            Run("KUNDEN0001-300 /LOGIN", new[] { type }, "InvalidCharSet|ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", "Screen|KUNDEN0001|KUNDE", "Field|KUNDE|1|0|10|Kunde|", "Show");

            Assert.Equal("A1", taken);
        }

        [Fact]
        public void ExternalApplicationsRunWithTheirVariablesReplaced()
        {
            var folder = TestEnvironment.NewFolder();
            Action<Form> start = form =>
            {
                // Clicking Rechner runs the first external application; selecting the last record,
                // 1001, and running the first context-menu item should produce the popup file.
                Controls(form).OfType<Button>().Single(x => x.Text == "Rechner").PerformClick();
                var container = Controls(form).OfType<WindowsFormsView.WindowsFormsContainer.Container>().Single();
                container.PerformSelection(container.OrderedRecords.Last(), Keys.None);
                container.ContextMenuStrip.Items[0].PerformClick();
                form.Close();
            };

            Run("KUNDEN0001-300 /LOGIN", new[] { start },
                "Policy|W KUNDEN0001 KUNDE|E Rechner                        touch " + folder + "/extern-%usr%-%lib% %top%|E Im Container                   touch " + folder + "/popup-%key%-%spl1:3:4%",
                "Screen|KUNDEN0001|KUNDE", "Container|4|0|70|8", "Column|NR|10|Nummer", "Record|1000|1000", "Record|1001|1001", "Show");

            // Both commands start asynchronously, so the folder is polled until two files appear;
            // the expected names show %usr% and %lib% as demo and ELVLIB, %key% as 1001 and
            // %spl1:3:4% as 01.
            for (int i = 0; i < 50 && Directory.GetFiles(folder).Length < 2; i++) System.Threading.Thread.Sleep(100);
            Assert.Equal(new[] { "extern-demo-ELVLIB", "popup-1001-01" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(x => x));
        }

        [Fact]
        public void MenuItemStartedFromTheTreeIsListedFirstUnderRecentPrograms()
        {
            const string menuTree = @"Software\VB and VBA Program Settings\ELVAZOClient\MenuTree";
            // Clearing FavoritenNeu first means the recent list starts empty, so the one entry
            // seen later comes from this session.
            using (var key = Registry.CurrentUser.CreateSubKey(menuTree)) key.DeleteValue("FavoritenNeu", false);
            string[] recent = null;
            Action<Form> start = form =>
            {
                var tree = Controls(form).OfType<TreeView>().Single();
                var item = Nodes(tree.Nodes).Single(x => x.Text == "Kundenstamm");
                // TreeView offers no public way to raise a double click, so its protected
                // OnNodeMouseDoubleClick is invoked by reflection with a two-click left-button
                // event.
                typeof(TreeView).GetMethod("OnNodeMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tree, new object[] { new TreeNodeMouseClickEventArgs(item, MouseButtons.Left, 2, 0, 0) });
            };
            Action<Form> look = form =>
            {
                recent = Nodes(Controls(form).OfType<TreeView>().Single().Nodes).Single(x => x.Text == "Zuletzt verwendet").Nodes.Cast<TreeNode>().Select(x => x.Text).ToArray();
                form.Close();
            };

            // The menu is sent twice: on the first showing Kundenstamm is started, and the second
            // is inspected for the recent group.
            Run("PGZAGNMENU-300 /LOGIN", new[] { start, look }, "Menu|PGZAGNMENU|MENU", "Show", "Menu|PGZAGNMENU|MENU", "Show");

            // The started item is also stored in the registry's FavoritenNeu value.
            using (var key = Registry.CurrentUser.OpenSubKey(menuTree)) Assert.Equal("Kundenstamm@KUNDEN0001-300@03\t", key.GetValue("FavoritenNeu"));
            Assert.Equal(new[] { "Kundenstamm" }, recent);
        }
    }
}
