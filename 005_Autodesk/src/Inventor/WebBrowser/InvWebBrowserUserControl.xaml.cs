/*
 * Hosts a CefSharp WinForms browser inside a WPF UserControl and exposes navigation, frame queries
 * and script execution behind null, disposed and initialized checks. Initialize or
 * InitializeLegacySingleSite creates the browser once on the control's UI thread. Before that,
 * callers can register handler interfaces: these are kept in fields and attached to browser events
 * when the browser exists, and every event is passed to the UI thread through Dispatcher.Invoke
 * before it reaches a handler. Host objects for JavaScript are kept in a concurrent dictionary and
 * handed to the browser when script first asks for them. EventsHostObject routes script calls to a
 * managed call handler. The static Environment settings are applied once, by the first control
 * constructed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;


using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using System.Windows.Interop;

using CefSharp;
using CefSharp.WinForms;
using CefSharp.Event;

namespace Autodesk.Inventor.WebBrowser
{
    /// <summary>
    /// Interaction logic for InvWebBrowserUserControl.xaml
    /// </summary>
    public partial class InvWebBrowserUserControl : UserControl, IDisposable, IWebBrowser
	{
		/// <summary>
		/// Selects which wrapper CreateCefSharpBrowser builds; only the WinForms variant is
		/// defined.
		/// </summary>
		public enum eWebBrowserImplementation
		{
			eCefSharpWinForms = 0
		}
		/// <summary>
		/// Backing value; the public setter below guards writes to it.
		/// </summary>
		private eWebBrowserImplementation WebBrowserImplementationActual { get; set; }
		public eWebBrowserImplementation WebBrowserImplementation
		{
			get { return WebBrowserImplementationActual; }
			set
			{
				// Once a browser exists or the control is disposed, changes are silently dropped,
				// because the wrapper has already been built from the earlier choice.
				if ((null != Browser) || (IsDisposed)) { return; }

				WebBrowserImplementationActual = value;
			}
		}

		/// <summary>
		/// Builds the wrapper for the chosen implementation. Any unmatched value, such as an
		/// integer cast to the enum, falls to the default branch. That branch resets the stored
		/// choice to WinForms, so the getter reports what was actually built.
		/// </summary>
		private ICefSharpBrowser CreateCefSharpBrowser()
		{
			switch (WebBrowserImplementationActual)
			{
			case eWebBrowserImplementation.eCefSharpWinForms:
				return new CefSharpWinFormsBrowser();
			default:
				WebBrowserImplementationActual = eWebBrowserImplementation.eCefSharpWinForms;
				return new CefSharpWinFormsBrowser();
			}
		}

    #region IWebBrowser

		/// <summary>
		/// True only when a browser exists, the control is not disposed, and the wrapper reports
		/// itself initialized.
		/// </summary>
		public bool IsBrowserInitialized { get { return (null != Browser) && (!IsDisposed) && Browser.IsBrowserInitialized; } }
		
		/// <summary>
		/// Returns an empty string rather than null when there is no browser.
		/// </summary>
		public string TooltipText { get { return ((null == Browser) || (IsDisposed)) ? string.Empty : Browser.TooltipText; } }

		public bool CanExecuteJavascriptInMainFrame { get { return (null != Browser) && (!IsDisposed) && Browser.CanExecuteJavascriptInMainFrame; } }

		/// <summary>
		/// Returns false without queuing anything when there is no browser, the wrapper is
		/// disposed, or the main frame can't run script. True means only that the call was queued,
		/// not that it ran or succeeded.
		/// </summary>
		public bool ExecuteJavaScriptAsync(string methodName, params object[] args)
		{
			if ((null == Browser) || (Browser.IsDisposed)) { return false; }
			if (!CanExecuteJavascriptInMainFrame) { return false; }

			Browser.ExecuteScriptAsync(methodName, args);
			return true;
		}

		/// <summary>
		/// Same guards as the method-name overload, but takes a complete script string.
		/// </summary>
		public bool ExecuteJavaScriptAsync(string script)
		{
			if ((null == Browser) || (Browser.IsDisposed)) { return false; }
			if (!CanExecuteJavascriptInMainFrame) { return false; }

			Browser.ExecuteScriptAsync(script);
			return true;
		}

		/// <summary>
		/// Navigates, or defers the URL until the browser finishes initializing. Before Initialize,
		/// Browser is null and the call does nothing.
		/// </summary>
		public void Load(string url)
		{
			if (null == Browser) { return; }

			// Each call first drops any deferred URL and handler, so the last Load wins and
			// repeated calls never subscribe twice. A blank URL therefore cancels a pending load.
			Browser.IsInitializedChanged -= OnIsInitializedChanged;
			WhenBrowserIsInitializedUrl = string.Empty;

			if (string.IsNullOrWhiteSpace(url)) { return; }

			if (!Browser.IsBrowserInitialized)
			{
				// OnIsInitializedChanged later calls Load again with this stored URL.
				WhenBrowserIsInitializedUrl = url;
				Browser.IsInitializedChanged += OnIsInitializedChanged;
				return;
			}

			Browser.Load(url);
		}

		/// <summary>
		/// Silently does nothing unless a live, initialized browser exists.
		/// </summary>
		public void ShowDevTools()
		{
			if (null == Browser) { return; }
			if (IsDisposed) { return; }
			if (!Browser.IsBrowserInitialized) { return; }

			Browser.ShowDevTools();
		}

    #endregion IWebBrowser

    #region Bind .NET objects to Javascript

		/// <summary>
		/// Records which object answers a given JavaScript name; a null object falls back to the
		/// shared DefaultHostObject. Nothing is pushed to the browser here. The ResolveObject
		/// handler set up in Initialize hands the object over when script first asks for that name.
		/// Registering a different object under an existing name overwrites the entry, so later
		/// resolutions get the new object.
		/// </summary>
		public void RegisterDynamicHostObject(string jsBindingName = "hostObject", object eventHostObject = null)
		{
			if (null == eventHostObject) { eventHostObject = DefaultHostObject; }
			// Registering the same name with the same object again is a no-op.
			if ((RegisteredHostBindings.ContainsKey(jsBindingName)) && (RegisteredHostBindings[jsBindingName] == eventHostObject)) { return; }
  
			// register or update the host object to be resolved dynamically
			RegisteredHostBindings[jsBindingName] = eventHostObject;
		}

		/// <summary>
		/// Removes the entry and, only if it existed, unregisters the name from the browser's
		/// repository. The null-conditional calls let this run before Initialize.
		/// </summary>
		public void UnregisterDynamicHostObject(string jsBindingName = "hostObject")
		{
			object registered;
			if (!RegisteredHostBindings.TryRemove(jsBindingName, out registered)) { return; }

			Browser?.JavascriptObjectRepository?.UnRegister(jsBindingName);
		}
	#endregion Bind .NET objects to Javascript

	#region Initialize
		/// <summary>
		/// Creates the browser once; a second call, or a call after InitializeLegacySingleSite,
		/// returns at once. The body runs through Dispatcher.Invoke so the browser is built on the
		/// control's thread whatever thread calls it. The request handler and the stored event
		/// handlers are wired before InstallWithin, so events raised once the browser is placed
		/// reach them.
		/// </summary>
		public void Initialize()
		{
			if (null != Browser) { return; }

			Dispatcher.Invoke(
				new Action(() =>
					{
						Browser = CreateCefSharpBrowser();

						Browser.RequestHandler = RequestHandler;
						RegisterBrowserEventHandlers();

						// Names absent from the dictionary are left unresolved. Found objects are
						// registered with true as the third argument, which CefSharp treats as an
						// async binding.
						Browser.JavascriptObjectRepository.ResolveObject +=
							(sender, e) =>
							{
								// Read on a CEF thread while the UI thread may register or unregister.
								object registered;
								if (RegisteredHostBindings.TryGetValue(e.ObjectName, out registered))
								{
									e.ObjectRepository.Register(e.ObjectName, registered, true);
								}
							};

						// Placing the browser in the XAML holder comes last, after all wiring is
						// done.
						Browser.InstallWithin(BrowserHolder);
					}));
		}

		/// <summary>
		/// Alternative to Initialize that binds a single object up front with CefSharp's legacy
		/// binding. A blank name becomes "hostObject" and a null object becomes DefaultHostObject.
		/// No ResolveObject handler is attached here, so names added through
		/// RegisterDynamicHostObject are not resolved for a browser created this way.
		/// </summary>
		public void InitializeLegacySingleSite(string jsBindingName, object eventHostObject, bool async = false)
		{
			if (null != Browser) { return; }

			Dispatcher.Invoke(
				new Action(() =>
					{
						if (string.IsNullOrWhiteSpace(jsBindingName)) { jsBindingName = "hostObject"; }
						if (null == eventHostObject) { eventHostObject = DefaultHostObject; }

						Browser = CreateCefSharpBrowser();

						// This is a static CefSharp flag, so it is turned on for every browser in
						// the process. It is set before the registration calls below.
						CefSharp.CefSharpSettings.LegacyJavascriptBindingEnabled = true;
						// async chooses RegisterAsyncJsObject over the synchronous
						// RegisterJsObject.
						if (async) { Browser.RegisterAsyncJsObject(jsBindingName, eventHostObject); }
						else { Browser.RegisterJsObject(jsBindingName, eventHostObject); }

						Browser.RequestHandler = RequestHandler;
						RegisterBrowserEventHandlers();

						Browser.InstallWithin(BrowserHolder);
					}));
		}

		/// <summary>
		/// URL waiting for the browser to finish initializing; an empty string means none is
		/// pending.
		/// </summary>
		private string WhenBrowserIsInitializedUrl { get; set; }
		/// <summary>
		/// If the browser has already been released, this clears the pending URL and detaches from
		/// the sender. Otherwise it ignores the not-yet-initialized transition. Once the browser is
		/// initialized, it replays Load on the UI thread. That Load call unsubscribes this handler
		/// and navigates directly.
		/// </summary>
		private void OnIsInitializedChanged(object sender, IsBrowserInitializedChangedEventArgs e)
		{
			if (null == Browser)
			{
				ICefSharpBrowser senderBrowser = sender as ICefSharpBrowser;
				if (null != senderBrowser)
				{
					WhenBrowserIsInitializedUrl = string.Empty;
					senderBrowser.IsInitializedChanged -= OnIsInitializedChanged;
				}
				return;
			}

			if (!Browser.IsBrowserInitialized) { return; }

			Dispatcher.Invoke(
				new Action(() =>
					{
						// The argument is read before Load clears the field, so the stored URL
						// survives into the call.
						Load(WhenBrowserIsInitializedUrl);
					}));
		}

    /// <summary>
    /// Maps JavaScript binding names to host objects. It is concurrent because ResolveObject reads
    /// it while the UI thread may change it.
    /// </summary>
    private ConcurrentDictionary<string, object> RegisteredHostBindings { get; set; }
		/// <summary>
		/// Shared fallback host object, and the only object RegisterCallHandler configures.
		/// </summary>
		private EventsHostObject DefaultHostObject { get; set; }

  
    /// <summary>
    /// Created in the constructor and set to null by Cleanup.
    /// </summary>
    private InvRequestHandler RequestHandler { get; set; }

	#endregion Initialize

		/// <summary>
		/// Null until Initialize, and null again after Dispose.
		/// </summary>
		private ICefSharpBrowser Browser { get; set; }

	#region IWebBrowser events
		/// <summary>
		/// Stores the handler so it can be reapplied when the browser is created; after disposal
		/// the handler is forced to null. The control detaches before optionally reattaching, so
		/// repeated calls never double-subscribe, and a null handler simply detaches.
		/// </summary>
		public void RegisterConsoleHandler(IWebBrowserJavaScriptConsoleMessageEvents handler)
		{
			if (IsDisposed) { handler = null; }

			m_consoleMessageHandler = handler;
			if (null == Browser) { return; }

			Browser.ConsoleMessage -= OnConsoleMessage;
			if (null != handler)
			{
				Browser.ConsoleMessage += OnConsoleMessage;
			}
		}
		/// <summary>
		/// Same pattern as the console handler, covering the title, address and status events
		/// together.
		/// </summary>
		public void RegisterTextEventsHandler(IWebBrowserTextEvents handler)
		{
			if (IsDisposed) { handler = null; }

			m_browserTextHandler = handler;
			if (null == Browser) { return; }

			Browser.BrowserTitleChanged -= OnBrowserTitleChanged;
			Browser.AddressChanged -= OnBrowserAddressChanged;
			Browser.StatusMessage -= OnBrowserStatusMessage;
			if (null != handler)
			{
				Browser.BrowserTitleChanged += OnBrowserTitleChanged;
				Browser.AddressChanged += OnBrowserAddressChanged;
				Browser.StatusMessage += OnBrowserStatusMessage;
			}
		}
		/// <summary>
		/// Same pattern, covering frame load start and end.
		/// </summary>
		public void RegisterFrameEventsHandler(IWebBrowserFrameEvents handler)
		{
			if (IsDisposed) { handler = null; }

			m_frameEventsHandler = handler;
			if (null == Browser) { return; }

			Browser.FrameLoadStart -= OnFrameLoadStart;
			Browser.FrameLoadEnd -= OnFrameLoadEnd;
			if (null != handler)
			{
				Browser.FrameLoadStart += OnFrameLoadStart;
				Browser.FrameLoadEnd += OnFrameLoadEnd;
			}
		}
		/// <summary>
		/// Same pattern, covering loading-state changes and load errors.
		/// </summary>
		public void RegisterLoadingEventsHandler(IWebBrowserLoadingEvents handler)
		{
			if (IsDisposed) { handler = null; }

			m_loadingEventsHandler = handler;
			if (null == Browser) { return; }

			Browser.LoadingStateChanged -= OnBrowserLoadingStateChanged;
			Browser.LoadError -= OnBrowserLoadError;
			if (null != handler)
			{
				Browser.LoadingStateChanged += OnBrowserLoadingStateChanged;
				Browser.LoadError += OnBrowserLoadError;
			}
		}
		private IWebBrowserRequestEvents m_requestEventsHandler;
		/// <summary>
		/// Goes to InvRequestHandler rather than to browser events. After Cleanup, RequestHandler
		/// is null, so the handler is only stored.
		/// </summary>
		public void RegisterRequestEventsHandler(IWebBrowserRequestEvents handler)
		{
			if (IsDisposed) { handler = null; }

			m_requestEventsHandler = handler;
			if (null == RequestHandler) { return; }
			RequestHandler.RequestEvents = m_requestEventsHandler;
		}

		/// <summary>
		/// Only affects script calls routed through DefaultHostObject. Host objects supplied by the
		/// caller are untouched.
		/// </summary>
		public void RegisterCallHandler(IWebBrowserJavaScriptCallEvents handler)
		{
			if (IsDisposed) { handler = null; }

			if (null == DefaultHostObject) { return; }
			DefaultHostObject.CallEventsHandler = handler;
		}

		/// <summary>
		/// A single object may implement any subset of the event interfaces. Each interface it
		/// implements is registered, and the others keep their current handlers rather than being
		/// cleared. A null argument matches none of them.
		/// </summary>
		public void RegisterAllEventHandlers(IWebBrowserEvents handlers)
		{
			{
				IWebBrowserJavaScriptConsoleMessageEvents register = handlers as IWebBrowserJavaScriptConsoleMessageEvents;
				if (null != register) { RegisterConsoleHandler(register); }
			}
			{
				IWebBrowserTextEvents register = handlers as IWebBrowserTextEvents;
				if (null != register) { RegisterTextEventsHandler(register); }
			}
			{
				IWebBrowserFrameEvents register = handlers as IWebBrowserFrameEvents;
				if (null != register) { RegisterFrameEventsHandler(register); }
			}
			{
				IWebBrowserLoadingEvents register = handlers as IWebBrowserLoadingEvents;
				if (null != register) { RegisterLoadingEventsHandler(register); }
			}
			{
				IWebBrowserRequestEvents register = handlers as IWebBrowserRequestEvents;
				if (null != register) { RegisterRequestEventsHandler(register); }
			}
			{
				IWebBrowserJavaScriptCallEvents register = handlers as IWebBrowserJavaScriptCallEvents;
				if (null != register) { RegisterCallHandler(register); }
			}
		}

		/// <summary>
		/// Reapplies the stored handlers to a newly created browser. Request and call handlers live
		/// on RequestHandler and DefaultHostObject, not on the browser, so they are not repeated
		/// here.
		/// </summary>
		private void RegisterBrowserEventHandlers()
		{
			RegisterConsoleHandler(m_consoleMessageHandler);
			RegisterTextEventsHandler(m_browserTextHandler);
			RegisterFrameEventsHandler(m_frameEventsHandler);
			RegisterLoadingEventsHandler(m_loadingEventsHandler);
		}

		/// <summary>
		/// The Register methods store their argument, so passing null both detaches the events and
		/// forgets all six handlers.
		/// </summary>
		private void UnregisterBrowserEventHandlers()
		{
			RegisterConsoleHandler(null);
			RegisterTextEventsHandler(null);
			RegisterFrameEventsHandler(null);
			RegisterLoadingEventsHandler(null);
			RegisterRequestEventsHandler(null);
			RegisterCallHandler(null);
		}

		private IWebBrowserJavaScriptConsoleMessageEvents m_consoleMessageHandler;
		/// <summary>
		/// Dispatcher.Invoke runs the body on the control's thread and blocks the raising thread
		/// until it returns. If the handler was cleared in the meantime, the method detaches itself
		/// instead of calling it. Every event method below follows this pattern.
		/// </summary>
		private void OnConsoleMessage(object sender, ConsoleMessageEventArgs e)
		{
			Dispatcher.Invoke(
				new Action(() =>
					{
						if (null == m_consoleMessageHandler)
						{
							if (null != Browser) { Browser.ConsoleMessage -= OnConsoleMessage; }
							return;
						}

						// Converts CefSharp's severity to this library's own LogSeverity.
						m_consoleMessageHandler.OnJavaScriptConsoleMessage(ToLogSeverity(e.Level), e.Message, e.Source, e.Line);
					}));
		}

		private IWebBrowserTextEvents m_browserTextHandler;
		/// <summary>
		/// Forwards the new page title to the text handler.
		/// </summary>
		private void OnBrowserTitleChanged(object sender, TitleChangedEventArgs e)
		{
			Dispatcher.Invoke(
				new Action(() =>
					{
						if (null == m_browserTextHandler)
						{
							if (null != Browser) { Browser.BrowserTitleChanged -= OnBrowserTitleChanged; }
							return;
						}

						m_browserTextHandler.OnBrowserTitleChanged(e.Title);
					}));
		}
		/// <summary>
		/// Forwards the new address to the text handler.
		/// </summary>
		private void OnBrowserAddressChanged(object sender, AddressChangedEventArgs e)
		{
			Dispatcher.Invoke(
				new Action(() =>
					{
						if (null == m_browserTextHandler)
						{
							if (null != Browser) { Browser.AddressChanged -= OnBrowserAddressChanged; }
							return;
						}

						m_browserTextHandler.OnBrowserAddressChanged(e.Address);
					}));
		}
		/// <summary>
		/// Forwards the status text to the text handler's OnWindowStatusChanged.
		/// </summary>
		private void OnBrowserStatusMessage(object sender, StatusMessageEventArgs e)
		{
			Dispatcher.Invoke(
				new Action(() =>
					{
						if (null == m_browserTextHandler)
						{
							if (null != Browser) { Browser.StatusMessage -= OnBrowserStatusMessage; }
							return;
						}

						m_browserTextHandler.OnWindowStatusChanged(e.Value);
					}));
		}

		private IWebBrowserFrameEvents m_frameEventsHandler;
		private void OnFrameLoadStart(object sender, FrameLoadStartEventArgs e)
		{
			Dispatcher.Invoke(
				new Action(() =>
					{
						if (null == m_frameEventsHandler)
						{
							if (null != Browser) { Browser.FrameLoadStart -= OnFrameLoadStart; }
							return;
						}

						// Wraps the CEF frame and the transition type in this library's own types,
						// tied to this control.
						m_frameEventsHandler.OnFrameLoadStart(this, new Frame(this, e.Frame), new FrameLoadTransition(e.TransitionType));
					}));
		}

		private void OnFrameLoadEnd(object sender, FrameLoadEndEventArgs e)
		{
			Dispatcher.Invoke(
				new Action(() =>
					{
						if (null == m_frameEventsHandler)
						{
							if (null != Browser) { Browser.FrameLoadEnd -= OnFrameLoadEnd; }
							return;
						}

						// The HTTP status code is passed through unchanged.
						m_frameEventsHandler.OnFrameLoadEnd(this, new Frame(this, e.Frame), e.HttpStatusCode);
					}));
		}

		private IWebBrowserLoadingEvents m_loadingEventsHandler;
		private void OnBrowserLoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
		{
			Dispatcher.Invoke(
				new Action(() =>
					{
						if (null == m_loadingEventsHandler)
						{
							if (null != Browser) { Browser.LoadingStateChanged -= OnBrowserLoadingStateChanged; }
							return;
						}

						m_loadingEventsHandler.OnLoadingStateChanged(this,
							e.CanGoBack,
							e.CanGoForward,
							e.IsLoading);
					}));
		}
		private void OnBrowserLoadError(object sender, LoadErrorEventArgs e)
		{
			Dispatcher.Invoke(
				new Action(() =>
					{
						if (null == m_loadingEventsHandler)
						{
							if (null != Browser) { Browser.LoadError -= OnBrowserLoadError; }
							return;
						}

						// The error code reaches the handler as text built by ToLoadErrorCode.
						m_loadingEventsHandler.OnLoadError(this, new Frame(this, e.Frame),
							ToLoadErrorCode(e.ErrorCode),
							e.ErrorText,
							e.FailedUrl);
					}));
		}

		/// <summary>
		/// Maps CefSharp's severities by name one to one; unknown values become Disable.
		/// </summary>
		private static LogSeverity ToLogSeverity(CefSharp.LogSeverity severity)
		{
			switch (severity)
			{
			case CefSharp.LogSeverity.Default: return LogSeverity.Default;
			case CefSharp.LogSeverity.Verbose: return LogSeverity.Verbose;
			case CefSharp.LogSeverity.Info: return LogSeverity.Info;
			case CefSharp.LogSeverity.Warning: return LogSeverity.Warning;
			case CefSharp.LogSeverity.Error: return LogSeverity.Error;
			case CefSharp.LogSeverity.Disable: return LogSeverity.Disable;
			default: return LogSeverity.Disable;
			}
		}
		/// <summary>
		/// Inverse of ToLogSeverity; unknown values likewise become Disable.
		/// </summary>
		private static CefSharp.LogSeverity ToCefSharpLogSeverity(LogSeverity severity)
		{
			switch (severity)
			{
			case LogSeverity.Default: return CefSharp.LogSeverity.Default;
			case LogSeverity.Verbose: return CefSharp.LogSeverity.Verbose;
			case LogSeverity.Info: return CefSharp.LogSeverity.Info;
			case LogSeverity.Warning: return CefSharp.LogSeverity.Warning;
			case LogSeverity.Error: return CefSharp.LogSeverity.Error;
			case LogSeverity.Disable: return CefSharp.LogSeverity.Disable;
			default: return CefSharp.LogSeverity.Disable;
			}
		}
		/// <summary>
		/// Combines the enum name with its number. A member named X with value -3 gives "X(-3)",
		/// while a value with no named member prints the number twice, such as "-999(-999)".
		/// </summary>
		private static string ToLoadErrorCode(CefSharp.CefErrorCode cefErrorCode)
		{
			return string.Format("{0}({1})", cefErrorCode, (int)cefErrorCode);
		}
	#endregion IWebBrowser events

	#region HwndHost derived member functions

		/// <summary>
		/// Swapping the source first detaches the old one and clears its RootVisual. A new source
		/// is ignored once the control is disposed. Otherwise this control becomes its root, the
		/// source sizes itself to content, and disposing the source disposes this control.
		/// </summary>
		public HwndSource HwndSource
		{
			get { return m_hwndSource; }
			set
			{
				// Removing the handler from the incoming value first prevents a double
				// subscription when the same source is assigned again.
				if (null != value) { value.Disposed -= OnHwndSourceDisposed; }
				if (null != m_hwndSource)
				{
					m_hwndSource.RootVisual = null;
					m_hwndSource.Disposed -= OnHwndSourceDisposed;
				}

				m_hwndSource = IsDisposed ? null : value;

				if (null != m_hwndSource)
				{
					m_hwndSource.RootVisual = this;
					m_hwndSource.SizeToContent = System.Windows.SizeToContent.WidthAndHeight;
					m_hwndSource.Disposed += OnHwndSourceDisposed;
				}
			}
		}
		#endregion HwndHost derived member functions
		private System.Windows.Interop.HwndSource m_hwndSource;
		/// <summary>
		/// When the host window is disposed, the control is disposed too. The guard skips this when
		/// disposal is already under way.
		/// </summary>
		private void OnHwndSourceDisposed(object sender, EventArgs e)
		{
			if (!IsDisposed) { Dispose(); }
		}

	#region IDisposable

		/// <summary>
		/// Environment.Initialize runs CEF initialization only for the first control in the
		/// process. Environment settings must therefore be set before any control is constructed;
		/// later changes are not reapplied by this code.
		/// </summary>
		public InvWebBrowserUserControl()
		{
			InitializeComponent();
			Environment.Initialize();

			RegisteredHostBindings = new ConcurrentDictionary<string, object>();
			DefaultHostObject = new EventsHostObject(Dispatcher);

			// The request handler gets a back-reference to this control and its dispatcher so it
			// can raise request events on the UI thread.
			RequestHandler = new InvRequestHandler
			{
				WebBrowser = this,
				Dispatcher = Dispatcher
			};
		}

		public bool IsDisposed { get; private set; }

		/// <summary>
		/// IsDisposed is set before Cleanup, so the Register methods called there store null and
		/// the HwndSource setter accepts only null. The host window is disposed before the browser
		/// wrapper.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			// The finalizer (disposing false) runs on its own thread, where the WPF and CEF objects
			// can't be touched, so it leaves them alone.
			if (!IsDisposed && disposing)
			{
				IsDisposed = true;

				Cleanup();

				// Cleanup has already detached OnHwndSourceDisposed, so disposing the source here
				// does not re-enter Dispose.
				if (null != HwndSource)
				{
					HwndSource.Dispose();
					HwndSource = null;
				}

				if (null != Browser)
				{
					Browser.Dispose();
					Browser = null;
				}
			}
		}

		/// <summary>
		/// Public, so it can also be called without disposing. It detaches from the host window but
		/// keeps the reference, cleans up the wrapper, and clears every handler. It then severs and
		/// drops the request handler, which makes any later RegisterRequestEventsHandler
		/// store-only. Finally it clears the pending URL and asks CefSharp to force-close the
		/// browser, which CloseBrowser's own guards may skip.
		/// </summary>
		public void Cleanup()
		{
			if (null != HwndSource)
			{
				HwndSource.Disposed -= OnHwndSourceDisposed;
				HwndSource.RootVisual = null;
			}
			if (null != Browser)
			{
				Browser.Cleanup();

				UnregisterBrowserEventHandlers();
				if (null != RequestHandler)
				{
					// The handler's references to the control, dispatcher and request events are
					// cleared before it is dropped.
					RequestHandler.Dispatcher = null;
					RequestHandler.WebBrowser = null;
					RequestHandler.RequestEvents = null;
					RequestHandler = null;
				}
				Browser.RequestHandler = null;

				WhenBrowserIsInitializedUrl = string.Empty;
				Browser.IsInitializedChanged -= OnIsInitializedChanged;

			}
			CloseBrowser(forceClose: true);
		}

		/// <summary>
		/// Runs only if Dispose was never called, and passes false so no WPF or CEF objects are
		/// touched.
		/// </summary>
		~InvWebBrowserUserControl()
		{
			Dispose(false);
		}

		/// <summary>
		/// SuppressFinalize stops the finalizer from running after an explicit Dispose.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	#endregion IDisposable

	#region IWebBrowser passthrough

		/// <summary>
		/// Empty string rather than null when there is no browser or the control is disposed.
		/// </summary>
		public string Address { get { return ((null == Browser) || (IsDisposed)) ? string.Empty : Browser.Address; } }

		/// <summary>
		/// With no initialized browser this returns an empty Frame, whereas GetFrame returns null.
		/// </summary>
		public IFrame MainFrame { get { return (!IsBrowserInitialized) ? new Frame() : new Frame(this, Browser.GetBrowser().MainFrame); } }

		/// <summary>
		/// -1 means there is no initialized browser or the control is disposed.
		/// </summary>
		public int Identifier { get { return (!IsBrowserInitialized) ? -1 : Browser.GetBrowser().Identifier; } }

		/// <summary>
		/// False when the browser is not initialized.
		/// </summary>
		public bool IsLoading { get { return IsBrowserInitialized && Browser.GetBrowser().IsLoading; } }

		/// <summary>
		/// An empty Frame when there is no browser, matching MainFrame.
		/// </summary>
		public IFrame FocusedFrame { get { return (!IsBrowserInitialized) ? new Frame() : new Frame(this, Browser.GetBrowser().FocusedFrame); } }
		
		public bool CanGoForward { get { return IsBrowserInitialized && Browser.GetBrowser().CanGoForward; } }
		
		public bool CanGoBack { get { return IsBrowserInitialized && Browser.GetBrowser().CanGoBack; } }

		/// <summary>
		/// Each guard returns silently. forceClose is passed straight to CefSharp's CloseBrowser.
		/// </summary>
		public void CloseBrowser(bool forceClose)
		{
			if (null == Browser) { return; }
			if (IsDisposed) { return; }

			if (!Browser.IsBrowserInitialized) { return; }

			CefSharp.IBrowser browser = Browser.GetBrowser();
			if (null == browser) { return; }
			if (browser.IsDisposed) { return; }
			browser.CloseBrowser(forceClose);
		}

		/// <summary>
		/// Returns null when not initialized, while the list methods below return empty lists and
		/// GetFrameCount returns 0.
		/// </summary>
		public IFrame GetFrame(long identifier) { return (!IsBrowserInitialized) ? null : new Frame(this, Browser.GetBrowser().GetFrame(identifier)); }

		public IFrame GetFrame(string name) { return (!IsBrowserInitialized) ? null : new Frame(this, Browser.GetBrowser().GetFrame(name)); }

		public int GetFrameCount() { return (!IsBrowserInitialized) ? 0 : Browser.GetBrowser().GetFrameCount(); }

		public List<long> GetFrameIdentifiers() { return (!IsBrowserInitialized) ? new List<long>() : Browser.GetBrowser().GetFrameIdentifiers(); }

		public List<string> GetFrameNames() { return (!IsBrowserInitialized) ? new List<string>() : Browser.GetBrowser().GetFrameNames(); }

		/// <summary>
		/// Navigation methods do nothing unless the browser is live and initialized, then act on
		/// CefSharp's underlying IBrowser.
		/// </summary>
		public void GoBack()
		{
			if (null == Browser) { return; }
			if (IsDisposed) { return; }
			if (!Browser.IsBrowserInitialized) { return; }

			Browser.GetBrowser().GoBack();
		}

		public void GoForward()
		{
			if (null == Browser) { return; }
			if (IsDisposed) { return; }
			if (!Browser.IsBrowserInitialized) { return; }

			Browser.GetBrowser().GoForward();
		}

		/// <summary>
		/// ignoreCache is passed through to CefSharp's Reload.
		/// </summary>
		public void Reload(bool ignoreCache = false)
		{
			if (null == Browser) { return; }
			if (IsDisposed) { return; }
			if (!Browser.IsBrowserInitialized) { return; }

			Browser.GetBrowser().Reload(ignoreCache);
		}
		public void StopLoad()
		{
			if (null == Browser) { return; }
			if (IsDisposed) { return; }
			if (!Browser.IsBrowserInitialized) { return; }

			Browser.GetBrowser().StopLoad();
		}
	#endregion IWebBrowser passthrough

	#region CefSharp.WinForms.Environment

		/// <summary>
		/// Static settings shared by every control. The setters write directly into one CefSettings
		/// instance, which Initialize passes to Cef.Initialize once per process.
		/// </summary>
		public class Environment
		{
			public static bool IsInitialized { get { return m_isEnvironmentIntialized; } }

			/// <summary>
			/// describes how verbose CEF is in logging
			/// </summary>
			public static LogSeverity LogSeverity
			{
				// Converts using the outer class's severity mapping in both directions.
				get { return ToLogSeverity(m_environmentSettings.LogSeverity); }
				set { m_environmentSettings.LogSeverity = ToCefSharpLogSeverity(value); }
			}
			/// <summary>
			/// cache root path (global default cache path and storage location for cookies, etc).
			/// If a global default cache path is specified but no root cache path is specified then
			/// the global default cache path will also be used as the root cache path
			/// </summary>
			public static string CachePath
			{
				get { return m_environmentSettings.CachePath; }
				set { m_environmentSettings.CachePath = value; }
			}
			/// <summary>
			/// path to resources to be loaded from the file system
			/// </summary>
			public static string ResourcesDirPath
			{
				get { return m_environmentSettings.ResourcesDirPath; }
				set { m_environmentSettings.ResourcesDirPath = value; }
			}
			/// <summary>
			/// Path to the the locales directory
			/// can be empty for default resource loading via a default location
			/// </summary>
			public static string LocalesDirPath
			{
				get { return m_environmentSettings.LocalesDirPath; }
				set { m_environmentSettings.LocalesDirPath = value; }
			}
			/// <summary>
			/// the locale string that will be passed to WebKit.
			/// If left empty the locale from the OS will be detected and used.
			/// </summary>
			public static string Locale
			{
				get { return m_environmentSettings.Locale; }
				set { m_environmentSettings.Locale = value; }
			}
			/// <summary>
			/// Port number to listen on for remote debugging.
			/// When set to a value greater than 1024 remote debugging will be enabled 
			/// (http://localhost:value will allow you to debug using Chrome).
			/// </summary>
			public static int RemoteDebuggingPort
			{
				get { return m_environmentSettings.RemoteDebuggingPort; }
				set { m_environmentSettings.RemoteDebuggingPort = value; }
			}
			/// <summary>
			/// Rebuilds the CEF switches from a space-separated string. Given --foo -bar="x", it
			/// stores foo with an empty value and bar with x (quotes trimmed), and the property
			/// then reads back as --foo --bar="x". Tokens containing two or more '=' signs, or made
			/// only of dashes, are dropped. Because splitting happens on spaces first, a value
			/// containing a space is broken apart.
			/// </summary>
			public static string CommandLineArguments
			{
				get { return m_commandLineArguments; }
				set
				{
					// Null or whitespace input clears all switches.
					m_commandLineArguments = string.IsNullOrWhiteSpace(value) ? string.Empty : value;

					// Earlier switches are cleared, so each assignment replaces the whole set
					// rather than adding to it.
					m_environmentSettings.CefCommandLineArgs.Clear();
					string[] commandLineArgs = m_commandLineArguments.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
					char[] dashes = "-".ToCharArray();
					char[] separators = "=".ToCharArray();
					char[] doubleQuotes = "\"".ToCharArray();
					List<string> processedCommandLineArgs = new List<string>();
					foreach (var commandLineArg in commandLineArgs)
					{
						string argWithoutDashes = commandLineArg.Trim(dashes);
						string[] splits = argWithoutDashes.Trim(dashes).Split(separators, StringSplitOptions.RemoveEmptyEntries);
						if ((splits.Length >= 1) && (splits.Length <= 2))
						{
							processedCommandLineArgs.Add(string.Format("--{0}", argWithoutDashes));

							string key = splits[0];
							string argValue = (splits.Length > 1) ? splits[1].Trim(doubleQuotes) : string.Empty;

							m_environmentSettings.CefCommandLineArgs.Add(key, argValue);
						}
					}

					m_commandLineArguments = string.Join(" ", processedCommandLineArgs);
				}
			}

			/// <summary>
			/// The flag is set before Cef.Initialize, so if that call fails it is not retried by
			/// later calls.
			/// </summary>
			public static void Initialize() { if (!IsInitialized) { m_isEnvironmentIntialized = true; CefSharp.Cef.Initialize(m_environmentSettings); } }
			/// <summary>
			/// Does not reset the flag, so calling Initialize after Shutdown does nothing.
			/// </summary>
			public static void Shutdown() { CefSharp.Cef.Shutdown(); }
		}
	#endregion CefSharp.WinForms.Environment
		/// <summary>
		/// Static state read and written by the nested Environment class.
		/// </summary>
		private static bool m_isEnvironmentIntialized = false;
		private static CefSharp.WinForms.CefSettings m_environmentSettings = new CefSharp.WinForms.CefSettings();
		private static string m_commandLineArguments = string.Empty;

	#region JavaScriptMethodRouter
			/// <summary>
			/// Object bound into JavaScript; script calls its lowercase methods. The async pair
			/// answers through script-supplied resolve and reject callbacks, while the sync pair
			/// returns values directly. All four pass calls to CallEventsHandler on the dispatcher
			/// thread.
			/// </summary>
			protected class EventsHostObject
			{
				/// <summary>
				/// Validated bundle of one script call. When IsInitialized is false, a required
				/// part was missing and the Respond methods return false without calling back.
				/// </summary>
				private class WebBrowserCallbackArgs
				{
					/// <summary>
					/// The flag starts false, so any early return leaves the object marked invalid.
					/// </summary>
					public WebBrowserCallbackArgs(IJavascriptCallback resolve, IJavascriptCallback reject, string name, string jsonParameters)
					{
						IsInitialized = false; // in case of some exception

						if ((null == resolve) || (null == reject) || (string.IsNullOrWhiteSpace(name))) { return; }

						Resolve = resolve;
						Reject = reject;
						Name = name.Trim();
						JsonParameters = jsonParameters;

						IsInitialized = true;
					}
					/// <summary>
					/// Used only by the synchronous path, which never calls the Respond methods.
					/// </summary>
					public WebBrowserCallbackArgs(string name, string jsonParameters)
					{
						IsInitialized = false; // in case of some exception

						if (string.IsNullOrWhiteSpace(name)) { return; }

						Resolve = null;
						Reject = null;
						Name = name.Trim();
						JsonParameters = jsonParameters;

						IsInitialized = true;
					}

					private IJavascriptCallback Resolve { get; set; }
					private IJavascriptCallback Reject { get; set; }
					public string Name { get; private set; }
					public string JsonParameters { get; private set; }
					public bool IsInitialized { get; private set; }

					public bool RespondFailed()
					{
						if (!IsInitialized) { return false; }

						// Reject is called with no arguments.
						Reject.ExecuteAsync();
						return true;
					}
					public bool RespondCommandSuccess()
					{
						if (!IsInitialized) { return false; }

						// Resolve is called with no arguments to signal a completed command.
						Resolve.ExecuteAsync();
						return true;
					}
					public bool RespondQuery(string response)
					{
						if (!IsInitialized) { return false; }

						// The query result is passed to Resolve as its single argument.
						Resolve.ExecuteAsync(response);
						return true;
					}
				}

				public EventsHostObject(Dispatcher dispatcher)
				{
					Dispatcher = dispatcher;
				}

				/// <summary>
				/// Reports each validation failure back to script through whichever callback is
				/// available, then returns null so the caller stops. With a resolve but a null
				/// reject, the error text arrives as a resolved value, not as a rejection.
				/// </summary>
				private WebBrowserCallbackArgs CreateArgsAsync(IJavascriptCallback resolve, IJavascriptCallback reject, string name, string jsonParameters)
				{
					if (null == resolve)
					{
						if (null != reject) { reject.ExecuteAsync("Error: null resolve"); } // didn't specify error callback javascript side
						return null;
					}
					if (null == reject)
					{
						resolve.ExecuteAsync("Error: null reject"); // didn't specify error callback javascript side
						return null;
					}

					if (string.IsNullOrWhiteSpace(name))
					{
						reject.ExecuteAsync("Error: invalid name");
						return null;
					}

					// The constructor repeats these checks, so this branch is a fallback.
					WebBrowserCallbackArgs args = new WebBrowserCallbackArgs(resolve, reject, name, jsonParameters);
					if (!args.IsInitialized)
					{
						reject.ExecuteAsync("Error: failed to initialize event args");
						return null;
					}
					return args;
				}
				
				private WebBrowserCallbackArgs CreateArgsSync(string name, string jsonParameters)
				{
					if (string.IsNullOrWhiteSpace(name)) { return null; }

					WebBrowserCallbackArgs args = new WebBrowserCallbackArgs(name, jsonParameters);
					if (!args.IsInitialized) { return null; }

					return args;
				}
				
				/// <summary>
				/// With a handler, the command runs and resolve is called with no value; without
				/// one, reject is called with no value.
				/// </summary>
				public void executeCommandAsync(IJavascriptCallback resolve, IJavascriptCallback reject, string name, string jsonParameters)
				{
					if (null == Dispatcher) { return; }

					Dispatcher.Invoke(
						new Action(() =>
							{
								WebBrowserCallbackArgs args = CreateArgsAsync(resolve, reject, name, jsonParameters);
								if (null == args) { return; }

								// did not specify handler managed side
								if (null != CallEventsHandler)
								{
									CallEventsHandler.OnCommandCall(args.Name, args.JsonParameters);
									args.RespondCommandSuccess();
								}
								else
								{
									args.RespondFailed();
								}
							}));
				}
				
				/// <summary>
				/// Without a handler, the query resolves rather than rejects, with the text "no
				/// managed handler", so script must check the returned string.
				/// </summary>
				public void executeQueryAsync(IJavascriptCallback resolve, IJavascriptCallback reject, string name, string jsonParameters)
				{
					if (null == Dispatcher) { return; }

					Dispatcher.Invoke(
						new Action(() =>
							{
								WebBrowserCallbackArgs args = CreateArgsAsync(resolve, reject, name, jsonParameters);
								if (null == args) { return; }

								// did not specify handler managed side
								if (null == CallEventsHandler) { args.RespondQuery("no managed handler"); }
								else { args.RespondQuery(CallEventsHandler.OnQueryCall(args.Name, args.JsonParameters)); }
							}));
				}
				
				/// <summary>
				/// Returns true only after the handler has run. Invoke blocks until the command
				/// finishes on the dispatcher thread.
				/// </summary>
				public bool executeCommand(string name, string jsonParameters)
				{
					if (null == CallEventsHandler) { return false; }

					var args = CreateArgsSync(name, jsonParameters);
					if (null == args) { return false; }

					if (null == Dispatcher) { return false; }

					Dispatcher.Invoke(
						new Action(() =>
							{
								CallEventsHandler.OnCommandCall(args.Name, args.JsonParameters);
							}));
					return true;
				}

				/// <summary>
				/// Failure cases return diagnostic strings in place of a result, and script can't
				/// tell them apart from handler output. Because Invoke blocks, ret holds the
				/// handler's answer by the time it is returned.
				/// </summary>
				public string executeQuery(string name, string jsonParameters)
				{
					if (null == CallEventsHandler) { return "no managed handler"; }

					var args = CreateArgsSync(name, jsonParameters);
					if (null == args) { return "CreateArgsSync failed"; }

					if (null == Dispatcher) { return "no Dispatcher"; }

					string ret = string.Empty;
					Dispatcher.Invoke(
						new Func<string>(() =>
							{
								ret = CallEventsHandler.OnQueryCall(args.Name, args.JsonParameters);
								return ret;
							}));
					return ret;
				}

				private Dispatcher Dispatcher { get; set; }
				/// <summary>
				/// The getter is private, so the handler can only be set from outside, through
				/// RegisterCallHandler.
				/// </summary>
				public IWebBrowserJavaScriptCallEvents CallEventsHandler { private get; set; }
			}
	#endregion JavaScriptMethodRouter
	}
}
