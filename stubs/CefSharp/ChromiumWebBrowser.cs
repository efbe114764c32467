// Plain stand-in of the embedded browser's WinForms control (see CefSharp.cs).
using System;
using System.Collections.Generic;
using CefSharp.Event;
using CefSharp.Internals;

namespace CefSharp.WinForms
{
    public class CefSettings
    {
        public LogSeverity LogSeverity { get; set; }
        public string CachePath { get; set; }
        public string ResourcesDirPath { get; set; }
        public string LocalesDirPath { get; set; }
        public string Locale { get; set; }
        public int RemoteDebuggingPort { get; set; }
        public Dictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public class ChromiumWebBrowser : System.Windows.Forms.Control, IWebBrowser, IWebBrowserInternal
    {
        private readonly Browser m_browser;

        /// <param name="requestContext">Not used by the stand-in.</param>
        public ChromiumWebBrowser(string address, object requestContext)
        {
            Address = address;
            m_browser = new Browser(this);
        }

        public event EventHandler<IsBrowserInitializedChangedEventArgs> IsBrowserInitializedChanged;
        public event EventHandler<TitleChangedEventArgs> TitleChanged;
        public event EventHandler<AddressChangedEventArgs> AddressChanged;
        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;
        public event EventHandler<StatusMessageEventArgs> StatusMessage;
        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<LoadErrorEventArgs> LoadError;

        public bool IsBrowserInitialized { get; private set; }
        public bool CanExecuteJavascriptInMainFrame => IsBrowserInitialized;
        public string TooltipText => string.Empty;
        public string Address { get; private set; }
        public IRequestHandler RequestHandler { get; set; }
        public IJavascriptObjectRepository JavascriptObjectRepository { get; } = new ObjectRepository();

        /// <summary>The browser exists once the control has its window.</summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Set at once, on the thread that creates the window. CefSharp raises
            // IsBrowserInitializedChanged later, once the browser itself has been created.
            IsBrowserInitialized = true;
            IsBrowserInitializedChanged?.Invoke(this, new IsBrowserInitializedChangedEventArgs { IsBrowserInitialized = true });
        }

        public void Load(string url)
        {
            // Only keeps the address and raises AddressChanged. Unlike CefSharp, no page loads and
            // no FrameLoadStart, FrameLoadEnd or LoadingStateChanged follows.
            Address = url;
            AddressChanged?.Invoke(this, new AddressChangedEventArgs { Address = url });
        }

        public void ShowDevTools() { }
        /// <summary>
        /// Script is not run in this stub; CefSharp runs it in the main frame.
        /// </summary>
        public void ExecuteScriptAsync(string script) { }
        public void ExecuteScriptAsync(string methodName, params object[] args) { }
        public void RegisterJsObject(string name, object objectToBind) => JavascriptObjectRepository.Register(name, objectToBind, false);
        public void RegisterAsyncJsObject(string name, object objectToBind) => JavascriptObjectRepository.Register(name, objectToBind, true);
        public IBrowser GetBrowser() => m_browser;

        private class ObjectRepository : IJavascriptObjectRepository
        {
            private readonly Dictionary<string, object> m_objects = new Dictionary<string, object>();
            public event EventHandler<JavascriptBindingEventArgs> ResolveObject;
            /// <summary>
            /// isAsync is ignored and ResolveObject is never raised here. CefSharp makes the object
            /// reachable from page script.
            /// </summary>
            public void Register(string name, object objectToBind, bool isAsync) => m_objects[name] = objectToBind;
            public void UnRegister(string name) => m_objects.Remove(name);
        }

        /// <summary>One main frame showing the control's address; no history.</summary>
        private class Browser : IBrowser, IFrame
        {
            private readonly ChromiumWebBrowser m_control;
            public Browser(ChromiumWebBrowser control) { m_control = control; }

            public bool IsDisposed { get; private set; }
            public int Identifier => 1;
            public bool IsLoading => false;
            public bool CanGoBack => false;
            public bool CanGoForward => false;
            public IFrame MainFrame => this;
            public IFrame FocusedFrame => this;
            public IFrame GetFrame(long identifier) => identifier == 1 ? this : null;
            public IFrame GetFrame(string name) => name == string.Empty ? this : null;
            public int GetFrameCount() => 1;
            public List<long> GetFrameIdentifiers() => new List<long> { 1 };
            public List<string> GetFrameNames() => new List<string> { string.Empty };
            public void CloseBrowser(bool forceClose) { IsDisposed = true; }
            public void GoBack() { }
            public void GoForward() { }
            public void Reload(bool ignoreCache) { }
            public void StopLoad() { }

            bool IFrame.IsValid => !IsDisposed;
            bool IFrame.IsMain => true;
            string IFrame.Name => string.Empty;
            long IFrame.Identifier => 1;
            bool IFrame.IsFocused => true;
            IFrame IFrame.Parent => null;
            string IFrame.Url => m_control.Address;
            void IFrame.LoadUrl(string url) => m_control.Load(url);
        }
    }
}
