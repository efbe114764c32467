namespace Autodesk.Inventor.WebBrowser
{
    /// <summary>
    /// No-Op implementation of IWebBrowserJavaScriptConsoleMessageEvents interface that serve as
    /// convenient base for those classes which implement this interface.
    /// It implements all IWebBrowserJavaScriptConsoleMessageEvents members, serving as an empty handlers.
    /// </summary>
    public class NoOpWebBrowserJavaScriptConsoleMessageHandler : IWebBrowserJavaScriptConsoleMessageEvents
    {
        /// <summary>
        /// The override of this method is expected to redirect JavaScript console messages
        /// to some form of UI.
        /// </summary>
        /// <param name="level">The detail level of the message (info, warning, etc.)</param>
        /// <param name="message">The message to display.</param>
        /// <param name="source">The position in the script where the message is coming from.</param>
        /// <param name="line">The line of the script where the message is coming from</param>
        public virtual void OnJavaScriptConsoleMessage(LogSeverity level, string message, string source, int line)
        {
        }
    }

    /// <summary>
    /// No-Op implementation of IWebBrowserTextEvents interface that serve as convenient base for
    /// those classes which implement this interface.
    /// It implements all IWebBrowserTextEvents members, serving as an empty handlers.
    /// </summary>
    public class NoOpWebBrowserTextHandler : IWebBrowserTextEvents
    {
        /// <summary>
        /// The override of this method is expected to set the title text of the window
        /// hosting the control based on the current title
        /// </summary>
        /// <param name="newTitle">the new title of the active document</param>
        public virtual void OnBrowserTitleChanged(string newTitle)
        {
        }

        /// <summary>
        /// This method is used as callback updating the address of the page on which the control is located.
        /// </summary>
        /// <param name="newAddress"></param>
        public virtual void OnBrowserAddressChanged(string newAddress)
        {
        }

        /// <summary>
        /// OnWindowStatusChanged - hook for updating the status of the embedding window.
        /// </summary>
        /// <param name="newStatus">the new status message from the control</param>
        public virtual void OnWindowStatusChanged(string newStatus)
        {
        }
    }

    /// <summary>
    /// No-Op implementation of IWebBrowserFrameEvents interface that serve as convenient base for
    /// those classes which implement this interface.
    /// It implements all IWebBrowserFrameEvents members, serving as an empty handlers.
    /// </summary>
    public class NoOpWebBrowserFrameHandler : IWebBrowserFrameEvents
    {
        /// <summary>
        /// OnFrameLoadStart - called after a navigation has been initiated when load has been started,
        /// but content is still not available.
        /// </summary>
        /// <param name="browser">the web browser control.</param>
        /// <param name="frame">the frame object.</param>
        /// <param name="transition">the load source.</param>
        public virtual void OnFrameLoadStart(IWebBrowser browser, IFrame frame, IFrameLoadTransition transition)
        {
        }

        /// <summary>
        /// OnFrameLoadEnd - called when navigation has loaded the content.
        /// This is often most suitable place for finalizing the content initialization.
        /// </summary>
        /// <param name="browser">the web browser control.</param>
        /// <param name="frame">the frame object.</param>
        /// <param name="httpStatusCode">the http result code from the load.</param>
        public virtual void OnFrameLoadEnd(IWebBrowser browser, IFrame frame, int httpStatusCode)
        {
        }
    }

    /// <summary>
    /// No-Op implementation of IWebBrowserLoadingEvents interface that serve as convenient base for
    /// those classes which implement this interface.
    /// It implements all IWebBrowserLoadingEvents members, serving as an empty handlers.
    /// </summary>
    public class NoOpWebBrowserLoadingHandler : IWebBrowserLoadingEvents
    {
        /// <summary>
        /// OnLoadError - called when a load error occurs.
        /// Generally it will be called more than once with the same error. The override of
        /// this method is expected to redirect now user-friendly error messages
        /// or any custom error page to the control for display.
        /// </summary>
        /// <param name="browser">the web browser control.</param>
        /// <param name="frame">the frame with the error.</param>
        /// <param name="errorCode">the error code.</param>
        /// <param name="errorText">the error message.</param>
        /// <param name="failedUrl">the URL that failed to load.</param>
        public virtual void OnLoadError(IWebBrowser browser, IFrame frame, string errorCode, string errorText, string failedUrl)
        {
        }

        /// <summary>
        /// OnLoadingStateChanged - notifies about navigation state changes due to
        /// session history operations (back/forward button)
        /// </summary>
        /// <param name="browser">the web browser control.</param>
        /// <param name="canGoBack">indicates if navigation back is possible.</param>
        /// <param name="canGoForward">indicates if navigation forward is possible.</param>
        /// <param name="isLoading">indicate if content loading started (next change of the state is false),
        /// or ended (next change of the state is true).</param>
        public virtual void OnLoadingStateChanged(IWebBrowser browser, bool canGoBack, bool canGoForward, bool isLoading)
        {
        }
    }

    /// <summary>
    /// No-Op implementation of IWebBrowserRequestEvents interface that serve as convenient base for
    /// those classes which implement this interface.
    /// It implements all IWebBrowserRequestEvents members, serving as an empty handlers.
    /// </summary>
    public class NoOpWebBrowserRequestHandler : IWebBrowserRequestEvents
    {
        /// <summary>
        /// GetAuthCredentials - Allows client to provide user name and password for the server/proxy
        /// authentication request.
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
        public virtual bool GetAuthCredentials(IWebBrowser browser, IFrame frame,
            bool isProxy, string host, int port, string realm, string scheme,
            IAuthCallback callback)
        {
            // By default we simply cancel the request and return the control to the host.
            callback.Dispose();
            // Returning false after disposing the callback tells the browser no credentials will
            // be supplied, so the request is cancelled.
            return false;
        }
    }
}
