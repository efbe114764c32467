// Start of the stand-in server (stubs/Companion/CompanionServer.cs), and its page mode, which stands
// in for the web pages: it joins the add-in's room, sends one page event and prints what comes back.
using System;
using System.Collections.Concurrent;
using System.Linq;
using AddinNETFramework;
using WebSocketSharp;

namespace Companion
{
    /// <summary>A web page's side of the socket: joins the add-in's room, sends events, keeps what it receives.</summary>
    public class PageClient : IDisposable
    {
        public const string AddInRoom = "inv-connect";

        private readonly WebSocket _socket;

        public readonly BlockingCollection<string> Received = new BlockingCollection<string>();

        public PageClient(int socketPort)
        {
            _socket = new WebSocket("ws://localhost:" + socketPort);
            _socket.OnMessage += (sender, e) => Received.Add(e.Data);
            _socket.Connect();
            Send("announce", JsonParser.Stringify(new RoomData { Room = AddInRoom }));
        }

        /// <summary>Sends {"event": name, "data": dataJson}; dataJson is JSON text, or null for none.</summary>
        public void Send(string eventName, string dataJson)
        {
            _socket.Send("{\"event\":" + JsonParser.Stringify(eventName) + (dataJson == null ? "" : ",\"data\":" + dataJson) + "}");
        }

        /// <summary>The next received message before the time given, or null.</summary>
        public string Next(DateTime end)
        {
            string text;
            return Received.TryTake(out text, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)) ? text : null;
        }

        public void Dispose()
        {
            _socket.Close();
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length >= 1 && args[0] == "serve")
            {
                int http = CompanionServer.DefaultHttpPort, socket = CompanionServer.DefaultSocketPort;
                var plugins = args.Skip(1).ToList();
                int i;
                while ((i = plugins.FindIndex(a => a == "--http" || a == "--socket")) >= 0 && i + 1 < plugins.Count)
                {
                    if (plugins[i] == "--http") http = int.Parse(plugins[i + 1]); else socket = int.Parse(plugins[i + 1]);
                    plugins.RemoveRange(i, 2);
                }
                using (var server = new CompanionServer(plugins, http, socket))
                {
                    server.Start();
                    Console.WriteLine("Serving ws://localhost:" + socket + " (ports in " + CompanionServer.PortsFile() + "); plugins: " + string.Join(", ", plugins) + ". End input to stop.");
                    new System.Threading.Thread(() => { foreach (string text in server.Received.GetConsumingEnumerable()) Console.WriteLine("received " + text); }) { IsBackground = true }.Start();
                    while (Console.ReadLine() != null) { }
                }
                return 0;
            }
            if (args.Length >= 2 && args[0] == "page")
            {
                using (var page = new PageClient(int.Parse(CompanionServer.ReadPorts().Socket)))
                {
                    page.Send(args[1], args.Length > 2 ? args[2] : null);
                    DateTime end = DateTime.Now.AddSeconds(args.Length > 3 ? int.Parse(args[3]) : 5);
                    string text;
                    while ((text = page.Next(end)) != null)
                    {
                        Console.WriteLine(text);
                    }
                }
                return 0;
            }
            Console.Error.WriteLine("usage: Companion serve [--http PORT] [--socket PORT] [PLUGIN...]\n" +
                                    "       Companion page EVENT [DATA-JSON [SECONDS]]");
            return 2;
        }
    }
}
