/*
 * Event-name string constants shared by the code that talks to the server.
 */
namespace InventorConnect
{
    public class ServerEvents
    {
        public const string Ping = "heartbeat";
        public const string Announce = "announce";
    }
}
