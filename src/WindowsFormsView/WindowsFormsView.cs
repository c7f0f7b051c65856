/*
 * Shows a session in Windows Forms. Init creates one window. Each screen request rebuilds its
 * controls from the last screen in the session data and shows the window modally until a button, a
 * menu double-click or a shortcut calls Finish. The session then gets a ScreenAction back, with
 * the typed field values written into the ScreenField objects by TakeFields. Controls of the
 * previous screen are disposed on each rebuild, which also detaches them from the background
 * resources they watch through WhenChanged. Login, messages and save dialogs are separate modal
 * dialogs that return their own actions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ELVAZO.NetworkClient.Controller;
using ELVAZO.NetworkClient.Events;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Model.Actions;
using ELVAZO.NetworkClient.Model.Enums;
using ELVAZO.NetworkClient.Resources;
using ELVAZO.NetworkClient.WindowsFormsView.WindowsFormsContainer;

namespace ELVAZO.NetworkClient.WindowsFormsView
{
    /// <summary>
    /// Die Windows Forms Anzeige einer Session: ein Fenster mit Menübaum, Feldern, Funktionstasten,
    /// Container und Statuszeile.
    /// </summary>
    public class WindowsFormsView : INetworkClientView
    {
        /// <summary>
        /// Character-cell grid for screen positions: a Position with Row 3 and Column 10 is drawn
        /// at 72 px down and 80 px across.
        /// </summary>
        private const int CharWidth = 8;
        private const int RowHeight = 24;

        private Form form;
        private Panel screenPanel;
        private Label statusLabel;
        private Container container;
        /// <summary>
        /// Rebuilt for each screen; TakeFields copies every box's text back into its field.
        /// </summary>
        private readonly Dictionary<ScreenField, TextBox> fieldBoxes = new Dictionary<ScreenField, TextBox>();
        /// <summary>
        /// Keys to handler for external applications, cleared on each rebuild, so a shortcut only
        /// works on the screen that defined it.
        /// </summary>
        private readonly Dictionary<Keys, Action> shortcuts = new Dictionary<Keys, Action>();
        /// <summary>
        /// Set by Finish and read after the modal dialog returns; it stays null when the window is
        /// closed some other way.
        /// </summary>
        private ScreenAction action;

        /// <summary>
        /// AddExternalApp raises this event and then runs vars.TargetString, so a handler has to
        /// produce the final command line from SourceString.
        /// </summary>
        public event EventHandler<ReplaceVarsEventArgs> ReplaceVars;

        public void Init(SessionData sessionData)
        {
            form = new Form { Text = "ELVAZO", Size = new Size(800, 600), StartPosition = FormStartPosition.CenterScreen, KeyPreview = true };
            // KeyPreview lets the form see keys before the focused control does. KeyData includes
            // modifiers, so Shift+F5 only matches an entry stored with Keys.Shift.
            form.KeyDown += (s, e) => { Action run; if (shortcuts.TryGetValue(e.KeyData, out run)) { run(); e.Handled = true; } };
            screenPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            statusLabel = new Label { Dock = DockStyle.Bottom, Height = 20 };
            form.Controls.Add(screenPanel);
            form.Controls.Add(statusLabel);
        }

        public void Uninit()
        {
            // Init must have run; the form cannot be shown again after this.
            form.Dispose();
        }

        public void DisplayError(SessionData sessionData, string message)
        {
            MessageBox.Show(message, "ELVAZO", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Chooses the configuration with the same server address, port and library as the last one
        /// used, else the first in the list. It fills in the user from the session, else from that
        /// configuration's last user id, and never fills in the password.
        /// </summary>
        public ScreenAction RequestLoginData(LoginInformation loginInformation, SessionData sessionData)
        {
            using (var login = new Form { Text = "Anmeldung", Size = new Size(360, 190), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen })
            {
                var configs = new ComboBox { Left = 110, Top = 10, Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
                configs.Items.AddRange(loginInformation.Configurations.ToArray());
                var last = loginInformation.LastUsedConfiguration;
                configs.SelectedItem = loginInformation.Configurations.FirstOrDefault(x => last != null && x.ServerAddress == last.ServerAddress && x.Port == last.Port && x.Library == last.Library) ?? loginInformation.Configurations.FirstOrDefault();
                var user = new TextBox { Left = 110, Top = 40, Width = 220, Text = sessionData.LoginUserId ?? (configs.SelectedItem as ConfigClient)?.LastUserId };
                var password = new TextBox { Left = 110, Top = 70, Width = 220, UseSystemPasswordChar = true };
                var ok = new Button { Text = "OK", Left = 170, Top = 110, DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Abbrechen", Left = 255, Top = 110, DialogResult = DialogResult.Cancel };
                login.Controls.AddRange(new Control[] {
                    new Label { Text = "Konfiguration", Left = 10, Top = 13 }, configs,
                    new Label { Text = "Benutzer", Left = 10, Top = 43 }, user,
                    new Label { Text = "Passwort", Left = 10, Top = 73 }, password, ok, cancel });
                login.AcceptButton = ok;
                login.CancelButton = cancel;
                // OK with no configuration selected, as with an empty list, is handled like
                // Cancel.
                if (login.ShowDialog() == DialogResult.OK && configs.SelectedItem != null)
                {
                    // Only an OK with a selection changes the session; it returns an EnterAction
                    // so the controller can go on with the login.
                    sessionData.ConfigClient = (ConfigClient)configs.SelectedItem;
                    sessionData.LoginUserId = user.Text;
                    sessionData.LoginPassword = password.Text;
                    return new EnterAction();
                }
                return new MessageAction { Answer = MessageAnswer.Cancel };
            }
        }

        public void ShowStatus(SessionData sessionData)
        {
            statusLabel.Text = sessionData.Status != null ? sessionData.Status.Text : "";
            // Refresh paints at once, so the status shows even while no message loop is processing
            // paint messages.
            statusLabel.Refresh();
        }

        /// <summary>
        /// Builds the screen only to measure its container, giving 0 when the screen has none.
        /// </summary>
        public int BuildScreenAndCalcContainerSize(SessionData sessionData)
        {
            BuildScreen(sessionData);
            return container != null ? container.GetContainerSizeInSingleLineRecords(0) : 0;
        }

        public ScreenAction RequestScreen(SessionData sessionData)
        {
            // A pending message is shown instead of the screen, and its answer becomes the action.
            if (sessionData.Message != null)
            {
                return ShowMessage(sessionData.Message);
            }
            var screen = sessionData.Screens.Last();
            BuildScreen(sessionData);
            form.Text = screen.ProgramName + " " + screen.MaskName;
            action = null;
            // Blocks until Finish sets DialogResult or the user closes the window; either way the
            // fields are read back afterwards.
            form.ShowDialog();
            TakeFields();
            // Closing the window without a button counts as function key F3.
            return action ?? new EnterAction { FunctionKey = "F3" };
        }

        public ScreenAction ShowDialog(SessionData sessionData, ScreenDialogSave dialog)
        {
            // SaveFileDialog counts filters from 1, so 0 or a negative index is raised to the
            // first filter.
            using (var save = new SaveFileDialog { Title = dialog.Title, FileName = dialog.Filename, Filter = dialog.Filter, InitialDirectory = dialog.InitialDir, FilterIndex = Math.Max(dialog.FilterIndex, 1) })
            {
                if (save.ShowDialog() == DialogResult.OK)
                {
                    return new DialogAction { File = save.FileName, FilterIndex = save.FilterIndex };
                }
                // Null means the user cancelled the save dialog.
                return null;
            }
        }

        private static MessageAction ShowMessage(ScreenMessage message)
        {
            // Maps the two enums by name, so MessageButtons and MessageBoxButtons must share
            // member names, or Enum.Parse throws; the answer is mapped back the same way.
            var buttons = (MessageBoxButtons)Enum.Parse(typeof(MessageBoxButtons), message.Buttons.ToString());
            // Error, Warning and Question have their own icons, and every other type shows the
            // information icon.
            var icon = message.MessageType == MessageType.Error ? MessageBoxIcon.Error : message.MessageType == MessageType.Warning ? MessageBoxIcon.Warning
                : message.MessageType == MessageType.Question ? MessageBoxIcon.Question : MessageBoxIcon.Information;
            var result = MessageBox.Show(message.Text, "ELVAZO", buttons, icon);
            return new MessageAction { Answer = (MessageAnswer)Enum.Parse(typeof(MessageAnswer), result.ToString()) };
        }

        private void TakeFields()
        {
            foreach (var pair in fieldBoxes)
            {
                // Copies every box, read-only and invisible ones too, so the fields hold exactly
                // what the window shows.
                pair.Key.Data = pair.Value.Text;
            }
        }

        private void Finish(ScreenAction result)
        {
            action = result;
            // Setting DialogResult on the modal form closes it and makes ShowDialog in
            // RequestScreen return.
            form.DialogResult = DialogResult.OK;
        }

        private void BuildScreen(SessionData sessionData)
        {
            var screen = sessionData.Screens.Last();
            // Needs ConfigClient, which the login sets, and reads its presentation settings for
            // the menu recents and the field character mask.
            var config = sessionData.ConfigClient.PresentationConfig;
            // disposed, not only removed, so that the last screen's controls leave the events of their resources
            foreach (var control in screenPanel.Controls.Cast<Control>().ToList()) control.Dispose();
            fieldBoxes.Clear();
            shortcuts.Clear();
            // Cleared so a screen without a container reports size 0 and no old container stays
            // reachable.
            container = null;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 32 };
            foreach (var element in screen.Elements)
            {
                if (element is ScreenMenuTree)
                {
                    var menufile = ((ScreenMenuTree)element).Menufile;
                    var tree = new TreeView { Dock = DockStyle.Fill, ImageList = new ImageList { ColorDepth = ColorDepth.Depth32Bit } };
                    tree.ImageList.Images.Add(new Bitmap(16, 16)); // for the nodes without an icon
                    // Nodes carry their MenufileEntry in Tag, which the icon code and the
                    // double-click handler cast back.
                    AddMenuNodes(tree.Nodes, menufile.Entries, config.MenuRecents);
                    tree.NodeMouseDoubleClick += (s, e) =>
                    {
                        var item = e.Node.Tag as MenufileItem;
                        if (item == null) return;
                        // the started program comes first in the recent programs, and only once
                        config.MenuRecents = new[] { item }.Concat(config.MenuRecents.Where(x => x.Program + x.ProgramMode + x.Ubidx?.Trim() != item.Program + item.ProgramMode + item.Ubidx?.Trim())).ToArray();
                        Finish(new EnterAction { MenuItem = item });
                    };
                    // The icons arrive in the background: show what the cache has, again when an icon changes or a group opens or closes
                    Action showIcons = () =>
                    {
                        // Runs over every node, so one changed icon refreshes the whole tree;
                        // expanded groups take their open icon.
                        foreach (var node in AllNodes(tree.Nodes)) node.ImageKey = node.SelectedImageKey = AddIcon(tree.ImageList, MenuIcons((MenufileEntry)node.Tag)[node.IsExpanded ? 1 : 0]);
                        if (menufile.Icon.Data != null) form.Icon = menufile.Icon.Data.GetIconBySize(32);
                    };
                    tree.AfterExpand += (s, e) => showIcons();
                    tree.AfterCollapse += (s, e) => showIcons();
                    // Watches each node's icons and the menu file's icon, and runs showIcons once
                    // the tree has a handle.
                    WhenChanged(tree, AllNodes(tree.Nodes).SelectMany(x => MenuIcons((MenufileEntry)x.Tag)).Concat(new[] { menufile.Icon }), showIcons);
                    screenPanel.Controls.Add(tree);
                }
                else if (element is ScreenField)
                {
                    AddField((ScreenField)element, config.InvalidCharMask);
                }
                else if (element is ScreenFunctionExternalApp)
                {
                    // Outside a container there is no current record, so the record source gives
                    // null.
                    var start = AddExternalApp(sessionData, (ScreenFunctionExternalApp)element, () => null);
                    var button = new Button { Text = ((ScreenFunctionExternalApp)element).Text, AutoSize = true };
                    button.Click += (s, e) => start();
                    buttons.Controls.Add(button);
                }
                else if (element is ScreenAufgabengruppenItem)
                {
                    // a task group item starts its program as a menu item does
                    var task = (ScreenAufgabengruppenItem)element;
                    // Befehl holds program and mode around a hyphen; " ABC - 1 " gives Program
                    // "ABC" and mode "1", and parts after a second hyphen are ignored.
                    var befehl = task.Befehl.Split('-');
                    var button = new Button { Text = task.Name, AutoSize = true, TextImageRelation = TextImageRelation.ImageBeforeText };
                    button.Click += (s, e) => Finish(new EnterAction { MenuItem = new MenufileItem { Beschreibung = task.Name, Program = befehl[0].Trim(), ProgramMode = befehl[1].Trim(), Ubidx = task.Ubidx?.Trim() } });
                    // The icon may still be loading, so the button image is set when the handle
                    // exists and again on each change of the icon.
                    WhenChanged(button, new[] { task.Icon }, () => { if (task.Icon?.Data != null) button.Image = task.Icon.Data.GetIconBySize(16).ToBitmap(); });
                    buttons.Controls.Add(button);
                }
                else if (element is ScreenFunction)
                {
                    var function = (ScreenFunction)element;
                    var button = new Button { Text = function.Name + " " + function.Text, AutoSize = true };
                    button.Click += (s, e) => Finish(new EnterAction { FunctionKey = function.Name });
                    buttons.Controls.Add(button);
                }
                else if (element is ScreenContainer)
                {
                    // A container without a position goes at row 3 with 80 by 10 cells; sizes are
                    // raised to at least 40 columns and 5 rows, so a width of 20 still gives 320
                    // px.
                    var position = element.Position ?? new Position { Row = 3, Width = 80, Height = 10 };
                    container = new Container { ScreenContainer = (ScreenContainer)element, Left = position.Column * CharWidth, Top = position.Row * RowHeight, Width = Math.Max(position.Width, 40) * CharWidth, Height = Math.Max(position.Height, 5) * RowHeight };
                    container.UpdateColumns();
                    container.UpdateRecords();
                    // the container's applications act on its current record, the one a right click selects before the menu opens
                    var records = container;
                    foreach (var app in element.Elements.OfType<ScreenFunctionExternalApp>())
                    {
                        var start = AddExternalApp(sessionData, app, () => records.CurrentRecord);
                        // The context menu is created with the first application, so a container
                        // without applications has none.
                        container.ContextMenuStrip = container.ContextMenuStrip ?? new ContextMenuStrip();
                        container.ContextMenuStrip.Items.Add(app.Text, null, (s, e) => start());
                    }
                    screenPanel.Controls.Add(container);
                }
                else if (element is ScreenImage && ((ScreenImage)element).Image != null && element.Position != null)
                {
                    var image = (ScreenImage)element;
                    // At least one cell in each direction, so the box and the scaled image never
                    // have zero size.
                    var size = new Size(Math.Max(element.Position.Width, 1) * CharWidth, Math.Max(element.Position.Height, 1) * RowHeight);
                    var box = new PictureBox { Left = element.Position.Column * CharWidth, Top = element.Position.Row * RowHeight, Size = size };
                    // The image loads and scales in the background: paint what GetImage has whenever its data is there (also from the cache), repaint when its state changes or a scaled copy is ready
                    box.Paint += (s, e) =>
                    {
                        // Nothing is painted until the original image has arrived; GetImage may
                        // still return null while a scaled copy is being made.
                        if (image.Image.OriginalImage == null) return;
                        var shown = image.Image.GetImage(size.Width, size.Height);
                        if (shown != null) e.Graphics.DrawImage(shown, 0, 0);
                    };
                    WhenChanged(box, new[] { image.Image }, box.Invalidate);
                    screenPanel.Controls.Add(box);
                }
            }
            // Enter is always the last button, and as AcceptButton it also answers the Return key.
            var enter = new Button { Text = "Enter", AutoSize = true };
            enter.Click += (s, e) => Finish(new EnterAction());
            buttons.Controls.Add(enter);
            form.AcceptButton = enter;
            screenPanel.Controls.Add(buttons);
        }

        /// <summary>
        /// Runs show once the control has its handle and again, on its thread, whenever one of the resources changes its state or reloads.
        /// </summary>
        private static void WhenChanged(Control control, IEnumerable<Resource> resources, Action show)
        {
            // Distinct keeps a resource shared by several nodes from being subscribed twice, which
            // would run show twice per change.
            var watched = resources.Where(x => x != null).Distinct().ToList();
            // Resources raise their events from background work, so show is moved onto the
            // control's thread and skipped while no handle exists; HandleCreated runs it later
            // anyway.
            EventHandler changed = (s, e) => { if (control.IsHandleCreated) control.BeginInvoke(show); };
            watched.ForEach(x => { x.StateChanged += changed; x.Reload += changed; });
            // Unsubscribing on Disposed is what the disposal in BuildScreen relies on to release
            // the old screen's controls.
            control.Disposed += (s, e) => watched.ForEach(x => { x.StateChanged -= changed; x.Reload -= changed; });
            control.HandleCreated += (s, e) => show();
        }

        /// <summary>
        /// The start of an external application of the policy, also by its shortcut key: its command line, its variables replaced from the screen's fields as they stand and from the record, runs as the server's commands do, and the screen stays open.
        /// </summary>
        private Action AddExternalApp(SessionData sessionData, ScreenFunctionExternalApp app, Func<ScreenRecord> record)
        {
            Action start = () =>
            {
                try
                {
                    // Copies the boxes first so the variables see the field values as currently
                    // typed, not as the server sent them.
                    TakeFields();
                    var vars = new ReplaceVarsEventArgs(sessionData) { SourceString = app.CommandLine, CurrentScreen = sessionData.Screens.Last(), CurrentRecord = record() };
                    // The event handler does the replacement; its result is read back from
                    // TargetString.
                    ReplaceVars(this, vars);
                    ResourceProvider.ExecuteCommand(sessionData, vars.TargetString);
                }
                catch (Exception ex)
                {
                    // Any failure, in the replacement or the command, is shown as an error, and
                    // the screen stays open.
                    DisplayError(sessionData, "Der Befehl kann nicht ausgeführt werden: " + Environment.NewLine + ex.Message);
                }
            };
            Keys key;
            // The shortcut name is parsed case-insensitively, so "f5" gives Keys.F5. A name that
            // does not parse gives no shortcut, and a later application with the same keys
            // replaces the earlier one.
            if (Enum.TryParse(app.Shortcut, true, out key)) shortcuts[key | (app.Shift ? Keys.Shift : Keys.None)] = start;
            return start;
        }

        private void AddField(ScreenField field, bool[] invalidCharMask)
        {
            // A field without a position is stacked on the next row, counted by the fields added
            // so far, with 20 cells of width.
            var position = field.Position ?? new Position { Row = fieldBoxes.Count, Width = 20 };
            var top = position.Row * RowHeight;
            var label = new Label { Text = field.Description, Left = position.Column * CharWidth, Top = top + 3, AutoSize = true, Visible = !field.Invisible };
            // The box starts 160 px right of its label's column and is at least 2 cells wide.
            // Protected fields are read-only, hidden fields show password characters, and
            // invisible fields hide both label and box.
            var box = new TextBox { Text = field.Data, Left = position.Column * CharWidth + 160, Top = top, Width = Math.Max(position.Width, 2) * CharWidth, Visible = !field.Invisible,
                ReadOnly = field.DisplayMode == FieldDisplayMode.ProtectedField, UseSystemPasswordChar = field.Hidden };
            if (field.ColorField.HasValue) box.BackColor = field.ColorField.Value;
            if (field.ColorText.HasValue) box.ForeColor = field.ColorText.Value;
            if (field.ColorTitle.HasValue) label.ForeColor = field.ColorTitle.Value;
            if (!string.IsNullOrEmpty(field.InfoBox)) new ToolTip().SetToolTip(box, field.InfoBox);
            if (invalidCharMask != null)
            {
                // a character the server's mask doesn't allow (false at its code) is not taken, typed or pasted
                box.TextChanged += (s, e) =>
                {
                    // The mask is indexed by character code, and codes beyond its length always
                    // pass: with a 128-entry mask, 'é' (233) is kept.
                    var allowed = new string(box.Text.Where(c => c >= invalidCharMask.Length || invalidCharMask[c]).ToArray());
                    if (allowed == box.Text) return;
                    // Moves the caret back by the number of removed characters: after typing '#'
                    // into "ab|c", the text "ab#c" has its caret at 3, which becomes 2 in "abc".
                    var caret = Math.Max(box.SelectionStart - (box.Text.Length - allowed.Length), 0);
                    // Setting Text raises TextChanged again, and that run finds nothing to remove
                    // and returns.
                    box.Text = allowed;
                    box.SelectionStart = caret;
                };
            }
            fieldBoxes[field] = box;
            screenPanel.Controls.Add(label);
            screenPanel.Controls.Add(box);
        }

        private static void AddMenuNodes(TreeNodeCollection nodes, IEnumerable<MenufileEntry> entries, MenufileItem[] recents)
        {
            foreach (var entry in entries)
            {
                var node = nodes.Add(entry.Beschreibung);
                node.Tag = entry;
                // The recent-programs group takes its children from the recents array instead of
                // its own entries, at any depth.
                AddMenuNodes(node.Nodes, entry is MenufileGroupRecent ? recents : entry.Entries, recents);
            }
        }

        private static IEnumerable<TreeNode> AllNodes(TreeNodeCollection nodes)
        {
            // Flattens the tree in pre-order, each node followed by all of its descendants.
            return nodes.Cast<TreeNode>().SelectMany(x => new[] { x }.Concat(AllNodes(x.Nodes)));
        }

        /// <summary>
        /// A group's icons closed and open; an item's icon (a recent program read from the registry has none: the one of its program).
        /// </summary>
        private static ResourceIcon[] MenuIcons(MenufileEntry entry)
        {
            var group = entry as MenufileGroup;
            var item = entry as MenufileItem;
            // A group gives its closed and open icons, in that order, to match the IsExpanded
            // index in showIcons; an item gives a single icon.
            return group != null ? new[] { group.IconClosed, group.IconOpen } : new[] { item.Icon ?? ResourceIcon.GetResource(item.Program + ".ico") };
        }

        /// <summary>
        /// Puts the icon's current image into the list under its name; "" when its data isn't there.
        /// </summary>
        private static string AddIcon(ImageList images, ResourceIcon icon)
        {
            if (icon == null || icon.Data == null) return "";
            // Removed first so a reloaded icon replaces its old image under the same key instead
            // of clashing with it.
            images.Images.RemoveByKey(icon.Name);
            images.Images.Add(icon.Name, icon.Data.GetIconBySize(16));
            return icon.Name;
        }
    }
}
