/*
 * Exercises two web browser modules without WPF: the native bridge's calls out to the host, and
 * the frame and transition wrappers over CEF types. The bridge tests plug a recording host into
 * the module's comm term and prepare the bytes it will answer with. They then check the name and
 * argument bytes of the single message each call sends, and how the reply is read back. The frame
 * tests feed hand-built CEF frames and transition flags to the wrappers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Inventor.IPC;
using Autodesk.Inventor.WebBrowser;
using Autodesk.Inventor.WebBrowserBridge;
using Xunit;
using Cef = CefSharp;

// Parts 004_Autodesk and 005_Autodesk: only what loads without WPF. FlowParser and
// InvWebBrowserUserControl.Environment hold or sit in WPF types and can't load under Mono.

/// <summary>The bridge's call-ins reach the host through the channel the host opened.</summary>
public class WebBrowserBridgeTests
{
    /// <summary>The host's end: records each message and answers with the prepared reply.</summary>
    private class Host : IMessageChannel
    {
        /// <summary>
        /// Each message is kept with a reader over its argument bytes, so a test reads them back in
        /// the order the bridge wrote them.
        /// </summary>
        public readonly List<(string Name, BinaryReader Arguments)> Received = new List<(string, BinaryReader)>();
        /// <summary>
        /// Empty until OpenBridge sets it; every Send answers with these same bytes.
        /// </summary>
        public byte[] Reply = new byte[0];

        public byte[] Send(string name, byte[] arguments)
        {
            Received.Add((name, new BinaryReader(new MemoryStream(arguments))));
            return Reply;
        }
    }

    // The bridge keeps the output channel of the first Create, so all tests share one host.
    private static readonly Host s_host = new Host();

    private static InvWebBrowserNativeBridge OpenBridge(Action<BinaryWriter> writeReply)
    {
        Assert.True(ModuleInterface.Initialize());
        Assert.NotNull(CommTermFactory.Find("InvWebBrowser").Create(s_host));
        var reply = new MemoryStream();
        writeReply(new BinaryWriter(reply));
        // Clearing after Create drops any message sent while opening, so Single sees only the call
        // under test.
        s_host.Received.Clear();
        // The reply is fixed before the call, because the bridge reads its answer from Send's
        // return value.
        s_host.Reply = reply.ToArray();
        return InvWebBrowserNativeBridge.Term;
    }

    private static BinaryReader Single(string name)
    {
        // Assert.Single fails if the call sent no message or more than one.
        var message = Assert.Single(s_host.Received);
        Assert.Equal(name, message.Name);
        return message.Arguments;
    }

    [Fact]
    public void CommandSendsKeyNameAndJson()
    {
        // Command needs no answer, so the writer is left empty.
        OpenBridge(w => { }).Command("panel", "save", "{\"a\":1}");

        var args = Single("Command");
        Assert.Equal(new[] { "panel", "save", "{\"a\":1}" }, new[] { args._ReadString(), args._ReadString(), args._ReadString() });
    }

    [Fact]
    public void QuerySendsKeyAndReturnsTheHostsAnswer()
    {
        var answer = OpenBridge(w => w._WriteString("{\"units\":\"mm\"}")).Query("panel", "settings", "{}");

        Assert.Equal("{\"units\":\"mm\"}", answer);
        var args = Single("Query");
        Assert.Equal(new[] { "panel", "settings", "{}" }, new[] { args._ReadString(), args._ReadString(), args._ReadString() });
    }

    [Fact]
    public void GetAuthCredentialsReadsOkUserPasswordInOrder()
    {
        // The reply is written in the order the bridge reads it: the ok flag, then the user, then
        // the password.
        var auth = OpenBridge(w => { w.Write(true); w._WriteString("ann"); w._WriteString("secret"); })
            .GetAuthCredentials("panel", "proxy.local", "office", 8080, true);

        Assert.True(auth.Ok);
        Assert.Equal("ann", auth.User);
        Assert.Equal("secret", auth.Password);
        var args = Single("GetAuthCredentials");
        Assert.Equal("panel", args._ReadString());
        Assert.Equal("proxy.local", args._ReadString());
        Assert.Equal("office", args._ReadString());
        // The port travels as a 32-bit integer, followed by the boolean.
        Assert.Equal(8080, args.ReadInt32());
        Assert.True(args.ReadBoolean());
    }
}

/// <summary>The browser's frames and frame loads as the event handlers see them.</summary>
public class WebBrowserFrameTests
{
    private class CefFrame : Cef.IFrame
    {
        public bool IsDisposed { get; set; }
        public bool IsValid { get; set; }
        public bool IsMain => true;
        public string Name => "side";
        public long Identifier => 7;
        public bool IsFocused => true;
        public Cef.IFrame Parent => this;
        public string Url => "https://example.test/";
        public string Loaded;
        public void LoadUrl(string url) => Loaded = url;
    }

    private class Control : IWebBrowser
    {
        public bool IsDisposed => false;
    }

    /// <summary>
    /// Each row drops the highest source flag of the row before it. Reload wins over FormSubmit,
    /// which wins over ManualSubFrame, then AutoSubFrame, then Explicit. With none of these, as in
    /// ForwardBack with ServerRedirect, the source is LinkClicked, and Blocked beside Explicit does
    /// not change the result.
    /// </summary>
    [Theory]
    [InlineData(Cef.TransitionType.Reload | Cef.TransitionType.FormSubmit | Cef.TransitionType.ManualSubFrame | Cef.TransitionType.AutoSubFrame | Cef.TransitionType.Explicit, FrameLoadSource.Reload)]
    [InlineData(Cef.TransitionType.FormSubmit | Cef.TransitionType.ManualSubFrame | Cef.TransitionType.AutoSubFrame | Cef.TransitionType.Explicit, FrameLoadSource.FormSubmit)]
    [InlineData(Cef.TransitionType.ManualSubFrame | Cef.TransitionType.AutoSubFrame | Cef.TransitionType.Explicit, FrameLoadSource.ManualSubFrame)]
    [InlineData(Cef.TransitionType.AutoSubFrame | Cef.TransitionType.Explicit, FrameLoadSource.AutoSubFrame)]
    [InlineData(Cef.TransitionType.Explicit | Cef.TransitionType.Blocked, FrameLoadSource.Explicit)]
    [InlineData(Cef.TransitionType.ForwardBack | Cef.TransitionType.ServerRedirect, FrameLoadSource.LinkClicked)]
    public void TransitionSourceFollowsThePriorityOfSources(Cef.TransitionType type, FrameLoadSource source)
    {
        Assert.Equal(source, new FrameLoadTransition(type).Source);
    }

    [Fact]
    public void TransitionFlagsAreEachTheirOwnBit()
    {
        // Between them, first and u set the six qualifier flags, each flag in exactly one of the
        // two, so a property that read a neighbouring bit would fail one of the rows.
        var first = Cef.TransitionType.Reload | Cef.TransitionType.Blocked | Cef.TransitionType.ChainStart | Cef.TransitionType.ClientRedirect;
        var t = new FrameLoadTransition(first);
        var u = new FrameLoadTransition(Cef.TransitionType.ForwardBack | Cef.TransitionType.ChainEnd | Cef.TransitionType.ServerRedirect);

        Assert.Equal(new[] { true, false, true, false, true, false }, new[] { t.Blocked, t.ForwardBack, t.ChainStart, t.ChainEnd, t.ClientRedirect, t.ServerRedirect });
        Assert.Equal(new[] { false, true, false, true, false, true }, new[] { u.Blocked, u.ForwardBack, u.ChainStart, u.ChainEnd, u.ClientRedirect, u.ServerRedirect });
        // Raw keeps the whole value as an int, source bits included.
        Assert.Equal((int)first, t.Raw);
    }

    [Theory]
    [InlineData(false, false, false)] // no CEF frame at all
    [InlineData(true, true, true)]    // disposed
    [InlineData(true, false, false)]  // invalid before its dispose notification
    public void UnusableFrameAnswersEmptyAndLoadsNothing(bool hasCefFrame, bool disposed, bool valid)
    {
        var cef = new CefFrame { IsDisposed = disposed, IsValid = valid };
        var frame = hasCefFrame ? new Frame(new Control(), cef) : new Frame();

        // IsDisposed is true with no CEF frame or a disposed one, but a frame that is only invalid
        // still reports not disposed, while answering empty like the others.
        Assert.Equal(!hasCefFrame || disposed, frame.IsDisposed);
        Assert.False(frame.IsMain || frame.IsFocused);
        Assert.Equal(string.Empty, frame.Name);
        Assert.Equal(-1, frame.Identifier);
        Assert.Null(frame.Parent);
        Assert.Equal(string.Empty, frame.Url);
        frame.LoadUrl("https://example.test/next");
        Assert.Null(cef.Loaded);
    }

    [Fact]
    public void UsableFramePassesThrough()
    {
        var cef = new CefFrame { IsValid = true };
        // Valid and not disposed is the one case where the wrapper forwards every property and the
        // load.
        var frame = new Frame(new Control(), cef);

        Assert.True(frame.IsMain && frame.IsFocused);
        Assert.Equal(("side", 7L, "https://example.test/"), (frame.Name, frame.Identifier, frame.Url));
        Assert.NotNull(frame.Parent);
        frame.LoadUrl("https://example.test/next");
        Assert.Equal("https://example.test/next", cef.Loaded);
    }
}
