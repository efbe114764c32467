/*
 * Data-contract types describing the JSON messages exchanged with the local server, plus the port
 * configuration that the add-in server reads from ports.json. Each packet class derives from
 * PacketBase, which holds the "event" name, and adds one payload under the "data" key. Most
 * payload classes derive from DataBase and so also carry "target". Members marked EmitDefaultValue
 * = false are left out of the output when they hold null or false, so absent keys mean default
 * values.
 */
using System.Runtime.Serialization;

namespace InventorConnect
{
    /// <summary>
    /// When LwsEvent is null, the "event" key is omitted entirely.
    /// </summary>
    [DataContract]
    public class PacketBase
    {
        [DataMember(Name = "event", EmitDefaultValue = false)]
        public string LwsEvent { get; set; }
    }

    /// <summary>
    /// Shared base for the data objects that name a target; Target is omitted when null.
    /// </summary>
    [DataContract]
    public class DataBase
    {
        [DataMember(Name = "target", EmitDefaultValue = false)]
        public string Target { get; set; }
    }

    /// <summary>
    /// Unlike the typed packets, the payload here is a plain string, so it is written as a JSON
    /// string rather than a nested object.
    /// </summary>
    [DataContract]
    public class LwsPacket : PacketBase
    {
        [DataMember(Name = "data", EmitDefaultValue = false)]
        public string LwsData { get; set; }
    }

    [DataContract]
    public class AnnounceData
    {
        [DataMember(Name = "room", EmitDefaultValue = false)]
        public string Room { get; set; }

        [DataMember(Name = "channels", EmitDefaultValue = false)]
        public string[] Channels { get; set; }
    }

    [DataContract]
    public class AnnouncePacket : PacketBase
    {
        [DataMember(Name = "data", EmitDefaultValue = false)]
        public AnnounceData LwsData { get; set; }
    }

    /// <summary>
    /// Nests a full StartCollaborationData under "collaboration", alongside the file path and the
    /// inherited target.
    /// </summary>
    [DataContract]
    public class FinishInitCollaborationData : DataBase
    {
        [DataMember(Name = "filepath", EmitDefaultValue = false)]
        public string Filepath { get; set; }

        [DataMember(Name = "collaboration", EmitDefaultValue = false)]
        public StartCollaborationData CollaborationData { get; set; }
    }
    [DataContract]
    public class FinishInitCollaborationPacket : PacketBase
    {
        [DataMember(Name = "data", EmitDefaultValue = false)]
        public FinishInitCollaborationData LwsData { get; set; }
    }

    /// <summary>
    /// EmitDefaultValue = true keeps "status" in the output even when it is false, so the receiver
    /// always gets an explicit flag.
    /// </summary>
    [DataContract]
    public class AuthStatusOutData : DataBase
    {
        [DataMember(Name = "status", EmitDefaultValue = true)]
        public bool Status { get; set; }
    }

    [DataContract]
    public class AuthStatusOutPacket : PacketBase
    {
        [DataMember(Name = "data", EmitDefaultValue = false)]
        public AuthStatusOutData LwsData { get; set; }
    }

    /// <summary>
    /// Inherits "target" and "status" and adds the token and an integer environment code; "env" is
    /// always written, so 0 appears as a value rather than a missing key.
    /// </summary>
    [DataContract]
    public class AuthStatusInData : AuthStatusOutData
    {
        [DataMember(Name = "accesstoken", EmitDefaultValue = false)]
        public string AccessToken { get; set; }

        [DataMember(Name = "env", EmitDefaultValue = true)]
        public int Env { get; set; }
    }

    [DataContract]
    public class AuthStatusInPacket : PacketBase
    {
        [DataMember(Name = "data", EmitDefaultValue = false)]
        public AuthStatusInData LwsData { get; set; }
    }

    [DataContract]
    public class InternalBrowserData : DataBase
    {
        [DataMember(Name = "url", EmitDefaultValue = false)]
        public string Url { get; set; }
    }

    [DataContract]
    public class InternalBrowserPacket : PacketBase
    {
        [DataMember(Name = "data", EmitDefaultValue = false)]
        public InternalBrowserData LwsData { get; set; }
    }

    [DataContract]
    public class PluginExistsData : DataBase
    {
        [DataMember(Name = "plugin", EmitDefaultValue = false)]
        public string Plugin { get; set; }

        /// <summary>
        /// Unlike Status in AuthStatusOutData, a false Found drops the "found" key, so a not-found
        /// reply carries no flag at all.
        /// </summary>
        [DataMember(Name = "found", EmitDefaultValue = false)]
        public bool Found { get; set; }
    }

    [DataContract]
    public class PluginExistsPacket : PacketBase
    {
        [DataMember(Name = "data", EmitDefaultValue = false)]
        public PluginExistsData LwsData { get; set; }
    }

    /// <summary>
    /// The property is named Data here, but it maps to the same "data" key that the LwsData
    /// properties use.
    /// </summary>
    [DataContract]
    public class StartCollaborationPacket : PacketBase
    {
        [DataMember(Name = "data", EmitDefaultValue = false)]
        public StartCollaborationData Data { get; set; }
    }

    [DataContract]
    public class StartCollaborationData
    {
        [DataMember(Name = "sessionId", EmitDefaultValue = false)]
        public string SessionId { get; set; }

        [DataMember(Name = "shareTitle", EmitDefaultValue = false)]
        public string ShareTitle { get; set; }

        [DataMember(Name = "shareComment", EmitDefaultValue = false)]
        public string ShareComment { get; set; }

        /// <summary>
        /// Each collaborator is an object holding only an email; a null array is omitted.
        /// </summary>
        [DataMember(Name = "collaborators", EmitDefaultValue = false)]
        public CollaboratorData[] Collaborators { get; set; }
    }

    [DataContract]
    public class CollaboratorData
    {
        [DataMember(Name = "email", EmitDefaultValue = false)]
        public string Email { get; set; }
    }

    [DataContract]
    public class SignBrowserUrlRequestData
    {
        [DataMember(Name = "url", EmitDefaultValue = false)]
        public string Url { get; set; }
    }

    [DataContract]
    public class SignBrowserUrlRequestPacket : PacketBase
    {
        [DataMember(Name = "data", EmitDefaultValue = false)]
        public SignBrowserUrlRequestData Data { get; set; }
    }

    [DataContract]
    public class SignUrlRequestData
    {
        /// <summary>
        /// SignedUrlData below uses the same "id" key, so a reply can carry back the id of its
        /// request.
        /// </summary>
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public string Id { get; set; }

        [DataMember(Name = "url", EmitDefaultValue = false)]
        public string Url { get; set; }

        [DataMember(Name = "method", EmitDefaultValue = false)]
        public string Method { get; set; }
    }

    [DataContract]
    public class SignUrlRequestPacket : PacketBase
    {
        [DataMember(Name = "data", EmitDefaultValue = false)]
        public SignUrlRequestData Data { get; set; }
    }

    [DataContract]
    public class SignedUrlData : DataBase
    {
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public string Id { get; set; }

        [DataMember(Name = "signedUrl", EmitDefaultValue = false)]
        public string SignedUrl { get; set; }
    }

    [DataContract]
    public class SignedUrlPacket : PacketBase
    {
        [DataMember(Name = "data", EmitDefaultValue = false)]
        public SignedUrlData LwsData { get; set; }
    }

    [DataContract]
    public class HelpPacket : PacketBase
    {
        [DataMember(Name = "data", EmitDefaultValue = false)]
        public HelpData Data { get; set; }
    }

    [DataContract]
    public class HelpData
    {
        [DataMember(Name = "contextId", EmitDefaultValue = false)]
        public string ContextId { get; set; }
    }

    /// <summary>
    /// Neither member sets EmitDefaultValue, so a null port is written as an explicit null; ports
    /// are kept as strings.
    /// </summary>
    [DataContract]
    public class LwsPortsConfig
    {
        [DataMember(Name = "http")]
        public string HttpPort { get; set; }

        [DataMember(Name = "socket")]
        public string SocketPort { get; set; }
    }
}
