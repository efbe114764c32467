using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Controls;
using CefSharp;
using CefSharp.Internals;

namespace Autodesk.Inventor.WebBrowser
{
    #region Web Browser Reference

    /// <summary>
    /// A web browser control as the event handlers and frames see it.
    /// </summary>
    public interface IWebBrowser
    {
        /// <summary>
        /// Gets a value indicating whether the control has been disposed.
        /// </summary>
        bool IsDisposed { get; }
    }

    /// <summary>
    /// Base of the interfaces that receive a web browser's events.
    /// </summary>
    public interface IWebBrowserEvents
    {
    }

    /// <summary>
    /// Processes a client request to enter credentials for a proxy or a web
    /// server.
    /// </summary>
    public interface IAuthCallback : IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether this instance has been cancelled;
        /// </summary>
        bool IsDisposed { get; }

        /// <summary>
        /// Cancels authentication.
        /// </summary>
        void Cancel();

        /// <summary>
        /// Continues authentication with the supplied <paramref name="username"/> and
        /// <paramref name="password"/>.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        void Continue(string username, string password);
    }

    /// <summary>
    /// Processes a frame event.
    /// Frames are elements of a browser's page. Many pages do not have any
    /// frames, which means that the overall page technically comprise one
    /// frame. In contrast, other web pages are comprised of several
    /// automatically managed sub frames.
    /// Furthermore, pages may be comprised of manually managed sub frames via
    /// HTML Iframes tag. In this case, a <see cref="IFrame"/> would typically
    /// hold a guest browser that manages another separate <see cref="IFrame"/>.
    /// </summary>
    public interface IFrame
    {
        /// <summary>
        /// Gets a value indicating whether the interface has been cleaned up before release.
        /// </summary>
        bool IsDisposed { get; }

        /// <summary>
        /// Gets a value indicating whether this frame is still valid.
        /// </summary>
        bool IsValid { get; }

        /// <summary>
        /// Gets the <see cref="IWebBrowser"/> this <see cref="IFrame"/> belongs to.
        /// </summary>
        /// <value>The browser.</value>
        IWebBrowser Browser { get; }

        /// <summary>
        /// Gets a value indicating whether this frame is the main frame for its
        /// browser (load progress is computed based on the assumption that there
        /// is exactly one).
        /// </summary>
        /// <value><c>true</c> if this <see cref="IFrame"/> is the browser's
        /// main frame; otherwise, <c>false</c>.</value>
        bool IsMain { get; }

        /// <summary>
        /// Gets the static name of this <see cref="IFrame"/> frame (found in
        /// HTML's iframe tag).
        /// </summary>
        /// <value>The name of this frame.</value>
        string Name { get; }

        /// <summary>
        /// Gets an integer identifier which is most likely NOT 100% unique
        /// (add a GUID for global, static identification).
        /// </summary>
        /// <value>The non-static (dynamic) identifier.</value>
        long Identifier { get; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="IFrame"/> is focused and has
        /// keyboard focus.
        /// </summary>
        /// <value><c>true</c> if this instance is focused; otherwise, <c>false</c>.</value>
        bool IsFocused { get; }

        /// <summary>
        /// Gets the <see cref="IFrame"/>'s parent frame (Iframe) or <c>null</c>
        /// if this <see cref="IFrame"/> is the root (main) frame.
        /// </summary>
        /// <value>The parent frame.</value>
        IFrame Parent { get; }

        /// <summary>
        /// Gets the URL.
        /// </summary>
        /// <value>The URL.</value>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "url")]
        string Url { get; }

        /// <summary>
        /// Loads a URL.
        /// </summary>
        /// <param name="url">A url specifying the web accessible location of the
        /// URL to load.</param>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "url")]
        [SuppressMessage("Microsoft.Naming", "CA1707:IdentifiersShouldNotContainUnderscores", MessageId = "0#")]
        void LoadUrl(string url);
    }

    /// <summary>
    /// Collection of bit-flags indicating the source of the frame transition
    /// (link clicked, form submission, etc.) and the browser behavior for the
    /// frame transition.
    /// </summary>
    public interface IFrameLoadTransition
    {
        /// <summary>
        /// Gets the source of the frame transition: link clicked, form
        /// submission, browser initiated, etc.
        /// </summary>
        /// <value>The source.</value>
        FrameLoadSource Source { get; }

        /// <summary>
        /// Gets a value indicating whether the transition was blocked.
        /// </summary>
        bool Blocked { get; }

        /// <summary>
        /// Gets a value indicating whether the navigation is part of history navigation
        /// in any direction (back or forward).
        /// </summary>
        bool ForwardBack { get; }

        /// <summary>
        /// Gets a value indicating whether the navigation is the first step in a redirection
        /// chain.
        /// </summary>
        bool ChainStart { get; }

        /// <summary>
        /// Gets a value indicating whether the navigation is the final step in a
        /// redirection chain.
        /// </summary>
        bool ChainEnd { get; }

        /// <summary>
        /// Gets a value indicating whether the redirect was initiated by the client.
        /// </summary>
        bool ClientRedirect { get; }

        /// <summary>
        /// Gets a value indicating whether the redirect came from the HTTP headers.
        /// </summary>
        bool ServerRedirect { get; }

        /// <summary>
        /// Gets the raw bits.
        /// </summary>
        int Raw { get; }
    }

    /// <summary>
    /// Additional callbacks for receiving browser events.
    /// </summary>
    public interface IWebBrowserFrameEvents : IWebBrowserEvents
    {
        /// <summary>
        /// Called when a frame starts loading.
        /// </summary>
        /// <param name="frame">The loading frame.</param>
        /// <param name="browser">The host browser.</param>
        /// <param name="transition">The type of transition that caused the load.</param>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "0#")]
        void OnFrameLoadStart(IWebBrowser browser, IFrame frame, IFrameLoadTransition transition);

        /// <summary>
        /// Called when a frame finishes loading.
        /// </summary>
        /// <param name="frame">The loaded frame.</param>
        /// <param name="browser">The host browser.</param>
        /// <param name="httpStatusCode">The HTTP status code.</param>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "0#")]
        void OnFrameLoadEnd(IWebBrowser browser, IFrame frame, int httpStatusCode);
    }

    /// <summary>
    /// Provides additional callbacks necessary for JavaScript to communicate
    /// with Inventor.
    /// </summary>
    public interface IWebBrowserJavaScriptCallEvents : IWebBrowserEvents
    {
        /// <summary>
        /// Method invoked by the hosted HTML in order to request a command.
        /// </summary>
        /// <param name="name">The name of the invoke command.</param>
        /// <param name="jsonParameters">Serialized parameters as JSON.
        /// No parameters if <c>null</c>.</param>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "1#")]
        void OnCommandCall(string name, string jsonParameters);

        /// <summary>
        /// Method invoked by the hosted HTML in order to request a query and return a result.
        /// </summary>
        /// <param name="name">The name of the query parameter.</param>
        /// <param name="jsonParameters">Serialized parameters as JSON.
        /// No parameters if <c>null</c>.</param>
        /// <returns>Null or a serialized value as JSON.</returns>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "1#")]
        string OnQueryCall(string name, string jsonParameters);
    }

    /// <summary>
    /// Provides additional callbacks necessary for console message events.
    /// </summary>
    public interface IWebBrowserJavaScriptConsoleMessageEvents : IWebBrowserEvents
    {
        /// <summary>
        /// Called after javascript has written a console message.
        /// </summary>
        /// <param name="level">The console level of the message</param>
        /// <param name="message">The message text received.</param>
        /// <param name="source">Name of the source, usually a URL.</param>
        /// <param name="line">The line number where the error occured.</param>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "1#")]
        void OnJavaScriptConsoleMessage(LogSeverity level, string message, string source, int line);
    }

    /// <summary>
    /// Provides additional callbacks necessary for loading events.
    /// </summary>
    public interface IWebBrowserLoadingEvents : IWebBrowserEvents
    {
        /// <summary>
        /// Called when the page starts or stops loading.
        /// </summary>
        /// <param name="browser">The host browser.</param>
        /// <param name="canGoBack">Indicates whether the browser can go back or not.</param>
        /// <param name="canGoForward">Indicates whether the browser can go forward or not.</param>
        /// <param name="isLoading">Indicates whether the browser is loading or not.</param>
        void OnLoadingStateChanged(IWebBrowser browser, bool canGoBack, bool canGoForward, bool isLoading);

        /// <summary>
        /// Called when a resource failed to load.
        /// </summary>
        /// <param name="browser">The host browser.</param>
        /// <param name="frame">The loaded frame.</param>
        /// <param name="errorCode">The error code reported on failure.</param>
        /// <param name="errorText">The error text.</param>
        /// <param name="failedUrl">An URL specifying the web accessible location of the
        /// failed load.</param>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "0#")]
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "2#")]
        void OnLoadError(IWebBrowser browser, IFrame frame, string errorCode, string errorText, string failedUrl);
    }

    /// <summary>
    /// Provides additional callbacks necessary for handling a request event.
    /// </summary>
    public interface IWebBrowserRequestEvents : IWebBrowserEvents
    {
        /// <summary>
        /// Invoked when the browser needs credentials from the user.
        /// </summary>
        /// <param name="browser">The host browser.</param>
        /// <param name="frame">The loaded frame.</param>
        /// <param name="isProxy">Indicates whether the host is a proxy server.</param>
        /// <param name="host">The host name.</param>
        /// <param name="port">The port number.</param>
        /// <param name="scheme">The authentication scheme.</param>
        /// <param name="realm">The realm.</param>
        /// <param name="callback">The authentication callback.</param>
        /// <returns>
        /// Return <c>true</c> to continue the request and call
        /// <see cref="IAuthCallback.Continue"/> or <c>false</c> to cancel the
        /// request.
        /// </returns>
        bool GetAuthCredentials(IWebBrowser browser, IFrame frame, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback);
    }

    /// <summary>
    /// Provides additional callbacks necessary for displaying text in a browser.
    /// </summary>
    public interface IWebBrowserTextEvents : IWebBrowserEvents
    {
        /// <summary>
        /// Called when the document title changes.
        /// </summary>
        /// <param name="newTitle">The new title's inner text.</param>
        void OnBrowserTitleChanged(string newTitle);

        /// <summary>
        /// Called when the browser's address changes.
        /// </summary>
        /// <param name="newAddress">The new address.</param>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "new")]
        void OnBrowserAddressChanged(string newAddress);

        /// <summary>
        /// Invoked when the page explicitly sets a web app window status message.
        /// </summary>
        /// <param name="newStatus">The new status message.</param>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "new")]
        void OnWindowStatusChanged(string newStatus);
    }

    /// <summary>
    /// An interface encapsulating a CEF browser control.
    /// </summary>
    interface ICefSharpBrowser : IWebBrowserInternal, CefSharp.IWebBrowser, IDisposable
    {
        /// <summary>
        /// Occurs when a CEF browser control becomes initialized.
        /// </summary>
        event EventHandler<IsBrowserInitializedChangedEventArgs> IsInitializedChanged;

        /// <summary>
        /// Occurs when the web browser control's address changes. The <c>e</c> parameter
        /// reflects the new address.
        /// </summary>
        event EventHandler<AddressChangedEventArgs> AddressChanged;

        /// <summary>
        /// Occurs when the web browser control's title changes. The <c>e</c> parameter
        /// reflects the new title.
        /// </summary>
        event EventHandler<TitleChangedEventArgs> BrowserTitleChanged;

        /// <summary>
        /// Gets a value indicating whether the internals have been cleaned up before release.
        /// </summary>
        bool IsDisposed { get; }

        /// <summary>
        /// Routes the CEF control to a host for viewing.
        /// </summary>
        /// <param name="holder">The host panel.</param>
        void InstallWithin(Panel holder);

        /// <summary>
        /// Cleans up the object's external resources before release. For example,
        /// the UI.
        /// </summary>
        void Cleanup();
    }

    /// <summary>
    /// Reports the source of the web browser's data input.
    /// </summary>
    public enum FrameLoadSource
    {
        /// <summary>
        /// Data comes from an HTML-created link.
        /// </summary>
        LinkClicked = 0,

        /// <summary>
        /// The browser begins loading with non-document data. For example an
        /// address typed into a browser's chrome address bar.
        /// </summary>
        Explicit,

        /// <summary>
        /// Automatically called subframe data.
        /// </summary>
        AutoSubFrame,

        /// <summary>
        /// Framed data from HTML.
        /// </summary>
        ManualSubFrame,

        /// <summary>
        /// Data comes from a sent or submitted form. For example an HTML form
        /// submit button.
        /// </summary>
        FormSubmit,

        /// <summary>
        /// Reloaded data.
        /// </summary>
        Reload,
    }

    /// <summary>
    /// The level supplied to the message logging handler.
    /// </summary>
    public enum LogSeverity
    {
        /// <summary>
        /// Default logging level.
        /// </summary>
        Default = 0,

        /// <summary>
        /// Verbose messages.
        /// </summary>
        Verbose = 1,

        /// <summary>
        /// Informational messages.
        /// </summary>
        Info = 2,

        /// <summary>
        /// Warning messages.
        /// </summary>
        Warning = 3,

        /// <summary>
        /// Error messages.
        /// </summary>
        Error = 4,

        /// <summary>
        /// Logging disabled.
        /// </summary>
        Disable = 99,
    }
    #endregion
}
