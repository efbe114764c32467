using System.Threading;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Handler;

using WPF = System.Windows.Controls;

namespace Autodesk.Inventor.WebBrowser
{
    /// <summary>
    /// Handler for authentication requests.
    /// </summary>
    internal class InvRequestHandler : DefaultRequestHandler
    {
        #region Properties

        public Dispatcher Dispatcher { get; set; }

        public IWebBrowser WebBrowser { get; set; }

        public IWebBrowserRequestEvents RequestEvents { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Creates an instance of this event handler class.
        /// </summary>
        public InvRequestHandler()
            : base()
        { }

        /// <summary>
        /// Calls the host to request password authentication credentials.
        /// </summary>
        /// <param name="browserControl">The source of this event.</param>
        /// <param name="browser">Browser object.</param>
        /// <param name="frame">The frame object.</param>
        /// <param name="isProxy">True if the host is a proxy.</param>
        /// <param name="host">Name or IP address for the connection.</param>
        /// <param name="port">The port number for the connection.</param>
        /// <param name="realm">The realm/area where the authentication applies.</param>
        /// <param name="scheme">The authentication scheme.</param>
        /// <param name="callback">A callback interface to return the response.</param>
        /// <returns>True to continue (i.e. callback will be called).</returns>
        /// <remarks>
        /// Authentication is attempted multiple times. Return false in the first call
        /// to continue with the default implementation; otherwise, the events will be
        /// raised for each failed authentication attempt.
        /// </remarks>
        public override bool GetAuthCredentials(CefSharp.IWebBrowser browserControl, CefSharp.IBrowser browser, CefSharp.IFrame frame, bool isProxy, string host, int port, string realm, string scheme, CefSharp.IAuthCallback callback)
        {
            // Nothing to do if the client is not configured to handle authentication,
            // or if the resources that must be invoked are not valid for any reason.
            if ((this.RequestEvents == null) || (this.WebBrowser == null) || (this.WebBrowser.IsDisposed) || (this.Dispatcher == null))
            { 
                // Falls back to the default CefSharp behaviour whenever the host cannot be
                // reached, so the browser still gets an answer.
                return (base.GetAuthCredentials(browserControl, browser, frame, isProxy, host, port, realm, scheme, callback));
            }

            // Invoke the callback on the main thread.
            bool waiting = true;
            // Stays false if the host handler throws, because the assignment inside the delegate
            // is never reached.
            bool approved = false;

            // Dispatcher.Invoke is synchronous, so the host's handler runs on its interface thread
            // while this browser thread blocks until the delegate returns.
            this.Dispatcher.Invoke(delegate
            {
                // The raw CEF frame and callback are wrapped so the host sees the library's own
                // types; the wrapped callback may be used later, after this method returns.
                approved = this.RequestEvents.GetAuthCredentials(this.WebBrowser, new Frame(this.WebBrowser, frame), isProxy, host, port, realm, scheme, new AuthCallback(callback));
                waiting = false;
            });

            // Wait on this thread until the main thread completes its work.
            SpinWait.SpinUntil(() => { return (!waiting); });

            // True tells CEF the request is pending and the callback will be answered; false
            // cancels the request.
            return (approved);
        }

        #endregion

        #region Types

        /// <summary>
        /// Implementation of the authentication callback that is invoked from the
        /// thread on which GetAuthCredentials event handler was called.
        /// </summary>
        internal class AuthCallback : IAuthCallback
        {
            #region Fields

            /// <summary>
            /// Null only if constructed with null; every member guards through IsDisposed before
            /// using it.
            /// </summary>
            private CefSharp.IAuthCallback m_authCallback = null;

            #endregion

            #region Methods

            /// <summary>
            /// Creates an instance of this callback interface.
            /// </summary>
            /// <param name="authCallback">The actual callback object.</param>
            public AuthCallback(CefSharp.IAuthCallback authCallback)
            {
                this.m_authCallback = authCallback;
            }

            /// <summary>
            /// Dispose of this object.
            /// </summary>
            public void Dispose()
            {
                // Calling the callback after disposal would touch a released CEF object, so every
                // method returns early instead.
                if (this.IsDisposed)
                {
                    return;
                }

                this.m_authCallback.Dispose();
            }

            /// <summary>
            /// Cancel the authentication request.
            /// </summary>
            public void Cancel()
            {
                if (this.IsDisposed)
                {
                    return;
                }

                this.m_authCallback.Cancel();
            }

            /// <summary>
            /// Continue with the authentication request.
            /// </summary>
            /// <param name="username">User name.</param>
            /// <param name="password">Password for the user.</param>
            public void Continue(string username, string password)
            {
                if (this.IsDisposed)
                {
                    return;
                }

                this.m_authCallback.Continue(username, password);
            }

            #endregion

            #region Properties

            /// <summary>
            /// Indicates whether this object has been disposed.
            /// </summary>
            public bool IsDisposed
            {
                get
                {
                    // Counts as disposed when the inner callback was disposed elsewhere too, not
                    // only through this wrapper.
                    return ((this.m_authCallback == null) || (this.m_authCallback.IsDisposed));
                }
            }

            #endregion
        }

        #endregion
    }
}
