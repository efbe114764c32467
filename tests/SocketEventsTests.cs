using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using AddinNETFramework;
using Companion;
using Inventor;
using InventorConnect;
using Xunit;

// The add-in's page events end to end: the host stand-in (stubs/Inventor) with
// InventorConnectAddInServer activated in it, the socket server stand-in (stubs/Companion) on
// loopback at the port of ports.json, and a page client in the add-in's room. The store
// (/Autodesk/.desktop-connect/) and the settings file are global, so these run in the store's
// collection, and each test puts them back.
//
// Mono has no WPF and no display: where a path reaches the entry button, the method naming it fails
// to load (TypeLoadException) and the add-in's catch shows a MessageBox, which throws
// (TypeInitializationException). On a socket thread that failure ends in the socket package's log
// (written to the console, which the tests read); that one failure is named where it is expected.
[Collection("InventorConnect store")]
public class SocketEventsTests : IDisposable
{
    private const string Plugin = "invconnect-plugin";
    private const string Bracket = "/designs/bracket.ipt";

    private static readonly string Settings = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "Autodesk", "Inventor " + new SoftwareVersion().DisplayVersion, "InventorConnectUIConfiguration.config");
    private static readonly string Exports = Path.Combine(CompanionServer.StorePath(), "Inventor Connect");

    // ports.json is read once per process, so the server of every test takes the same two free ports.
    private static readonly int[] FreePorts = TakeFreePorts();

    private readonly string _savedPorts = ReadIfAny(CompanionServer.PortsFile());
    private readonly string _savedSettings = ReadIfAny(Settings);
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new StringWriter();
    private readonly List<string> _pageKept = new List<string>(), _serverKept = new List<string>();

    private CompanionServer _server;
    private Ports _ports;
    private PageClient _page;
    private Inventor.Application _app;
    private Document _doc;
    private InventorConnectAddInServer _addIn;
    private ApplicationAddIn _listed;

    public SocketEventsTests()
    {
        Console.SetOut(TextWriter.Synchronized(_log));
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        if (_page != null) _page.Dispose();
        if (_server != null) _server.Dispose();
        PutBack(CompanionServer.PortsFile(), _savedPorts);
        PutBack(Settings, _savedSettings);
        if (Directory.Exists(Exports)) Directory.Delete(Exports, true);
    }

    private static int[] TakeFreePorts()
    {
        TcpListener http = new TcpListener(IPAddress.Loopback, 0), socket = new TcpListener(IPAddress.Loopback, 0);
        http.Start();
        socket.Start();
        int[] ports = { ((IPEndPoint)http.LocalEndpoint).Port, ((IPEndPoint)socket.LocalEndpoint).Port };
        http.Stop();
        socket.Stop();
        return ports;
    }

    private static string ReadIfAny(string file)
    {
        return File.Exists(file) ? File.ReadAllText(file) : null;
    }

    private static void PutBack(string file, string saved)
    {
        if (saved != null) File.WriteAllText(file, saved);
        else File.Delete(file);
    }

    /// <summary>
    /// The host with the document open in its view and the subscription enabled (this test's own
    /// call); the server stand-in serving the plugins given; a page in the add-in's room; then the
    /// host activates the add-in, which runs until the entry button (WPF).
    /// </summary>
    private void Activate(string document, params string[] plugins)
    {
        _app = new Inventor.Application { SubscriptionStatus = SubscriptionStatusEnum.kSubscriptionEnabled };
        _doc = _app.Documents.Open(document, true);
        _server = new CompanionServer(plugins, FreePorts[0], FreePorts[1]);
        _server.Start();
        _ports = CompanionServer.ReadPorts();
        _page = new PageClient(int.Parse(_ports.Socket));
        _addIn = new InventorConnectAddInServer();
        _listed = _app.ApplicationAddIns.Add(_addIn);

        Exception stop = Record.Exception(() => _addIn.Activate(new ApplicationAddInSite(_app), true));

        // Activate's last step places the entry button; it fails to load and the catch's MessageBox throws.
        AssertMessageBox(stop, "InventorConnectAddInServer.Activate");
        Assert.IsType<TypeLoadException>(Record.Exception(() => _addIn.UpdateEntryButtonPosition()));
        ServerGot("\"channels\":[\"" + Process.GetCurrentProcess().Id + "\"],\"room\":\"inv-connect\"");
        ServerGot("\"plugin\":\"invconnect-plugin\"");
        // Also makes this add-in the one the process-wide sign-in manager reports to.
        Sync();
    }

    private static void AssertMessageBox(Exception stop, string from)
    {
        Assert.IsType<TypeInitializationException>(stop);
        Assert.Contains("MessageBox.Show (System.String text) [", stop.StackTrace);
        Assert.Contains("at InventorConnect." + from + " (", stop.StackTrace);
    }

    /// <summary>How many MessageBoxes shown by that method of the add-in the socket package logged.</summary>
    private int LoggedMessageBoxes(string from)
    {
        return Regex.Matches(_log.ToString(), @"MessageBox\.Show \(System\.String text\)[^\n]*\n\s*at InventorConnect\." + Regex.Escape(from) + " ").Count;
    }

    private static string Take(BlockingCollection<string> from, List<string> kept, string fragment)
    {
        string text = kept.Find(t => t.Contains(fragment));
        DateTime end = DateTime.Now.AddSeconds(10);
        while (text == null && from.TryTake(out text, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
        {
            if (!text.Contains(fragment))
            {
                kept.Add(text);
                text = null;
            }
        }
        Assert.True(text != null, "not received: " + fragment);
        kept.Remove(text);
        return text;
    }

    private string ServerGot(string fragment)
    {
        return Take(_server.Received, _serverKept, fragment);
    }

    private T PageGot<T>(string eventName)
    {
        return JsonParser.Parse<T>(Take(_page.Received, _pageKept, "\"event\":\"" + eventName + "\""));
    }

    /// <summary>
    /// The add-in handles the page's events in order: once it answers this one, it has handled those
    /// sent before. Then the events it sent are all in the page's list.
    /// </summary>
    private void Sync()
    {
        string id = Guid.NewGuid().ToString();
        _page.Send("sign-url-request", "{\"id\":\"" + id + "\",\"url\":\"http://localhost/sync\",\"method\":\"GET\"}");
        Take(_page.Received, _pageKept, id);
        string text;
        while (_page.Received.TryTake(out text)) _pageKept.Add(text);
    }

    private bool PageKept(string eventName)
    {
        return _pageKept.Exists(t => t.Contains("\"event\":\"" + eventName + "\""));
    }

    private string PluginUrl(string page)
    {
        return "http://localhost:" + _ports.Http + "/invconnect-plugin/" + page;
    }

    private WebBrowserDialog Dialog(string internalName)
    {
        return _app.WebBrowserDialogs[internalName];
    }

    /// <summary>
    /// The page's show-dialog, answered with get-design-share and the active document's file; returns
    /// the session id of the dialog the add-in showed.
    /// </summary>
    private string ShowDialog(string url = null)
    {
        _page.Send("show-dialog", JsonParser.Stringify(url ?? PluginUrl("dialog.html")));
        Assert.Equal(_app.ActiveDocument.FullFileName, PageGot<LwsPacket>("get-design-share").LwsData);
        string dialogUrl = Dialog("InventorConnectWebDialog").Url;
        return dialogUrl.Substring(dialogUrl.IndexOf("session-id=") + "session-id=".Length, 36);
    }

    private void Send(string eventName, string sessionId)
    {
        _page.Send(eventName, JsonParser.Stringify(new StartCollaborationData { SessionId = sessionId, ShareTitle = "Bracket share" }));
    }

    private static string[] SessionFiles(string sessionId)
    {
        return new[] { Path.Combine(Exports, "Temp", sessionId + ".collaboration"), Path.Combine(Exports, "Temp", sessionId + ".bmp"),
            Path.Combine(Exports, "LMV", sessionId, "output", "1", "bracket.svf") };
    }

    private void AssertSessionFilesDeleted(string sessionId)
    {
        Assert.All(SessionFiles(sessionId), file => Assert.False(File.Exists(file), file));
        Assert.False(Directory.Exists(Path.Combine(Exports, "LMV", sessionId)));
    }

    // Connected: announce (room and process channel), heartbeat and plugin-exists reach the
    // server; the plugin is served, so the add-in stays listed with its host event handler started.
    [Fact]
    public void Connected_AnnouncesAndStaysListed()
    {
        Activate(Bracket, Plugin);

        ServerGot("\"event\":\"heartbeat\"");
        Assert.False(_listed.Hidden);
        Assert.NotNull(_addIn.GetEventHandler());
    }

    // The server does not serve the plugin, so the add-in disables itself: its host event
    // handler stops (a view activation no longer reaches it); the next step, hiding the entry button
    // (WPF), is where it ends here.
    [Fact]
    public void PluginNotFound_EmergencyDisable()
    {
        Activate(Bracket);

        _app.ActivateView(new Inventor.View(_doc));

        Assert.Null(_addIn.GetView());
        Assert.Equal(1, LoggedMessageBoxes("InventorConnectLwsCommunicator.ReceivedPluginExists"));
        Assert.IsType<TypeLoadException>(Record.Exception(() => _addIn.UpdateEntryButtonVisableStatus(false)));
    }

    // Sign-in, then the collaboration dialog at dialog.html with the query, a 110x110
    // thumbnail of the active view, and get-design-share sent back.
    [Fact]
    public void ShowDialog_SignsInShowsDialogAndThumbnail()
    {
        Activate(Bracket, Plugin);

        string sessionId = ShowDialog();

        Assert.True(PageGot<AuthStatusInPacket>("auth-status").LwsData.Status);
        WebBrowserDialog dialog = Dialog("InventorConnectWebDialog");
        Assert.True(dialog.Visible);
        Assert.Equal(PluginUrl("dialog.html") + "?pid=" + Process.GetCurrentProcess().Id + "&port=" + _ports.Socket
            + "&document-name=bracket.ipt&share-title=bracket&document-thumb=" + sessionId + ".bmp&session-id=" + sessionId
            + "&language=en-US", dialog.Url);
        using (Bitmap thumbnail = new Bitmap(SessionFiles(sessionId)[1]))
            Assert.Equal(new Size(110, 110), thumbnail.Size);
    }

    // The document is exported through the host's SVF translator into the store, and
    // svf-translation-started and finish-init-collaboration (with the file) are sent.
    [Fact]
    public void InitCollaboration_ExportsAndReports()
    {
        Activate(Bracket, Plugin);
        string sessionId = ShowDialog();

        Send("init-collaboration", sessionId);

        Assert.Equal("Bracket share.collaboration", PageGot<FinishInitCollaborationPacket>("svf-translation-started").LwsData.Filepath);
        FinishInitCollaborationData finished = PageGot<FinishInitCollaborationPacket>("finish-init-collaboration").LwsData;
        Assert.Equal(sessionId, finished.CollaborationData.SessionId);
        Assert.Equal(Path.GetFullPath(SessionFiles(sessionId)[0]), Path.GetFullPath(finished.Filepath));
        Assert.True(File.Exists(finished.Filepath));
        Assert.True(File.Exists(SessionFiles(sessionId)[2]));
        Assert.Null(Dialog("InventorConnectWebDialog"));
    }

    // Exported, then the preview dialog shows viewer3d.html with the first .svf found.
    [Fact]
    public void PreviewDesignShare_ShowsViewerOfSvf()
    {
        Activate(Bracket, Plugin);
        string sessionId = ShowDialog();

        Send("preview-design-share", sessionId);
        Sync();

        WebBrowserDialog preview = Dialog("InventorConnectPreviewDialog");
        Assert.True(preview.Visible);
        Assert.Equal(sessionId, preview.Title);
        Assert.Equal(PluginUrl("viewer3d.html?svf=") + PluginUrl(sessionId + "/output/1/bracket.svf") + "&language=en-US", preview.Url);
    }

    // That session's SVF folder, collaboration file and thumbnail are deleted.
    [Fact]
    public void DeleteCollaborationFile_DeletesSessionFiles()
    {
        Activate(Bracket, Plugin);
        string sessionId = ShowDialog();
        Send("init-collaboration", sessionId);
        PageGot<FinishInitCollaborationPacket>("finish-init-collaboration");
        Assert.All(SessionFiles(sessionId), file => Assert.True(File.Exists(file), file));

        _page.Send("delete-collaboration-file", JsonParser.Stringify(sessionId));
        Sync();

        AssertSessionFilesDeleted(sessionId);
    }

    // The external viewer dialog at viewer3D.html?<query>, over the active view.
    [Fact]
    public void InternalBrowser_ViewerOverActiveView()
    {
        Activate(Bracket, Plugin);

        _page.Send("internal-browser", "{\"url\":\"svf=a%20b&x=1\"}");
        Sync();

        WebBrowserDialog viewer = Dialog("InventorConnectExternalLMVDialog");
        Assert.True(viewer.Visible);
        Assert.Equal(PluginUrl("viewer3D.html?svf=a%20b&x=1"), viewer.Url);
        Assert.Equal(new[] { 50, 50, 800, 1200 }, new[] { viewer.Left, viewer.Top, viewer.Height, viewer.Width });
    }

    // Auth status sent; the docked panel made once and shown at panel.html (then the entry
    // button, WPF); hide-panel hides it, close-dialog closes the dialog.
    [Fact]
    public void RetDesignShare_PanelShownOnce_HideAndClose()
    {
        Activate(Bracket, Plugin);

        _page.Send("ret-design-share", "\"true\"");
        PageGot<AuthStatusOutPacket>("auth-status");
        _page.Send("ret-design-share", "\"true\"");
        Sync();

        WebBrowserDockableWindow panel = Assert.IsType<WebBrowserDockableWindow>(Assert.Single(_app.UserInterfaceManager.DockableWindows.Cast<DockableWindow>()));
        Assert.Equal("InventorConnectCefView", panel.InternalName);
        Assert.True(panel.Visible);
        Assert.Equal(PluginUrl("panel.html?pid=") + Process.GetCurrentProcess().Id + "&port=" + _ports.Socket + "&language=en-US", panel.Url);
        Assert.Equal(2, LoggedMessageBoxes("InventorConnectLwsCommunicator.ReceivedShowPanel"));
        Assert.IsType<TypeLoadException>(Record.Exception(() => _addIn.UpdateEntryButtonVisableStatus(false)));

        ShowDialog();
        _page.Send("hide-panel", null);
        _page.Send("close-dialog", null);
        Sync();

        Assert.False(panel.Visible);
        Assert.Null(Dialog("InventorConnectWebDialog"));
    }

    // A page's request is signed and sent back; a browser URL is signed and opened (Mono here
    // has no handler for URLs, so the open fails into the handler's message box); do-signin signs
    // in through the host and sends the auth status.
    [Fact]
    public void SignUrlSignBrowserUrlDoSignIn()
    {
        Activate(Bracket, Plugin);
        new Autodesk.WebServicesUI.CWebServicesUIManager().Logout();

        _page.Send("sign-url-request", "{\"id\":\"7\",\"url\":\"https://developer.example.com/a?b=1\",\"method\":\"post\"}");
        SignedUrlData signed = JsonParser.Parse<SignedUrlPacket>(Take(_page.Received, _pageKept, "\"id\":\"7\"")).LwsData;
        Assert.StartsWith("https://developer.example.com/a?b=1&signature=", signed.SignedUrl);
        _page.Send("sign-browser-url", "{\"url\":\"https://developer.example.com/a\"}");
        _page.Send("do-signin", null);

        AuthStatusInData status = JsonParser.Parse<AuthStatusInPacket>(Take(_page.Received, _pageKept, "\"status\":true")).LwsData;
        Assert.False(string.IsNullOrEmpty(status.AccessToken));
        Assert.Equal(1, LoggedMessageBoxes("InventorConnectLwsCommunicator.ReceiveSignBrowserUrlRequest"));
    }

    // The help topic is shown through the host's help manager.
    [Fact]
    public void ConnectLaunchHelp_ShowsTopic()
    {
        Activate(Bracket, Plugin);

        _page.Send("connect-launch-help", "{\"contextId\":\"GUID-SHARE\"}");
        Sync();

        Assert.Equal(new KeyValuePair<string, string>("ADMAPI_20_2.chm", "GUID-SHARE"), Assert.Single(_app.HelpManager.TopicsShown));
    }

    // Document closed: the shared document is no longer exported; the path goes to the
    // document-not-open message instead.
    [Fact]
    public void SharedDocumentClosed_NotExported()
    {
        Activate(Bracket, Plugin);
        string sessionId = ShowDialog();

        _doc.Close();
        Send("init-collaboration", sessionId);
        Sync();

        Assert.False(PageKept("svf-translation-started"));
        Assert.False(File.Exists(SessionFiles(sessionId)[0]));
        Assert.Equal(1, LoggedMessageBoxes("InventorConnectLwsCommunicator.ReceivedStartCollaboration"));
    }

    // The user closes the collaboration dialog: its rectangle is saved and the session's
    // files are deleted.
    [Fact]
    public void CollaborationDialogClosed_RectangleSavedFilesDeleted()
    {
        Activate(Bracket, Plugin);
        string sessionId = ShowDialog();
        Send("preview-design-share", sessionId);
        Sync();
        WebBrowserDialog dialog = Dialog("InventorConnectWebDialog");
        dialog.Top = 40; dialog.Left = 30; dialog.Height = 500; dialog.Width = 700;

        dialog.Close();

        UIRect saved = new UIRect();
        new InventorConnectUIConfiguration(_addIn).ReadDesignShareDialogSetting(ref saved);
        Assert.Equal("40 30 500 700", saved.ToString());
        AssertSessionFilesDeleted(sessionId);
        Assert.Null(Dialog("InventorConnectWebDialog"));
    }

    // The dialogs are closed, the exported files deleted and the panel's place saved; then
    // hiding the panel reaches the entry button (WPF), so its removal, the handler's stop and the
    // socket's close, which follow, are not run here.
    [Fact]
    public void Deactivate_ClosesDialogsDeletesFilesSavesPanel()
    {
        Activate(Bracket, Plugin);
        string sessionId = ShowDialog();
        Send("preview-design-share", sessionId);
        _page.Send("internal-browser", "{\"url\":\"svf=a\"}");
        _page.Send("ret-design-share", "\"true\"");
        Sync();
        Assert.Equal(3, _app.WebBrowserDialogs.Cast<WebBrowserDialog>().Count());
        DockableWindow panel = _app.UserInterfaceManager.DockableWindows.Cast<DockableWindow>().Single();
        panel.DockingState = DockingStateEnum.kFloat;
        panel.Move(5, 6, 700, 400);

        AssertMessageBox(Record.Exception(() => _addIn.Deactivate()), "InventorConnectAddInServer.Deactivate");

        Assert.Empty(_app.WebBrowserDialogs);
        AssertSessionFilesDeleted(sessionId);
        DockingStateEnum dockState = DockingStateEnum.kDockRight;
        UIRect place = new UIRect();
        new InventorConnectUIConfiguration(_addIn).ReadDockablePanelSetting(ref dockState, ref place);
        Assert.Equal(DockingStateEnum.kFloat, dockState);
        Assert.Equal("5 6 700 400", place.ToString());
        Assert.False(panel.Visible);
    }

    // SetUrl takes only the plugin's .html pages (else dialog.html stays); the query's values are escaped.
    [Fact]
    public void ShowDialog_OnlyPluginHtmlPages_QueryEscaped()
    {
        Activate("/designs/my part&v=2.ipt", Plugin);

        ShowDialog(PluginUrl("dialog.php"));
        Assert.StartsWith(PluginUrl("dialog.html?"), Dialog("InventorConnectWebDialog").Url);
        ShowDialog("http://localhost:1/invconnect-plugin/share.html");
        Assert.StartsWith(PluginUrl("dialog.html?"), Dialog("InventorConnectWebDialog").Url);
        ShowDialog(PluginUrl("Share.HTML"));

        string url = Dialog("InventorConnectWebDialog").Url;
        Assert.StartsWith(PluginUrl("share.html?"), url);
        Assert.Contains("&document-name=my%20part%26v%3D2.ipt&share-title=my%20part%26v%3D2&", url);
    }

    // A wrong environment, then a wrong document type: no sign-in and no dialog; the unsupported
    // message instead.
    [Fact]
    public void ShowDialog_WrongEnvironmentOrDocumentType_UnsupportedMessage()
    {
        Activate(Bracket, Plugin);

        _app.ActiveEnvironment = new Inventor.Environment("DLxDrawingEnvironment");
        _page.Send("show-dialog", JsonParser.Stringify(PluginUrl("dialog.html")));
        Sync();
        Assert.Equal(1, LoggedMessageBoxes("InventorConnectLwsCommunicator.ReceivedShowDialog"));

        _app.ActiveEnvironment = new Inventor.Environment("PMxPartEnvironment");
        _app.ActiveDocument = _app.ActiveEditDocument = _app.Documents.Open("/designs/sheet.idw", false);
        _page.Send("show-dialog", JsonParser.Stringify(PluginUrl("dialog.html")));
        Sync();
        Assert.Equal(2, LoggedMessageBoxes("InventorConnectLwsCommunicator.ReceivedShowDialog"));

        Assert.Null(Dialog("InventorConnectWebDialog"));
        Assert.False(PageKept("auth-status") || PageKept("get-design-share"));
    }

    // Showing the dialog for another file deletes the first session's files and starts a new session.
    [Fact]
    public void ShowDialog_AnotherFile_DeletesFirstSessionFiles()
    {
        Activate(Bracket, Plugin);
        string first = ShowDialog();
        Send("preview-design-share", first);
        Sync();
        Assert.All(SessionFiles(first), file => Assert.True(File.Exists(file), file));

        _app.ActiveDocument = _app.ActiveEditDocument = _app.Documents.Open("/designs/frame.iam", false);
        _app.ActiveEnvironment = new Inventor.Environment("AMxAssemblyEnvironment");
        string second = ShowDialog();

        Assert.NotEqual(first, second);
        AssertSessionFilesDeleted(first);
        Assert.True(File.Exists(SessionFiles(second)[1]));
    }

    // Signing refuses an HTTP method it does not know (no answer); a URL that is not http(s) is not
    // opened (no attempt, so no message box).
    [Fact]
    public void Signing_UnknownMethodRefused_NonWebUrlNotOpened()
    {
        Activate(Bracket, Plugin);

        _page.Send("sign-url-request", "{\"id\":\"8\",\"url\":\"https://developer.example.com/a\",\"method\":\"FETCH\"}");
        _page.Send("sign-browser-url", "{\"url\":\"file:///etc/hosts\"}");
        Sync();

        Assert.False(_pageKept.Exists(t => t.Contains("\"id\":\"8\"")));
        Assert.Equal(0, LoggedMessageBoxes("InventorConnectLwsCommunicator.ReceiveSignBrowserUrlRequest"));
    }
}
