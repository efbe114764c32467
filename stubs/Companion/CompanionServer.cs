// Stand-in for the local web/socket server that InventorConnect's InventorConnectLwsCommunicator
// connects to (ws://localhost:<socket port>). A small relay on WebSocketSharp's server: on start it
// writes ports.json into the store that ServerData reads; a client joins a room with "announce";
// each other event is passed to the other clients of the sender's room; "plugin-exists" is answered
// by the server itself from the plugins it serves. It serves no web pages.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using AddinNETFramework;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Companion
{
    public class CompanionServer : IDisposable
    {
        public const int DefaultHttpPort = 44441;
        public const int DefaultSocketPort = 44442;

        private readonly WebSocketServer _server;
        private readonly int _httpPort;

        /// <summary>Plugins whose "plugin-exists" is answered found.</summary>
        public readonly HashSet<string> Plugins;

        /// <summary>Each message the server received, once handled, in arrival order.</summary>
        public readonly BlockingCollection<string> Received = new BlockingCollection<string>();

        public CompanionServer(IEnumerable<string> plugins, int httpPort = DefaultHttpPort, int socketPort = DefaultSocketPort)
        {
            Plugins = new HashSet<string>(plugins);
            _httpPort = httpPort;
            _server = new WebSocketServer(IPAddress.Loopback, socketPort) { ReuseAddress = true };
            _server.AddWebSocketService<RoomMember>("/", member => member.Server = this);
        }

        public int SocketPort { get { return _server.Port; } }

        /// <summary>The store folder, built as ServerData.LwsDocStorePath builds it.</summary>
        public static string StorePath()
        {
            char sep = Path.DirectorySeparatorChar;
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + sep + "Autodesk" + sep + ".desktop-connect" + sep;
        }

        public static string PortsFile()
        {
            return StorePath() + "ports.json";
        }

        /// <summary>The ports named by ports.json.</summary>
        public static Ports ReadPorts()
        {
            return Read<Ports>(File.ReadAllText(PortsFile()));
        }

        public void Start()
        {
            _server.Start();
            Directory.CreateDirectory(StorePath());
            File.WriteAllText(PortsFile(), JsonParser.Stringify(new Ports { Http = _httpPort.ToString(), Socket = SocketPort.ToString() }));
        }

        public void Dispose()
        {
            _server.Stop();
        }

        /// <summary>The packet or file read as T; text that is not JSON of T's shape throws.</summary>
        internal static T Read<T>(string text) where T : class
        {
            return JsonParser.Parse<T>(text) ?? throw new SerializationException("Not JSON of " + typeof(T).Name + ": " + text);
        }

        internal void Handle(RoomMember sender, string text)
        {
            Packet packet = Read<Packet>(text);
            if (packet.Event == "announce")
            {
                sender.Room = Read<Packet<RoomData>>(text).Data.Room;
            }
            else if (packet.Event == "plugin-exists")
            {
                string plugin = Read<Packet<PluginData>>(text).Data.Plugin;
                sender.Reply(JsonParser.Stringify(new Packet<PluginData> {
                    Event = packet.Event,
                    Data = new PluginData { Plugin = plugin, Found = Plugins.Contains(plugin) }
                }));
            }
            else if (sender.Room != null)
            {
                WebSocketSessionManager sessions = _server.WebSocketServices["/"].Sessions;
                foreach (RoomMember member in sessions.Sessions.OfType<RoomMember>().ToList())
                {
                    if (member != sender && member.Room == sender.Room)
                    {
                        sessions.SendTo(text, member.ID);
                    }
                }
            }
            Received.Add(text);
        }
    }

    /// <summary>One client's connection; its room is set by its "announce".</summary>
    public class RoomMember : WebSocketBehavior
    {
        internal CompanionServer Server;
        internal volatile string Room;

        internal void Reply(string text)
        {
            Send(text);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            if (e.IsText)
            {
                try
                {
                    Server.Handle(this, e.Data);
                }
                catch (SerializationException ex)
                {
                    Console.Error.WriteLine("Not an event packet: " + ex.Message);
                }
            }
        }
    }

    [DataContract]
    public class Packet
    {
        [DataMember(Name = "event")]
        public string Event { get; set; }
    }

    [DataContract]
    public class Packet<T> : Packet
    {
        [DataMember(Name = "data")]
        public T Data { get; set; }
    }

    [DataContract]
    public class RoomData
    {
        [DataMember(Name = "room")]
        public string Room { get; set; }
    }

    [DataContract]
    public class PluginData
    {
        [DataMember(Name = "plugin")]
        public string Plugin { get; set; }

        [DataMember(Name = "found")]
        public bool Found { get; set; }
    }

    /// <summary>Shape of ports.json: the ports as strings.</summary>
    [DataContract]
    public class Ports
    {
        [DataMember(Name = "http")]
        public string Http { get; set; }

        [DataMember(Name = "socket")]
        public string Socket { get; set; }
    }
}
