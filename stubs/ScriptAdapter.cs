// Stand-in for the terminal server on the host system and its web part, which these machines lack.
// It plays a session from a script file (environment variable ELVAZO_SCRIPT, else
// stubs/session.txt) and serves the files of a folder (ELVAZO_WEB, else stubs/web) over HTTP on the
// address of the chosen configuration: /menufile, /Icons/<name> and /GetFile?file=<name>, with
// Last-Modified and 304 Not Modified. Script lines are fields separated by '|'; see session.txt.
// As the server opens a started program directly, the lines before the first "Menu" or "Screen" line
// are played, then, when the script has a "Screen" line for the session's LoginProgram, playing goes on
// there (the menu is skipped). A "Field" of the screen that the LoginNcm names takes its value from the
// .ncm. "Column|<name>|<width>|<text>[|<data type>]" may give a DataType (FileLink: the cells name files
// of the web folder); "Additional|<name>|<text>" adds an additional function. The view's answer (function
// key or menu item "Program-ProgramMode") is logged with the field values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using ELVAZO.NetworkClient.Controller;
using ELVAZO.NetworkClient.Events;
using ELVAZO.NetworkClient.Exceptions;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Model.Actions;
using ELVAZO.NetworkClient.Model.Enums;

namespace ELVAZO.NetworkClient.Stubs
{
    public class ScriptAdapter : INetworkClientAdapter
    {
        private static readonly IElvazoClientLog logger = ElvazoClientLogger.GetLogger(typeof(ScriptAdapter));

        public event EventHandler<InvalidCharSetEventArgs> InvalidCharSetEvent;
        public event EventHandler<ContainerSizeRequestedEventArgs> ContainerSizeRequestedEvent;
        public event EventHandler<ExtendedIndexRequestedEventArgs> ExtendedIndexRequestedEvent;
        public event EventHandler<RequestScreenEventArgs> RequestScreenEvent;
        public event EventHandler<NetworkClientEventArgs> ShowStatusEvent;
        public event EventHandler<NetworkClientEventArgs> LoggedOn;
        public event EventHandler<NetworkClientEventArgs> ExecuteCommand;
        public event EventHandler<NetworkClientEventArgs> ClearRememberedLogin;
        public event EventHandler<NetworkClientEventArgs> PolicyReceived;
        public event EventHandler<ReplaceVarsEventArgs> ReplaceVars;
        public event EventHandler<NetworkClientEventArgs> FileDownloadStarted;
        public event EventHandler<NetworkClientEventArgs> FileDownloadRecordReceived;
        public event EventHandler<FileDownloadCompletedEventArgs> FileDownloadCompleted;
        public event EventHandler<CreateShellLinkEventArgs> CreateShellLink;
        public event EventHandler<BinaryFileLoadedEventArgs> BinaryFileLoaded;
        public event EventHandler<BinaryFileRequestedEventArgs> BinaryFileRequested;
        public event EventHandler<NetworkClientEventArgs> SaveConfig;

        public string ScriptFile { get; set; } = Environment.GetEnvironmentVariable("ELVAZO_SCRIPT") ?? Path.Combine("stubs", "session.txt");
        public string WebFolder { get; set; } = Environment.GetEnvironmentVariable("ELVAZO_WEB") ?? Path.Combine("stubs", "web");

        public void RunTerminalServerSession(SessionData sessionData)
        {
            var script = File.ReadAllLines(ScriptFile).Where(x => x.Trim().Length > 0 && !x.StartsWith("#")).Select(x => x.Split('|')).ToList();
            var login = script.First(x => x[0] == "Login");
            if (sessionData.LoginUserId != login[1] || sessionData.LoginPassword != login[2])
            {
                throw new LoginFailedException("Benutzer oder Passwort ungültig.");
            }
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://" + sessionData.ConfigClient.ServerAddress + "/");
                try
                {
                    listener.Start();
                    new Thread(() => Serve(listener)) { IsBackground = true }.Start();
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    // HttpListenerException or SocketException: another session on this machine serves the address
                    logger.DebugFormatException(ex, "Der Webteil von {0} wird von einer anderen Session bedient.", sessionData.ConfigClient.ServerAddress);
                    listener.Prefixes.Clear(); // else Mono's Close binds the address once more and throws
                }
                LoggedOn?.Invoke(this, new NetworkClientEventArgs(sessionData));
                var first = script.FindIndex(x => x[0] == "Menu" || x[0] == "Screen");
                var program = script.FindIndex(x => x[0] == "Screen" && x[1] == sessionData.LoginProgram);
                foreach (var line in script.Take(first).Concat(script.Skip(program > -1 ? program : first)))
                {
                    if (!Play(sessionData, line)) break;
                }
                listener.Stop();
            }
        }

        private bool Play(SessionData sessionData, string[] line)
        {
            var screen = sessionData.Screens.LastOrDefault();
            switch (line[0])
            {
                case "Features": sessionData.ServerFeatures = (ServerFeature)int.Parse(line[1]); break;
                case "Version": sessionData.SessionVersionElvazo = decimal.Parse(line[1], CultureInfo.InvariantCulture); break;
                case "Library": sessionData.SessionLibrary = line[1]; break;
                case "Policy":
                    sessionData.Policy = line.Skip(1).ToList();
                    PolicyReceived?.Invoke(this, new NetworkClientEventArgs(sessionData));
                    break;
                case "InvalidCharSet":
                    InvalidCharSetEvent?.Invoke(this, new InvalidCharSetEventArgs(sessionData) { InvalidCharMask = Enumerable.Range(0, 256).Select(x => line[1].Contains((char)x)).ToArray() });
                    break;
                case "ExtendedIndex":
                    var index = new ExtendedIndexRequestedEventArgs(sessionData);
                    ExtendedIndexRequestedEvent?.Invoke(this, index);
                    logger.ClientFormat("Erweiterter Index: {0}", index.ExtendedIndex);
                    break;
                case "Menu": sessionData.Screens.Add(new ScreenStructureMenu { ProgramName = line[1], MaskName = line[2] }); break;
                case "Screen": sessionData.Screens.Add(new ScreenStructure { ProgramName = line[1], MaskName = line[2] }); break;
                case "Field":
                    var ncm = sessionData.LoginNcm;
                    string data;
                    if (ncm == null || ncm.ProgramName != screen.ProgramName || ncm.MaskName != screen.MaskName || !ncm.FieldData.TryGetValue(line[1], out data)) data = line[6];
                    screen.Elements.Add(new ScreenField { Name = line[1], Position = At(line, 2, false), Description = line[5], Data = data });
                    break;
                case "Function": screen.Elements.Add(new ScreenFunction { Name = line[1], Text = line[2] }); break;
                case "Additional": screen.Elements.Add(new ScreenFunctionAdditional { Name = line[1], Text = line[2] }); break;
                case "Image":
                    screen.Elements.Add(new ScreenImage { Name = line[1], IfsImage = line[2] == "1", Size = long.Parse(line[3]), Position = At(line, 4, true) });
                    break;
                case "Container": screen.Elements.Add(new ScreenContainer { Position = At(line, 1, true) }); break;
                case "Column":
                    Container(screen).Columns.Add(new ScreenColumn { Name = line[1], Width = int.Parse(line[2]), TextSmall = line[3], TextWide = line[3], DataType = line.Length > 4 ? (DataType)Enum.Parse(typeof(DataType), line[4]) : DataType.Text });
                    break;
                case "Record": Container(screen).Records.Add(Record(line)); break;
                case "SubRecord": Container(screen).Records.Last().SubRecords.Add(Record(line)); break;
                case "Show": return Show(sessionData);
                case "Status":
                    sessionData.Status = new ScreenStatus { Text = line[1] };
                    ShowStatusEvent?.Invoke(this, new NetworkClientEventArgs(sessionData));
                    sessionData.Status = null;
                    break;
                case "Command":
                    sessionData.Command = line[1];
                    ExecuteCommand?.Invoke(this, new NetworkClientEventArgs(sessionData));
                    break;
                case "ReplaceVars":
                    var vars = new ReplaceVarsEventArgs(sessionData) { SourceString = line[1], CurrentScreen = screen };
                    ReplaceVars?.Invoke(this, vars);
                    logger.ClientFormat("Ersetzt: {0}", vars.TargetString);
                    break;
                case "Download":
                case "DownloadRecord":
                    sessionData.FileDownloadData = string.Join("\t", line.Skip(1));
                    (line[0] == "Download" ? FileDownloadStarted : FileDownloadRecordReceived)?.Invoke(this, new NetworkClientEventArgs(sessionData));
                    break;
                case "DownloadCompleted":
                    FileDownloadCompleted?.Invoke(this, new FileDownloadCompletedEventArgs(sessionData)
                    {
                        FileDownloadParameter = new FileDownloadParameter { Listenvariante = line[1], Zieldatei = line[2], ProgrammName = line[3] }
                    });
                    break;
                case "ShellLink": CreateShellLink?.Invoke(this, new CreateShellLinkEventArgs(sessionData) { FileName = line[1] }); break;
                case "Upload":
                    var upload = new BinaryFileRequestedEventArgs(sessionData) { FileName = line[1], Convert = line[2] == "1" };
                    BinaryFileRequested?.Invoke(this, upload);
                    if (upload.BinaryStream != null)
                    {
                        using (upload.BinaryStream) logger.ClientFormat("Hochgeladen: {0} Bytes", upload.BinaryStream.Length);
                    }
                    break;
                case "DelayedDownload":
                    sessionData.DelayedDownload = line[1];
                    sessionData.DelayedDownloadPrompt = line[2] == "1";
                    return Show(sessionData);
                case "SaveConfig": SaveConfig?.Invoke(this, new NetworkClientEventArgs(sessionData)); break;
                case "ClearRememberedLogin": ClearRememberedLogin?.Invoke(this, new NetworkClientEventArgs(sessionData)); break;
            }
            return true;
        }

        /// <summary>
        /// Sends the current screen; returns false when the view ends the session with F3.
        /// </summary>
        private bool Show(SessionData sessionData)
        {
            if (sessionData.Screens.Last().Elements.Any(x => x is ScreenContainer))
            {
                ContainerSizeRequestedEvent?.Invoke(this, new ContainerSizeRequestedEventArgs(sessionData));
            }
            while (true)
            {
                var request = new RequestScreenEventArgs(sessionData) { CanRetrieveAdditionalData = true };
                RequestScreenEvent?.Invoke(this, request);
                var load = request.Action as LoadBinaryFileAction;
                if (load != null)
                {
                    using (load.TargetStream)
                    using (var source = File.OpenRead(Path.Combine(WebFolder, load.FileName)))
                    {
                        source.CopyTo(load.TargetStream);
                    }
                    BinaryFileLoaded?.Invoke(this, new BinaryFileLoadedEventArgs(sessionData) { FileName = load.FileName });
                    continue;
                }
                var enter = request.Action as EnterAction;
                if (enter != null) logger.ClientFormat("Enter: {0}", enter.MenuItem != null ? enter.MenuItem.Program + "-" + enter.MenuItem.ProgramMode : enter.FunctionKey);
                foreach (var field in sessionData.Screens.Last().Elements.OfType<ScreenField>())
                {
                    logger.ClientFormat("Feld {0}: {1}", field.Name, field.Data);
                }
                return enter == null || enter.FunctionKey != "F3";
            }
        }

        private static Position At(string[] line, int start, bool hasHeight)
        {
            return new Position { Row = int.Parse(line[start]), Column = int.Parse(line[start + 1]), Width = int.Parse(line[start + 2]), Height = hasHeight ? int.Parse(line[start + 3]) : 1 };
        }

        private static ScreenContainer Container(ScreenStructure screen)
        {
            return (ScreenContainer)screen.Elements.Last(x => x is ScreenContainer);
        }

        private static ScreenRecord Record(string[] line)
        {
            var record = new ScreenRecord { Key = line[1] };
            record.Cells.AddRange(line.Skip(2).Select(x => new ScreenCell(x.Split('~'))));
            return record;
        }

        private void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                var path = context.Request.Url.AbsolutePath;
                var name = path == "/menufile" ? "menufile.dat" : path == "/GetFile" ? context.Request.QueryString["file"] : Uri.UnescapeDataString(path.Substring(path.LastIndexOf('/') + 1));
                var file = new FileInfo(Path.Combine(WebFolder, Path.GetFileName(name ?? "")));
                using (var response = context.Response)
                {
                    DateTime since;
                    if (!file.Exists)
                    {
                        response.StatusCode = 404;
                    }
                    else if (DateTime.TryParse(context.Request.Headers["If-Modified-Since"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out since) && file.LastWriteTimeUtc.AddSeconds(-1) < since)
                    {
                        response.StatusCode = 304;
                    }
                    else
                    {
                        response.AddHeader("Last-Modified", file.LastWriteTimeUtc.ToString("R"));
                        var data = File.ReadAllBytes(file.FullName);
                        response.OutputStream.Write(data, 0, data.Length);
                    }
                }
            }
        }
    }
}
