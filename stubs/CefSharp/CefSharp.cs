// Plain stand-in of the embedded browser (CefSharp), which is not served here: only the types and
// members that 005_Autodesk calls. It renders nothing; ChromiumWebBrowser keeps the address it is
// asked to load, reports itself initialized once its window exists, and its browser has one main
// frame and no history.
using System;
using System.Collections.Generic;
using CefSharp.Event;

namespace CefSharp
{
    public enum LogSeverity { Default, Verbose, Info, Warning, Error, Disable = 99 }

    public enum CefErrorCode { None = 0, Aborted = -3 }

    /// <summary>How a frame load came about: a source bit and qualifier bits.</summary>
    [Flags]
    public enum TransitionType
    {
        /// <summary>
        /// The numbers differ from CefSharp's. There, the load source is a plain number in the low
        /// byte (Explicit 1, AutoSubFrame 3, FormSubmit 7, Reload 8) and only the qualifiers from
        /// Blocked on are high bits. Here every member is its own bit.
        /// </summary>
        Explicit = 1, AutoSubFrame = 2, ManualSubFrame = 4, FormSubmit = 8, Reload = 16,
        Blocked = 32, ForwardBack = 64, ChainStart = 128, ChainEnd = 256, ClientRedirect = 512, ServerRedirect = 1024
    }

    public static class CefSharpSettings
    {
        public static bool LegacyJavascriptBindingEnabled { get; set; }
    }

    public static class Cef
    {
        /// <summary>
        /// Does nothing in this stub. CefSharp's Initialize starts the browser process and returns
        /// whether it succeeded.
        /// </summary>
        public static void Initialize(WinForms.CefSettings settings) { }
        /// <summary>
        /// Does nothing here, unlike CefSharp, which shuts the browser process down.
        /// </summary>
        public static void Shutdown() { }
    }

    public interface IFrame
    {
        bool IsDisposed { get; }
        bool IsValid { get; }
        bool IsMain { get; }
        string Name { get; }
        long Identifier { get; }
        bool IsFocused { get; }
        IFrame Parent { get; }
        string Url { get; }
        void LoadUrl(string url);
    }

    public interface IBrowser
    {
        bool IsDisposed { get; }
        int Identifier { get; }
        bool IsLoading { get; }
        bool CanGoBack { get; }
        bool CanGoForward { get; }
        IFrame MainFrame { get; }
        IFrame FocusedFrame { get; }
        IFrame GetFrame(long identifier);
        IFrame GetFrame(string name);
        int GetFrameCount();
        List<long> GetFrameIdentifiers();
        List<string> GetFrameNames();
        void CloseBrowser(bool forceClose);
        void GoBack();
        void GoForward();
        void Reload(bool ignoreCache);
        void StopLoad();
    }

    public interface IAuthCallback : IDisposable
    {
        bool IsDisposed { get; }
        void Cancel();
        void Continue(string username, string password);
    }

    /// <summary>A function handed in by page script; calling it runs it in the page.</summary>
    public interface IJavascriptCallback
    {
        void ExecuteAsync(params object[] parms);
    }

    public interface IRequestHandler
    {
        bool GetAuthCredentials(IWebBrowser browserControl, IBrowser browser, IFrame frame, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback);
    }

    /// <summary>Objects that page script can reach by name.</summary>
    public interface IJavascriptObjectRepository
    {
        /// <summary>Raised when the page asks for a name that is not bound yet.</summary>
        event EventHandler<JavascriptBindingEventArgs> ResolveObject;
        void Register(string name, object objectToBind, bool isAsync);
        void UnRegister(string name);
    }

    public interface IWebBrowser
    {
        event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;
        event EventHandler<StatusMessageEventArgs> StatusMessage;
        event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        event EventHandler<LoadErrorEventArgs> LoadError;
        bool IsBrowserInitialized { get; }
        bool CanExecuteJavascriptInMainFrame { get; }
        string TooltipText { get; }
        string Address { get; }
        IRequestHandler RequestHandler { get; set; }
        IJavascriptObjectRepository JavascriptObjectRepository { get; }
        void Load(string url);
        void ShowDevTools();
        void ExecuteScriptAsync(string script);
        void ExecuteScriptAsync(string methodName, params object[] args);
        void RegisterJsObject(string name, object objectToBind);
        void RegisterAsyncJsObject(string name, object objectToBind);
        IBrowser GetBrowser();
    }

    public class IsBrowserInitializedChangedEventArgs : EventArgs { public bool IsBrowserInitialized { get; set; } }
    public class TitleChangedEventArgs : EventArgs { public string Title { get; set; } }
    public class AddressChangedEventArgs : EventArgs { public string Address { get; set; } }
    public class StatusMessageEventArgs : EventArgs { public string Value { get; set; } }

    public class ConsoleMessageEventArgs : EventArgs
    {
        public LogSeverity Level { get; set; }
        public string Message { get; set; }
        public string Source { get; set; }
        public int Line { get; set; }
    }

    public class FrameLoadStartEventArgs : EventArgs
    {
        public IFrame Frame { get; set; }
        public TransitionType TransitionType { get; set; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public IFrame Frame { get; set; }
        public int HttpStatusCode { get; set; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public bool CanGoBack { get; set; }
        public bool CanGoForward { get; set; }
        public bool IsLoading { get; set; }
    }

    public class LoadErrorEventArgs : EventArgs
    {
        public IFrame Frame { get; set; }
        public CefErrorCode ErrorCode { get; set; }
        public string ErrorText { get; set; }
        public string FailedUrl { get; set; }
    }
}

namespace CefSharp.Event
{
    public class JavascriptBindingEventArgs : EventArgs
    {
        public IJavascriptObjectRepository ObjectRepository { get; set; }
        public string ObjectName { get; set; }
    }
}

namespace CefSharp.Internals
{
    /// <summary>What the browser's own plumbing sees of a browser control.</summary>
    public interface IWebBrowserInternal
    {
    }
}

namespace CefSharp.Handler
{
    public class DefaultRequestHandler : IRequestHandler
    {
        /// <summary>By default no credentials are given: the request is cancelled.</summary>
        public virtual bool GetAuthCredentials(IWebBrowser browserControl, IBrowser browser, IFrame frame, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
        {
            return false;
        }
    }
}
