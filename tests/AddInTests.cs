using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Inventor;
using InventorConnect;
using WebSocketSharp.Server;
using Xunit;

// Tests of 002_InventorConnect's activation and settings in the host stand-in (stubs/Inventor).
// They share the add-in's store (ports.json) and its process-wide ServerData, so they run one at a time.
[CollectionDefinition("InventorConnect store", DisableParallelization = true)]
public class InventorConnectStoreCollection
{
}

[Collection("InventorConnect store")]
public class AddInTests
{
    private const string DefaultHttpPort = "44441";
    private const string DefaultSocketPort = "44442";

    private class Listener : WebSocketBehavior
    {
    }

    private static string FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        listener.Stop();
        return port;
    }

    private static string PortsJson(string http, string socket)
    {
        return "{\"http\":\"" + http + "\",\"socket\":\"" + socket + "\"}";
    }

    // Refused: the subscription check (not enabled in the stand-in) hides the add-in at once.
    [Fact]
    public void SubscriptionNotEnabled_AddInHiddenAndNothingStarted()
    {
        Inventor.Application app = new Inventor.Application();
        InventorConnectAddInServer server = new InventorConnectAddInServer();
        ApplicationAddIn addIn = app.ApplicationAddIns.Add(server);

        server.Activate(new ApplicationAddInSite(app), true);

        Assert.True(addIn.Hidden);
        Assert.Null(server.GetLwsCommunicator());
        Assert.Null(server.GetEventHandler());
        Assert.Empty(app.WebBrowserDialogs);
        Assert.False(((TranslatorAddIn)app.ApplicationAddIns.get_ItemById(TranslatorAddIn.SvfClassIdString)).Hidden);
    }

    // With the subscription enabled and no socket server on either port: hidden too.
    [Fact]
    public void NoSocketServer_AddInHidden()
    {
        string http = FreePort();
        string[] results = ActivateInFreshDomain(PortsJson(http, FreePort()));

        Assert.Equal(new[] { http + " hidden, handler not started" }, results);
    }

    // ports.json is read once per process; JSON that does not parse keeps the default ports.
    [Fact]
    public void PortsJson_ReadOnce_BadJsonKeepsDefaults()
    {
        string first = FreePort(), second = FreePort();
        Assert.Equal(new[] { first, first },
            Array.ConvertAll(ActivateInFreshDomain(PortsJson(first, FreePort()), PortsJson(second, FreePort())), r => r.Split(' ')[0]));

        Assert.StartsWith(DefaultHttpPort + " ", ActivateInFreshDomain("{\"http\": 1111, \"socket\"")[0]);
    }

    // Connect tries the configured socket port, then falls back to the default one; once the
    // server has closed the link, Connect tries anew.
    [Fact]
    public void Connect_ConfiguredPortRefused_FallsBackToDefaultSocketPort()
    {
        WebSocketServer socketServer = new WebSocketServer(int.Parse(DefaultSocketPort));
        socketServer.AddWebSocketService<Listener>("/");
        socketServer.Start();
        string savedPort = ServerData.SocketPort;
        try
        {
            ServerData.SocketPort = FreePort();
            InventorConnectLwsCommunicator communicator = new InventorConnectLwsCommunicator(new InventorConnectAddInServer());

            Assert.True(communicator.Connect());
            Assert.Equal(DefaultSocketPort, ServerData.SocketPort);

            // The server closes the link: the next Connect tries again and finds no server.
            socketServer.Stop();
            Assert.True(SpinWait.SpinUntil(() => !communicator.Connect(), 5000));
        }
        finally
        {
            ServerData.SocketPort = savedPort;
            socketServer.Stop();
        }
    }

    // The panel's dock state and rectangle, the dialog rectangles and the button's
    // visibility are written to the per-version settings file and read back by a new object.
    [Fact]
    public void SettingsWritten_ReadBackByNewConfiguration()
    {
        Inventor.Application app = new Inventor.Application();
        InventorConnectAddInServer server = new InventorConnectAddInServer();
        server.Activate(new ApplicationAddInSite(app), true);
        string file = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "Autodesk", "Inventor " + app.SoftwareVersion.DisplayVersion, "InventorConnectUIConfiguration.config");
        try
        {
            InventorConnectUIConfiguration written = new InventorConnectUIConfiguration(server);
            written.WriteDockablePanelSetting(DockingStateEnum.kFloat, new UIRect { Top = 10, Left = 20, Height = 300, Width = 400 });
            written.WriteDesignShareDialogSetting(new UIRect { Top = 1, Left = 2, Height = 3, Width = 4 });
            written.WritePreviewDialogSetting(new UIRect { Top = 5, Left = 6, Height = 7, Width = 8 });
            written.WriteEntryButtonVisibility(false);

            InventorConnectUIConfiguration read = new InventorConnectUIConfiguration(server);
            DockingStateEnum dockState = DockingStateEnum.kDockRight;
            UIRect panel = new UIRect(), dialog = new UIRect(), preview = new UIRect();
            bool visible = true;
            read.ReadDockablePanelSetting(ref dockState, ref panel);
            read.ReadDesignShareDialogSetting(ref dialog);
            read.ReadPreviewDialogSetting(ref preview);
            read.ReadEntryButtonVisibility(ref visible);

            Assert.True(File.Exists(file));
            Assert.Equal(DockingStateEnum.kFloat, dockState);
            Assert.Equal("10 20 300 400", panel.ToString());
            Assert.Equal("1 2 3 4", dialog.ToString());
            Assert.Equal("5 6 7 8", preview.ToString());
            Assert.False(visible);
        }
        finally
        {
            File.Delete(file);
        }
    }

    // A stored rectangle without exactly four numbers leaves the caller's defaults.
    [Fact]
    public void UIRectParse_MalformedText_KeepsDefaults()
    {
        UIRect rect = new UIRect { Top = 1, Left = 2, Height = 3, Width = 4 };

        Assert.False(rect.Parse("10 20 30"));
        Assert.False(rect.Parse("10 20 30 40 50"));
        Assert.False(rect.Parse(""));
        Assert.Equal("1 2 3 4", rect.ToString());
    }

    /// <summary>
    /// Activates a new add-in (subscription enabled, no socket server listening) once per ports.json
    /// text, in a fresh application domain, where the add-in's once-per-process read of ports.json
    /// starts anew. Returns per activation the HTTP port taken and what the host shows.
    /// </summary>
    private static string[] ActivateInFreshDomain(params string[] portsJsons)
    {
        string portsFile = ServerData.ServerPortConfigFile();
        Directory.CreateDirectory(ServerData.LwsDocStorePath());
        string saved = File.Exists(portsFile) ? File.ReadAllText(portsFile) : null;
        AppDomain domain = AppDomain.CreateDomain("activation", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            domain.SetData("ports.json", portsJsons);
            domain.DoCallBack(ActivateEach);
            return (string[])domain.GetData("results");
        }
        finally
        {
            AppDomain.Unload(domain);
            if (saved != null)
                File.WriteAllText(portsFile, saved);
            else
                File.Delete(portsFile);
        }
    }

    private static void ActivateEach()
    {
        string[] portsJsons = (string[])AppDomain.CurrentDomain.GetData("ports.json");
        string[] results = new string[portsJsons.Length];
        for (int i = 0; i < portsJsons.Length; i++)
        {
            File.WriteAllText(ServerData.ServerPortConfigFile(), portsJsons[i]);
            Inventor.Application app = new Inventor.Application { SubscriptionStatus = SubscriptionStatusEnum.kSubscriptionEnabled };
            InventorConnectAddInServer server = new InventorConnectAddInServer();
            ApplicationAddIn addIn = app.ApplicationAddIns.Add(server);

            server.Activate(new ApplicationAddInSite(app), true);

            results[i] = ServerData.HttpPort + (addIn.Hidden ? " hidden" : " listed")
                + (server.GetEventHandler() == null ? ", handler not started" : ", handler started");
        }
        AppDomain.CurrentDomain.SetData("results", results);
    }
}
