namespace Autodesk.Inventor.WebBrowser
{
    /// <summary>
    /// Generic (not specifically for CefSharp) implementation of IFrame interface
    /// wrapper for a native CefSharp IFrame instance.
    /// </summary>
    internal class Frame : IFrame
    {
        /// <summary>
        /// Null when the parameterless constructor was used, so every member below checks for null
        /// before touching it.
        /// </summary>
        private CefSharp.IFrame CefFrame {get; set;}

        /// <summary>
        /// Internal empty constructor, to be instantiated in internal contexts only
        /// when certain frame or browser properties should be filled-in later.
        /// </summary>
        internal Frame()
        {
        }

        /// <summary>
        /// Internal constructor which should be used every time when IFrame instance
        /// is exposed to the host (supplied to the callbacks, returned from the methods).
        /// </summary>
        /// <param name="browser">The browser instance which contains the frame.</param>
        /// <param name="frame">CefSharp frame object which gets wrapped with the generic frame object.</param>
        internal Frame(IWebBrowser browser, CefSharp.IFrame frame)
        {
            Browser = browser;
            CefFrame = frame;
        }

        /// <summary>
        /// Overall indication if this frame object has been deallocated or not
        /// and no longer can be used
        /// </summary>
        public bool IsDisposed
        {
            // A frame that never had a CEF object counts as disposed.
            get { return CefFrame == null || CefFrame.IsDisposed; }
        }

        /// <summary>
        /// Still referenced but underlying CEF object is invalid and should not be used any more
        /// or deallocated. Situation may occur before we received the Dispose notification.
        /// </summary>
        public bool IsValid
        {
            get { return CefFrame != null && CefFrame.IsValid; }
        }

        /// <summary>
        /// Browser object for the frame object. Not-owning: control host must keep it alive as long
        /// as the frame and its members are used.
        /// </summary>
        public IWebBrowser Browser { get; private set; }

        /// <summary>
        /// Returns true if is the main frame of the browser.
        /// </summary>
        public bool IsMain
        {
            get
            {
                // Each getter checks disposal and validity first, because the CEF frame can turn
                // invalid before the dispose notification arrives; an unusable frame reports false
                // instead of throwing.
                return !IsDisposed && IsValid && CefFrame != null && CefFrame.IsMain;
            }
        }

        /// <summary>
        /// Returns the frame name specified in the HTML "iframe" or "frame" tag.
        /// If there's not name attribute it will return either the browser Id (if
        /// it's the main browser) or the identifier.
        /// </summary>
        public string Name
        {
            get
            {
                if (IsDisposed || !IsValid || CefFrame == null)
                {
                    return string.Empty;
                }
                return CefFrame.Name;
            }
        }

        /// <summary>
        /// Returns the globally unique identifier for this frame.
        /// </summary>
        public long Identifier
        {
            get
            {
                if (IsDisposed || !IsValid || CefFrame == null)
                {
                    // -1 marks an unusable frame, so callers can tell it apart from a real
                    // identifier.
                    return -1;
                }
                return CefFrame.Identifier;
            }
        }

        /// <summary>
        /// Returns whether this frame is currently the active frame.
        /// </summary>
        public bool IsFocused
        {
            get
            {
                return !IsDisposed && IsValid && CefFrame != null && CefFrame.IsFocused;
            }
        }

        /// <summary>
        /// Returns the parent frame object (null if the frame is no longer usable).
        /// </summary>
        public IFrame Parent
        {
            get
            {
                if (IsDisposed || !IsValid || CefFrame == null || Browser == null)
                {
                    return null;
                }
                // A new wrapper is made on every call, so two reads of Parent give different
                // objects for the same CEF frame.
                return new Frame(Browser, CefFrame.Parent);
            }
        }

        /// <summary>
        /// Returns the current URL of the frame.
        /// </summary>
        public string Url
        {
            get
            {
                if (IsDisposed || !IsValid || CefFrame == null)
                {
                    return string.Empty;
                }
                return CefFrame.Url;
            }
        }

        /// <summary>
        /// Request to load the frame to a new URL. Ignored if the frame is no longer usable.
        /// </summary>
        /// <param name="url">the new URL to load the frame to</param>
        public void LoadUrl(string url)
        {
            if (IsDisposed)
            {
                return;
            }

            // A frame that is still referenced but invalid is skipped as well, so the load request
            // is dropped without any error.
            if (!IsValid)
            {
                return;
            }

            CefFrame.LoadUrl(url);
        }
    }
}
