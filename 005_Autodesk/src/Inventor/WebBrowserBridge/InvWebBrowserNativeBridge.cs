/*
 * Runs the out-of-process side of a message channel that drives the web browser controls. The host
 * calls handler methods marked MessageHandlerEx; they set up or shut down the browser environment
 * or act on a control looked up by key in the static WebBrowsers registry, and some write a reply
 * into the supplied BinaryWriter. The public call-in methods go the other way: they send browser
 * events and requests to the host through _SendMessage, and Query and GetAuthCredentials read the
 * host's reply. Factory creates one bridge instance and stores it in Term. WebBrowsers' event
 * handlers reach the host through Term, so it must be set before any browser raises events.
 */
using System.IO;
using Autodesk.Inventor.IPC;

namespace Autodesk.Inventor.WebBrowserBridge
{
    internal class InvWebBrowserNativeBridge : Autodesk.Inventor.IPC.CommTermEx
    {
        /// <summary>
        /// Set only by Factory.Create on its first call and never replaced afterwards; stays null
        /// until then.
        /// </summary>
        internal static InvWebBrowserNativeBridge Term { get; set; }

        public InvWebBrowserNativeBridge(Autodesk.Inventor.IPC.IMessageChannel outputTransfer)
            : base(outputTransfer)
        {
            Register();
        }

        [IPC.MessageHandlerEx]
        private void InitializeEnvironment(int logSeverity, string cacheDir, string resourcesDir, string localesDir, string locale, int remoteDebuggingPort, string commandLineArguments)
        {
            // The integer from the host is cast straight to the LogSeverity enum, so both sides
            // must use the same numeric values.
            WebBrowser.InvWebBrowserUserControl.Environment.LogSeverity = (WebBrowser.LogSeverity)logSeverity;
            WebBrowser.InvWebBrowserUserControl.Environment.CachePath = cacheDir;
            WebBrowser.InvWebBrowserUserControl.Environment.ResourcesDirPath = resourcesDir;
            WebBrowser.InvWebBrowserUserControl.Environment.LocalesDirPath = localesDir;
            WebBrowser.InvWebBrowserUserControl.Environment.Locale = locale;
            WebBrowser.InvWebBrowserUserControl.Environment.RemoteDebuggingPort = remoteDebuggingPort;
            WebBrowser.InvWebBrowserUserControl.Environment.CommandLineArguments = commandLineArguments;
            // Initialize runs last, after every setting above has been assigned.
            WebBrowser.InvWebBrowserUserControl.Environment.Initialize();
        }

        [IPC.MessageHandlerEx]
        private void ShutdownEnvironment()
        {
            // Unregisters and cleans up every registered control before the environment itself is
            // shut down.
            WebBrowsers.Clear();
            WebBrowser.InvWebBrowserUserControl.Environment.Shutdown();
        }

        [IPC.MessageHandlerEx]
        private void CreateBrowser(string key)
        {
            WebBrowsers.CreateBrowser(key);
        }

        [IPC.MessageHandlerEx]
        private void SetParentWindow(string key, ulong hParentWindow)
        {
            WebBrowsers.SetParentWindow(key, hParentWindow);
        }

        [IPC.MessageHandlerEx]
        private void DisposeBrowser(string key)
        {
            WebBrowsers.DisposeBrowser(key);
        }

        [IPC.MessageHandlerEx]
        private void CreatePopup(BinaryWriter output)
        {
            // Replies with the new popup's key, or an empty string if no free key was found or
            // registration failed.
            output._Write(WebBrowsers.CreatePopup(WebBrowser.InvWebBrowserUserControl.eWebBrowserImplementation.eCefSharpWinForms));
        }

        [IPC.MessageHandlerEx]
        private void ExecuteJavaScriptAsync(string key, string javaScriptFunction, string json, BinaryWriter output)
        {
            var browser = WebBrowsers.Get(key);
            if (browser == null)
            {
                // An unknown key still gets a reply: a single false, so the host always reads
                // exactly one boolean.
                output.Write(false);
                return;
            }

            output.Write(browser.ExecuteJavaScriptAsync(javaScriptFunction, json));
        }

        [IPC.MessageHandlerEx]
        private void IsKeyRegistered(string key, BinaryWriter output)
        {
            var registered = WebBrowsers.IsKeyRegistered(key);
            output.Write(registered);

        }

        [IPC.MessageHandlerEx]
        private void GetKeys(BinaryWriter output)
        {
            // Keys are joined by single spaces, so keys "1" and "3" reply "1 3"; an empty registry
            // replies with an empty string.
            output._WriteString(string.Join(" ", WebBrowsers.Keys));
        }

        [IPC.MessageHandlerEx]
        private void Resize(string key, uint width, uint height)
        {
            var browser = WebBrowsers.Get(key);
            if (browser == null)
            {
                // An unknown key is ignored and nothing is written back.
                return;
            }

            // The host sends the size in GDI units; it is converted to WPF units before it is
            // applied to the control.
            var size = IPC.Utility.InterOper.GDISizeToWPFSize(width, height);
            browser.Width = size.Width;
            browser.Height = size.Height;
        }

        [IPC.MessageHandlerEx]
        private void Load(string key, string url)
        {
            var browser = WebBrowsers.Get(key);
            // The null-conditional call makes an unknown key a no-op here and in the navigation
            // handlers below.
            browser?.Load(url);
        }

        [IPC.MessageHandlerEx]
        private void ShowDevTools(string key)
        {
            var browser = WebBrowsers.Get(key);
            browser?.ShowDevTools();
        }

        [IPC.MessageHandlerEx]
        private void Back(string key)
        {
            var browser = WebBrowsers.Get(key);
            browser?.GoBack();
        }

        [IPC.MessageHandlerEx]
        private void Forward(string key)
        {
            var browser = WebBrowsers.Get(key);
            browser?.GoForward();
        }

        [IPC.MessageHandlerEx]
        private void Reload(string key)
        {
            var browser = WebBrowsers.Get(key);
            browser?.Reload(false);
        }

        [IPC.MessageHandlerEx]
        private void Stop(string key)
        {
            var browser = WebBrowsers.Get(key);
            browser?.StopLoad();
        }

        [IPC.MessageHandlerEx]
        private void EnableJavaScriptConsole(string key)
        {
            WebBrowsers.EnableJavaScriptConsole(key);
        }

        [IPC.MessageHandlerEx]
        private void DisableJavaScriptConsole(string key)
        {
            WebBrowsers.DisableJavaScriptConsole(key);
        }

        #region Call-ins

        public void Command(string key, string commandName, string json)
        {
            // The message name comes from nameof, so renaming a call-in method changes the name
            // the host receives.
            _SendMessage(nameof(Command), key, commandName, json);
        }

        public string Query(string key, string queryName, string json)
        {
            // The host's reply must start with a string, which is returned as the query result.
            return _SendMessage(nameof(Query), key, queryName, json)._ReadString();
        }

        public void TitleChanged(string key, string title)
        {
            _SendMessage(nameof(TitleChanged), key, title);
        }

        public void AddressChanged(string key, string url)
        {
            _SendMessage(nameof(AddressChanged), key, url);
        }

        public void FrameLoadStarted(string key)
        {
            _SendMessage(nameof(FrameLoadStarted), key);
        }

        public void FrameLoadEnded(string key)
        {
            _SendMessage(nameof(FrameLoadEnded), key);
        }

        public void NavigationStateChanged(string key, bool canGoBack, bool canGoForward)
        {
            _SendMessage(nameof(NavigationStateChanged), key, canGoBack, canGoForward);
        }

        public void JavaScriptConsoleMessage(string key, int level, string levelDesc, string message, string source, int line)
        {
            _SendMessage(nameof(JavaScriptConsoleMessage), key, level, levelDesc, message, source, line);
        }

        public AuthCredentials GetAuthCredentials(string key, string host, string realm, int port, bool isProxy)
        {
            // The reply is read in a fixed order: a boolean, then the user, then the password. The
            // host must write the fields in that same order.
            var reply = _SendMessage(nameof(GetAuthCredentials), key, host, realm, port, isProxy);
            return new AuthCredentials
            {
                Ok       = reply.ReadBoolean(),
                User     = reply._ReadString(),
                Password = reply._ReadString()
            };
        }

        #endregion

        public class AuthCredentials
        {
            public bool Ok { get; set; }
            public string User { get; set; }
            public string Password { get; set; }
        }

        /// <summary>
        /// Registered under the name "InvWebBrowser" through the base constructor.
        /// </summary>
        internal class Factory : IPC.CommTermFactory
        {
            public Factory()
                : base("InvWebBrowser")
            {
                Register();
            }

            public override IPC.IMessageChannel Create(IPC.IMessageChannel outputTransfer)
            {
                // Only the first call builds the bridge with its output channel; later calls
                // return the same bridge's input channel and ignore the outputTransfer passed in.
                if (Term == null)
                {
                    Term = new InvWebBrowserNativeBridge(outputTransfer);
                }
                return Term.InputMessageTransfer;
            }
        }
    }

    public static class ModuleInterface
    {
        public static bool Initialize()
        {
            // The Factory is not stored here; its constructor calls Register. The method always
            // returns true.
            new InvWebBrowserNativeBridge.Factory();
            return true;
        }
    }
}
