using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;

namespace Autodesk.Inventor.WebBrowserBridge
{
    /// <summary>
    /// Utility class for managing web browser controls in unmanaged context. Bridge that allows
    /// creation and destruction of the web browser controls from the host process.
    /// </summary>
    public class WebBrowsers
    {
        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;
        private const int WS_CLIPSIBLINGS = 0x04000000;

        /// <summary>
        /// A static registry shared by the whole process, keyed by a host-chosen string. Every
        /// method here touches it without a lock, so all calls have to come from one thread.
        /// </summary>
        private static readonly Dictionary<string, WebBrowser.InvWebBrowserUserControl> m_browsers = new Dictionary<string, WebBrowser.InvWebBrowserUserControl>();

        /// <summary>
        /// The first candidate for a popup key; CreatePopup never changes it, so every popup search
        /// starts again at 1.
        /// </summary>
        private static ulong nextKey = 1;

        /// <summary>
        /// Performs the required steps for expected registration of the web browser control
        /// with the bridge interface.
        /// </summary>
        /// <param name="key">the unique name identifier for the control instance.</param>
        /// <param name="browser">the web browser control.</param>
        /// <returns>true if registered.</returns>
        private static bool DoRegistration(string key, WebBrowser.InvWebBrowserUserControl browser)
        {
            // Each browser gets its own handler object, which records the key it reports events
            // under.
            browser.RegisterAllEventHandlers(new BrowserEventsHandler(key));

            // Auto-unregister when the control is unloaded.
            browser.Unloaded += (object sender, RoutedEventArgs e) => { Unregister(browser); };

            // Nothing else is done if registration fails, so callers must check the key and the
            // control before calling this.
            m_browsers[key] = browser;
            return true;
        }

        #region Interface for out-of-process Inventor IPC bridge out-of-proc communication

        /// <summary>
        /// All registered control instance keys.
        /// </summary>
        public static IEnumerable<string> Keys
        {
            get { return m_browsers.Keys; }
        }

        /// <summary>
        /// Provides access to registered browser control given the key ID.
        /// </summary>
        /// <param name="key">the browser ID string used as key.</param>
        /// <returns>WPF WebBrowser control window if key is registered, otherwise null.</returns>
        public static WebBrowser.InvWebBrowserUserControl Get(string key)
        {
            WebBrowser.InvWebBrowserUserControl browser;
            m_browsers.TryGetValue(key, out browser);
            return browser;
        }

        /// <summary>
        /// Returns true if the key is already used by the control.
        /// </summary>
        /// <param name="key">the key to be checked.</param>
        /// <returns>true if the key is registered.</returns>
        public static bool IsKeyRegistered(string key)
        {
            return m_browsers.ContainsKey(key);
        }

        /// <summary>
        /// Returns true if the control is already registered.
        /// </summary>
        /// <param name="browser">the control to be checked.</param>
        /// <returns>true if the control is registered.</returns>
        public static bool IsBrowserRegistered(WebBrowser.InvWebBrowserUserControl browser)
        {
            return m_browsers.ContainsValue(browser);
        }

        /// <summary>
        /// Registers the browser control with the given key as an event participant.
        /// </summary>
        /// <param name="key">the browser instance key.</param>
        /// <param name="browser">the web browser control to be registered.</param>
        /// <returns>True if the browser has just been newly registered.</returns>
        public static bool Register(string key, WebBrowser.InvWebBrowserUserControl browser)
        {
            if (browser == null)
            {
                return false;
            }

            // Already registered with the key
            if (IsKeyRegistered(key))
            {
                return false;
            }

            // Already registered with a DIFFERENT key.
            if (IsBrowserRegistered(browser))
            {
                return false;
            }

            return DoRegistration(key, browser);
        }

        /// <summary>
        /// Unregisters a browser with the given key (if registered). It doesn't attempt
        /// to dispose the browser or destroy the window, control but returns the unregistered
        /// object to the caller. Returned object may be null if there's no match.
        /// </summary>
        /// <param name="key">The key that uniquely identifies the browser instance.</param>
        /// <returns>InvWebBrowserUserControl or null.</returns>
        public static WebBrowser.InvWebBrowserUserControl Unregister(string key)
        {
            var browser = Get(key);
            if (browser != null)
            {
                m_browsers.Remove(key);
            }
            return browser;
        }

        /// <summary>
        /// Removes all browser controls from the registry, cleaning up every registered
        /// control before.
        /// </summary>
        public static void Clear()
        {
            // The keys are copied first because Unregister removes entries from the dictionary
            // during the loop.
            foreach (var key in new List<string>(Keys))
            {
                Unregister(key)?.Cleanup();
            }
            m_browsers.Clear();
        }

        /// <summary>
        /// Unregisters the given browser control instance by looking up the key it is registered with.
        /// </summary>
        /// <param name="browser">The browser control to be deregistered.</param>
        /// <returns>Same browser if deregistered, otherwise null.</returns>
        public static WebBrowser.InvWebBrowserUserControl Unregister(WebBrowser.InvWebBrowserUserControl browser)
        {
            if (browser == null)
            {
                return null;
            }

            // A reverse lookup by value, which is O(n). When nothing matches, the default pair has
            // a null Value, which is what the null check below relies on.
            var kv = m_browsers.FirstOrDefault(e => e.Value == browser);
            browser = kv.Value;
            if (browser != null)
            {
                m_browsers.Remove(kv.Key);
            }
            return browser;
        }
        #endregion

        #region Internal methods accessible from the IPC bridge
        /// <summary>
        /// Forwards browser events to the host under one key. It keeps the last title, address and
        /// back/forward state so that only real changes cross the process boundary.
        /// </summary>
        private class BrowserEventsHandler :
            WebBrowser.IWebBrowserJavaScriptCallEvents,
            WebBrowser.IWebBrowserEvents,
            WebBrowser.IWebBrowserTextEvents,
            WebBrowser.IWebBrowserFrameEvents,
            WebBrowser.IWebBrowserLoadingEvents,
            WebBrowser.IWebBrowserRequestEvents
        {
            private string m_key;
            private string m_title;
            private string m_address;
            private bool m_canGoBack;
            private bool m_canGoForward;

            public BrowserEventsHandler(string key)
            {
                m_key = key;
            }

            /// <summary>
            /// When any command resulting from JavaScript UI control action occurs inside the web page.
            /// Called from the unmanaged hosting code.
            /// </summary>
            /// <param name="name">Name of the command.</param>
            /// <param name="jsonParameters">Optional parameters serialized into a JSON string.</param>
            public void OnCommandCall(string name, string jsonParameters)
            {
                InvWebBrowserNativeBridge.Term.Command(m_key, name, jsonParameters);
            }

            /// <summary>
            /// When any query containing additional information from JavaScript occurs inside the web page.
            /// Called from the unmanaged hosting code.
            /// </summary>
            /// <param name="name">Name of the query.</param>
            /// <param name="jsonParameters">Optional parameters serialized into a JSON string.</param>
            /// <returns></returns>
            public string OnQueryCall(string name, string jsonParameters)
            {
                return InvWebBrowserNativeBridge.Term.Query(m_key, name, jsonParameters);
            }

            /// <summary>
            /// Called from the control whenever title changes.
            /// </summary>
            /// <param name="newTitle">New title string</param>
            public void OnBrowserTitleChanged(string newTitle)
            {
                if (newTitle != m_title)
                {
                    m_title = newTitle;
                    InvWebBrowserNativeBridge.Term.TitleChanged(m_key, newTitle);
                }
            }

            /// <summary>
            /// Used as callback, transmits updates of the address of the page on which the control is located.
            /// </summary>
            /// <param name="newAddress">New URL.</param>
            public void OnBrowserAddressChanged(string newAddress)
            {
                if (newAddress != m_address)
                {
                    m_address = newAddress;
                    InvWebBrowserNativeBridge.Term.AddressChanged(m_key, newAddress);
                }
            }

            /// <summary>
            /// Notify about loading state changes.
            /// </summary>
            /// <param name="browser">the web browser control.</param>
            /// <param name="canGoBack">indicates if navigation back is possible.</param>
            /// <param name="canGoForward">indicates if navigation forward is possible.</param>
            /// <param name="isLoading">indicate if content loading started (next change of the state is false),
            /// or ended (next change of the state is true).</param>
            public void OnLoadingStateChanged(WebBrowser.IWebBrowser browser, bool canGoBack, bool canGoForward, bool isLoading)
            {
                // Only changes to the back/forward state are sent; changes to isLoading alone are
                // not reported to the host.
                if (canGoBack != m_canGoBack || canGoForward != m_canGoForward)
                {
                    m_canGoBack = canGoBack;
                    m_canGoForward = canGoForward;
                    InvWebBrowserNativeBridge.Term.NavigationStateChanged(m_key, canGoBack, canGoForward);
                }
            }

            /// <summary>
            /// Notify that frame load started. Sends out notification in case of the main frame.
            /// </summary>
            /// <param name="browser">the web browser control.</param>
            /// <param name="frame">the frame object.</param>
            /// <param name="transition">the load source.</param>
            public void OnFrameLoadStart(WebBrowser.IWebBrowser browser, WebBrowser.IFrame frame, WebBrowser.IFrameLoadTransition transition)
            {
                // Subframe loads are ignored, so the host sees one start and one end for each
                // main-frame navigation.
                if (frame.IsMain)
                {
                    InvWebBrowserNativeBridge.Term.FrameLoadStarted(m_key);
                }
            }

            /// <summary>
            /// Notify that frame load ended. Sends out notification in case of the main frame.
            /// </summary>
            /// <param name="browser">the web browser control.</param>
            /// <param name="frame">the frame object.</param>
            /// <param name="httpStatusCode">the http result code from the load.</param>
            public void OnFrameLoadEnd(WebBrowser.IWebBrowser browser, WebBrowser.IFrame frame, int httpStatusCode)
            {
                if (frame.IsMain)
                {
                    InvWebBrowserNativeBridge.Term.FrameLoadEnded(m_key);
                }
            }

            /// <summary>
            /// Indicates that a content load error has occurred.
            /// </summary>
            /// <param name="browser">the web browser control.</param>
            /// <param name="frame">the frame with the error.</param>
            /// <param name="errorCode">the error code.</param>
            /// <param name="errorText">the error message.</param>
            /// <param name="failedUrl">the URL that failed to load.</param>
            public void OnLoadError(WebBrowser.IWebBrowser browser, WebBrowser.IFrame frame, string errorCode, string errorText, string failedUrl)
            {
            }

            /// <summary>
            /// Used as callback for updating the status of the embedding window.
            /// </summary>
            /// <param name="newStatus">the new status message from the control</param>
            public void OnWindowStatusChanged(string newStatus)
            {
            }

            /// <summary>
            /// Performs unmanaged hosting callback to provide user name and password for the server/proxy authentication request.
            /// </summary>
            /// <param name="browser">the web browser control.</param>
            /// <param name="frame">the frame with the request.</param>
            /// <param name="isProxy">flag set if the request is for proxy, otherwise it is sent to server.</param>
            /// <param name="host">the host name for which we are getting a request.</param>
            /// <param name="port">the port on the host for which we are getting a request.</param>
            /// <param name="realm">the realm for which we are getting a request.</param>
            /// <param name="scheme">the authentication scheme for which we are getting a request.</param>
            /// <param name="callback">the continuation callback.</param>
            /// <returns>true to continue with the request after call is made.</returns>
            public bool GetAuthCredentials(WebBrowser.IWebBrowser browser, WebBrowser.IFrame frame, bool isProxy, string host, int port, string realm, string scheme, WebBrowser.IAuthCallback callback)
            {
                // The reply from the host is synchronous; the callback always gets either Continue
                // or Cancel, and the return value follows the OK flag.
                var auth = InvWebBrowserNativeBridge.Term.GetAuthCredentials(m_key, host, realm, port, isProxy);
                if (auth.Ok)
                {
                    callback.Continue(auth.User, auth.Password);
                }
                else
                {
                    callback.Cancel();
                }
                return auth.Ok;
            }
        }

        /// <summary>
        /// Nested handler class for redirecting JavaScript console messages to the host UI.
        /// </summary>
        private class JavaScriptConsoleHandler : WebBrowser.IWebBrowserJavaScriptConsoleMessageEvents
        {
            private string m_key;

            public JavaScriptConsoleHandler(string key)
            {
                m_key = key;
            }

            /// <summary>
            /// Immediately sends the messaes out to the host IPC interface in the current thread
            /// hoping that the host will post some UI handling as expected.
            /// </summary>
            /// <param name="level">the detail level of the message</param>
            /// <param name="message">the actual message.</param>
            /// <param name="source">position in the JavaScript where the message came from.</param>
            /// <param name="line">optional source code line number</param>
            public void OnJavaScriptConsoleMessage(WebBrowser.LogSeverity level, string message, string source, int line)
            {
                // Both the numeric level and its enum name are sent, so the host does not have to
                // know the enum.
                InvWebBrowserNativeBridge.Term.JavaScriptConsoleMessage(m_key, (int)level, level.ToString(), message, source, line);
            }
        }

        /// <summary>
        /// Performs complete initialization steps to create a new web browser control instance, register it and
        /// attach key value to it.
        /// </summary>
        /// <param name="key">The instance unique key.</param>
        public static void CreateBrowser(string key)
        {
            // We expect valid key parameter
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            // Make sure we do not already have the key before proceeding with allocating
            // new windows and control instances.
            if (IsKeyRegistered(key))
            {
                return;
            }

            var browser = new WebBrowser.InvWebBrowserUserControl();
            // Registration runs before initialization, so a control that fails to register is
            // disposed before any browser work is started.
            if (!Register(key, browser))
            {
                // The exact reason for failed registration is not immediately known,
                // because the instance has just been created above and probably there's
                // nothing wrong with it so the target key is the most probable cause.
                browser?.Dispose();
                return;
            }

            string legacyJsHostObject = "Zalrimex_neutronJavaScriptObject";
            browser.InitializeLegacySingleSite(legacyJsHostObject, null, false);
        }

        /// <summary>
        /// Associates a browser control with the X-process parent window, which allows the child (this)
        /// process window to be displayed as a part of the overall user experience.
        /// </summary>
        /// <param name="key">The unique ID for the control instance in the host process.</param>
        /// <param name="hParentWindow">The parent window handle, or 0 to detach the control.</param>
        public static void SetParentWindow(string key, UInt64 hParentWindow)
        {
            var browser = Get(key);
            if (browser == null)
            {
                return;
            }

            // A handle of 0 removes the current HwndSource and detaches the control.
            if (hParentWindow == 0)
            {
                browser.HwndSource = null;
                return;
            }

            // The control is hosted as a visible child of the host window; WS_CLIPSIBLINGS stops
            // it from painting over sibling windows.
            var parameters = new HwndSourceParameters("WebBrowser")
            {
                ParentWindow = (IntPtr)hParentWindow,
                WindowStyle = WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS
            };

            browser.HwndSource = new HwndSource(parameters);
        }

        /// <summary>
        /// Disposes a specified web browser control instance. Should be used for deallocating
        /// resources explicitly regardless of whether host is shutting down or not.
        /// </summary>
        /// <param name="key">The browser key ID to be disposed.</param>
        public static void DisposeBrowser(string key)
        {
            Unregister(key)?.Dispose();
        }

        /// <summary>
        /// Creates a new web browser control instance with a newly allocated unique string ID aka key,
        /// registers it and shows it in its own window.
        /// </summary>
        /// <param name="which">The web browser implementation to be used by the control.</param>
        /// <returns>The key of the new control, or empty string on failure.</returns>
        public static string CreatePopup(WebBrowser.InvWebBrowserUserControl.eWebBrowserImplementation which = WebBrowser.InvWebBrowserUserControl.eWebBrowserImplementation.eCefSharpWinForms)
        {
            var id = nextKey;
            // Tries at most 100 consecutive numbers starting at nextKey; for example, if keys 1 to
            // 3 are taken, the new popup gets "4".
            for (int i = 0; i < 100; ++i)
            {
                string key = id.ToString();
                if (!IsKeyRegistered(key))
                {
                    // Create a control instance and register it with the key.
                    var browser = new WebBrowser.InvWebBrowserUserControl()
                    {
                        WebBrowserImplementation = which
                    };
                    if (!Register(key, browser))
                    {
                        browser.Dispose();
                        // Fail with empty string to indicate failure.
                        return string.Empty;
                    }

                    // Create the window hosting the control.
                    var window = new Window() { Title = $"WebBrowser for key=\"{key}\"", Content = browser };

                    // The control is placed in its window before Initialize, and the window is
                    // shown only after the host object has been registered.
                    browser.Initialize();

                    browser.RegisterDynamicHostObject("hostObject", null);
                    window.Show();

                    return key;
                }
                ++id;
            }
            // Can not create unique key value at the moment.
            return string.Empty;
        }

        /// <summary>
        /// Enables JavaScript console handler with the given instance key.
        /// </summary>
        /// <param name="key">Browser control instance key</param>
        public static void EnableJavaScriptConsole(string key)
        {
            var browser = Get(key);
            browser?.RegisterConsoleHandler(new JavaScriptConsoleHandler(key));
        }

        /// <summary>
        /// Disables JavaScript console handler with the given instance key.
        /// </summary>
        /// <param name="key">Browser control instance key</param>
        public static void DisableJavaScriptConsole(string key)
        {
            var browser = Get(key);
            // Passing null replaces the registered console handler, so console messages for this
            // key stop going to the host.
            browser?.RegisterConsoleHandler(null);
        }

        #endregion

    }
}
