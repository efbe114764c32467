using System;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using WinForms = System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;

namespace Autodesk.Inventor.WebBrowser
{
    /// <summary>
    /// CEF embedded browser.
    /// </summary>
    internal class CefSharpWinFormsBrowser : ChromiumWebBrowser, ICefSharpBrowser
    {
        #region Properties

        /// <summary>
        /// Explicit implementation that forwards to the control's own IsDisposed, so callers
        /// holding only the interface can check disposal before touching the browser.
        /// </summary>
        bool ICefSharpBrowser.IsDisposed => IsDisposed;

        #endregion

        #region Events

        /// <summary>
        /// Re-raised with this control as sender, so subscribers see the wrapper rather than the
        /// underlying CefSharp sender.
        /// </summary>
        public event EventHandler<IsBrowserInitializedChangedEventArgs> IsInitializedChanged;

        public event EventHandler<TitleChangedEventArgs> BrowserTitleChanged;

        #endregion

        #region Methods

        /// <summary>
        /// Creates a new instance of the <see cref="CefSharpWinFormsBrowser"/> class.
        /// </summary>
        public CefSharpWinFormsBrowser()
            : base(string.Empty, null)
        {
            // These subscriptions stay in place until Cleanup removes them; without that call the
            // handlers keep the wrapper's relay path attached.
            IsBrowserInitializedChanged += OnIsBrowserInitializedChanged;
            TitleChanged += OnBrowserTitleChanged;
        }

        /// <summary>
        /// Install this browser control inside another.
        /// </summary>
        /// <param name="holder">The container object.</param>
        public void InstallWithin(Panel holder)
        {
            // A WPF Panel cannot hold a Windows Forms control directly, so a WindowsFormsHost
            // bridges the two.
            WinForms.Integration.WindowsFormsHost dotNetHost = new WindowsFormsHost();

            // The host is added to the panel before its child is set; calling this twice would add
            // a second host and reparent this control into it.
            holder.Children.Add(dotNetHost);
            dotNetHost.Child = this;
        }

        /// <summary>
        /// Handle any clean-up before shutdown.
        /// </summary>
        public void Cleanup()
        {
            // Must mirror the constructor exactly; unsubscribing a handler that was never added is
            // harmless, so repeated calls are allowed.
            IsBrowserInitializedChanged -= OnIsBrowserInitializedChanged;
            TitleChanged -= OnBrowserTitleChanged;
        }

        /// <summary>
        /// Raises the <see cref="IsInitializedChanged"/> event.
        /// </summary>
        /// <param name="sender">The producer of this event.</param>
        /// <param name="e">The event data.</param>
        private void OnIsBrowserInitializedChanged(object sender, IsBrowserInitializedChangedEventArgs e)
        {
            IsInitializedChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Raises the <see cref="BrowserTitleChanged"/> event.
        /// </summary>
        /// <param name="sender">The producer of this event.</param>
        /// <param name="e">The event data.</param>
        private void OnBrowserTitleChanged(object sender, TitleChangedEventArgs e)
        {
            BrowserTitleChanged?.Invoke(this, e);
        }

        #endregion
    }
}
