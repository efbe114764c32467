// Plain stand-in of the CAD host (see Application.cs): web browser dialogs, dockable windows and the
// ribbon's button definitions. Host-side acts that raise events: WebBrowserDialog.Close (OnClose,
// before then after), DockableWindow.Close (OnHide), ButtonDefinition.Execute (OnExecute).
using System;

namespace Inventor
{
    public enum WindowsSizeEnum { kNormalWindow, kMinimize }

    [Flags]
    public enum DockingStateEnum { kFloat = 1, kDockRight = 4, kDockBottom = 8, kDockLeft = 16 }

    public delegate void WebBrowserDialogCloseEventHandler(EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);
    public delegate void DockableWindowEventHandler(DockableWindow DockableWindow, EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);
    public delegate void ButtonDefinitionExecuteEventHandler(NameValueMap Context);

    /// <summary>
    /// A web page dialog of the host: Url is the page it was last sent to.
    /// </summary>
    public class WebBrowserDialog
    {
        private WebBrowserDialogs _dialogs;

        internal WebBrowserDialog(WebBrowserDialogs dialogs, string internalName, bool modal)
        {
            _dialogs = dialogs;
            InternalName = internalName;
            Modal = modal;
        }

        public string InternalName { get; private set; }
        public bool Modal { get; private set; }
        public string Url { get; private set; }
        public string Title { get; set; }
        public bool Visible { get; set; }
        public int Top { get; set; }
        public int Left { get; set; }
        public int Height { get; set; } = 600;
        public int Width { get; set; } = 800;
        public WindowsSizeEnum WindowState { get; set; }
        public WebBrowserDialogEvents WebBrowserDialogEvents { get; } = new WebBrowserDialogEvents();

        public void Navigate(string url) { Url = url; }

        /// <summary>
        /// Closes the dialog (also the host side: the user closes it): OnClose before, the dialog is
        /// hidden and leaves the host's list, OnClose after. A closed dialog ignores a second Close.
        /// </summary>
        public void Close()
        {
            WebBrowserDialogs dialogs = _dialogs;
            if (dialogs == null)
                return;
            _dialogs = null;
            WebBrowserDialogEvents.FireClose(EventTimingEnum.kBefore);
            Visible = false;
            dialogs.Items.Remove(this);
            WebBrowserDialogEvents.FireClose(EventTimingEnum.kAfter);
        }
    }

    public class WebBrowserDialogEvents
    {
        public event WebBrowserDialogCloseEventHandler OnClose;

        internal void FireClose(EventTimingEnum timing)
        {
            HandlingCodeEnum code;
            if (OnClose != null) OnClose(timing, new NameValueMap(), out code);
        }
    }

    public class WebBrowserDialogs : HostCollection<WebBrowserDialog>
    {
        /// <summary>
        /// The open dialog of that internal name, or null.
        /// </summary>
        public WebBrowserDialog this[string internalName]
        {
            get { return Items.Find(d => d.InternalName == internalName); }
        }

        public WebBrowserDialog Add(string InternalName, bool Modal)
        {
            return Added(new WebBrowserDialog(this, InternalName, Modal));
        }
    }

    public class DockableWindow
    {
        private readonly DockableWindows _windows;

        internal DockableWindow(DockableWindows windows, string clientId, string internalName, string title)
        {
            _windows = windows;
            ClientId = clientId;
            InternalName = internalName;
            Title = title;
        }

        public string ClientId { get; private set; }
        public string InternalName { get; private set; }
        public string Title { get; private set; }
        public bool ShowTitleBar { get; set; } = true;
        public bool ShowVisibilityCheckBox { get; set; } = true;
        public DockingStateEnum DisabledDockingStates { get; set; }
        public DockingStateEnum DockingState { get; set; } = DockingStateEnum.kFloat;
        public int Top { get; set; }
        public int Left { get; set; }
        public int Height { get; set; } = 600;
        public int Width { get; set; } = 300;
        public int HWND { get { return 0; } }

        public bool Visible { get; set; }

        /// <summary>
        /// Host side: the user closes the window: OnHide before, it is hidden, OnHide after.
        /// </summary>
        public void Close()
        {
            _windows.Events.FireHide(this, EventTimingEnum.kBefore);
            Visible = false;
            _windows.Events.FireHide(this, EventTimingEnum.kAfter);
        }

        public void Move(int Top, int Left, int Height, int Width)
        {
            this.Top = Top; this.Left = Left; this.Height = Height; this.Width = Width;
        }

        public void Delete() { _windows.Items.Remove(this); }
    }

    /// <summary>
    /// A dockable window holding a web page: Url is the page it was last sent to.
    /// </summary>
    public class WebBrowserDockableWindow : DockableWindow
    {
        internal WebBrowserDockableWindow(DockableWindows windows, string clientId, string internalName, string title)
            : base(windows, clientId, internalName, title)
        {
        }

        public string Url { get; private set; }

        public void Navigate(string url) { Url = url; }
    }

    public class DockableWindowsEvents
    {
        public event DockableWindowEventHandler OnHide;

        internal void FireHide(DockableWindow window, EventTimingEnum timing)
        {
            HandlingCodeEnum code;
            if (OnHide != null) OnHide(window, timing, new NameValueMap(), out code);
        }
    }

    public class DockableWindows : HostCollection<DockableWindow>
    {
        public DockableWindowsEvents Events { get; } = new DockableWindowsEvents();

        public WebBrowserDockableWindow AddWithWebBrowser(string ClientId, string InternalName, string Title)
        {
            return (WebBrowserDockableWindow)Added(new WebBrowserDockableWindow(this, ClientId, InternalName, Title));
        }
    }

    public class UserInterfaceManager
    {
        public DockableWindows DockableWindows { get; } = new DockableWindows();
    }

    /// <summary>
    /// A ribbon button; Pressed is its check state. Execute is the user clicking it.
    /// </summary>
    public class ButtonDefinition
    {
        private readonly ControlDefinitions _definitions;

        internal ButtonDefinition(ControlDefinitions definitions, string displayName, string internalName)
        {
            _definitions = definitions;
            DisplayName = displayName;
            InternalName = internalName;
        }

        public string DisplayName { get; private set; }
        public string InternalName { get; private set; }
        public bool Pressed { get; set; }
        public event ButtonDefinitionExecuteEventHandler OnExecute;

        public void Execute()
        {
            if (OnExecute != null) OnExecute(new NameValueMap());
        }

        public void Delete() { _definitions.Items.Remove(this); }
    }

    public class ControlDefinitions : HostCollection<ButtonDefinition>
    {
        /// <summary>
        /// The button of that internal name, or null.
        /// </summary>
        public ButtonDefinition this[string internalName]
        {
            get { return Items.Find(d => d.InternalName == internalName); }
        }

        public ButtonDefinition AddButtonDefinition(string DisplayName, string InternalName)
        {
            return Added(new ButtonDefinition(this, DisplayName, InternalName));
        }
    }

    public class CommandManager
    {
        public ControlDefinitions ControlDefinitions { get; } = new ControlDefinitions();
    }
}
