// Start of parts 004_Autodesk and 005_Autodesk, which the host loads: this does the host's part.
// It calls each ModuleInterface.Initialize, opens each module's channel through the factory
// registered under the module's name, sends one message to each and prints the replies and what
// the modules send to the host. Under Mono a module stops where it needs WPF; the reason is
// printed and the next module goes on.
using System;
using System.IO;
using Autodesk.Inventor.IPC;

static class Program
{
    /// <summary>The host's end of a channel: prints what a module sends and answers it.</summary>
    private class HostChannel : IMessageChannel
    {
        private readonly string m_module;

        public HostChannel(string module) { m_module = module; }

        public byte[] Send(string name, byte[] arguments)
        {
            Console.WriteLine($"{m_module} -> host: {name} ({arguments.Length} bytes of arguments)");
            var reply = new MemoryStream();
            var writer = new BinaryWriter(reply);
            switch (name)
            {
                case "OpenvideoDialog": writer.Write(true); break;
                case "Query": writer._WriteString(string.Empty); break;
                case "GetAuthCredentials": writer.Write(false); writer._WriteString(string.Empty); writer._WriteString(string.Empty); break;
            }
            return reply.ToArray();
        }
    }

    [STAThread]
    static void Main()
    {
        Open("PopupTol", () => Autodesk.Inventor.InvPopupTol.ModuleInterface.Initialize(),
            "Create", w => w._WriteString("https://products.example/tolerance-analysis/overview"), null);
        Open("PromptPage", () => Autodesk.InvPrompter.ModuleInterface.Initialize(),
            "ParsePrompt", w => w._WriteString("<p>Pick a face, then <a href=\"https://help.example/faces\">read more</a>.</p>"), r => r._ReadString());
        Open("InvWebBrowser", () => Autodesk.Inventor.WebBrowserBridge.ModuleInterface.Initialize(),
            "GetKeys", w => { }, r => r._ReadString());
    }

    private static void Open(string module, Func<bool> initialize, string message, Action<BinaryWriter> writeArguments, Func<BinaryReader, string> readReply)
    {
        try
        {
            Console.WriteLine($"{module}: Initialize -> {initialize()}");
            var input = CommTermFactory.Find(module).Create(new HostChannel(module));
            var arguments = new MemoryStream();
            writeArguments(new BinaryWriter(arguments));
            var reply = new BinaryReader(new MemoryStream(input.Send(message, arguments.ToArray())));
            Console.WriteLine($"host -> {module}: {message}, reply: {(readReply == null ? "(none)" : readReply(reply))}");
        }
        catch (Exception e)
        {
            Console.WriteLine($"{module}: stopped: {e.GetType().Name}: {e.Message}");
        }
    }
}
