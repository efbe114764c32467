/*
 * Manages the Inventor Connect side panel, a dockable window with a web browser that loads
 * panel.html from the server. ShowCollaborationWebView finds or creates the window and navigates
 * it on first use. It applies the saved docking state and size once, and hides the entry button
 * while the panel is visible; HideCollaborationWebView shows the button again.
 * DestroyCollaborationWebView saves the panel's layout through the UI configuration and deletes
 * the window, so the next show starts from scratch.
 */
using Inventor;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;

namespace InventorConnect
{
    public class InventorConnectWebView 
    {
        private readonly InventorConnectAddInServer _addInServer;
        private UserInterfaceManager _uiMgr;
        private DockableWindows _dockableWindows;
        private WebBrowserDockableWindow _collaborationPanel;
        private bool _firstTimeToShow;

        /// <summary>
        /// A Win32 call that repaints a window immediately when it has a pending update region. It
        /// is used to refresh the panel's browser host.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool UpdateWindow(IntPtr hWnd);

        public InventorConnectWebView(InventorConnectAddInServer invConAddInApp)
        {
            _addInServer = invConAddInApp;
            _uiMgr = null;
            _dockableWindows = null;
            _collaborationPanel = null;
        }

        /// <summary>
        /// Does nothing while a panel is already held. Otherwise it reuses a dockable window
        /// already registered under the internal name InventorConnectCefView, or adds a new one.
        /// The window gets no title bar and no visibility check box, and cannot dock at the bottom
        /// or left. _firstTimeToShow is set so that ShowCollaborationWebView applies the saved
        /// layout once for this window.
        /// </summary>
        private void CreateCollaborationWebView()
        {  
            try
            {
                if (_collaborationPanel == null)
                {
                    string strTitleBar = Properties.Resources.PanelName;
                    if (_addInServer != null)
                    {
                        Inventor.Application inventorApp = _addInServer.GetInventorApp();
                        if (inventorApp != null)
                        {
                            _uiMgr = inventorApp.UserInterfaceManager;
                            _dockableWindows = _uiMgr.DockableWindows;

                            foreach (DockableWindow docWin in _dockableWindows)
                            {
                                if (docWin != null && docWin.InternalName == "InventorConnectCefView")
                                {
                                    _collaborationPanel = docWin as WebBrowserDockableWindow;
                                }
                            }

                            if (_collaborationPanel == null)
                            {
                                const string productID = "5109C244-DC4C-4D88-A966-3F4ABEBFDDF1";
                                _collaborationPanel = _dockableWindows.AddWithWebBrowser(productID, 
                                    "InventorConnectCefView", strTitleBar );
                            }
                        }
                    }

                    if (_collaborationPanel != null)
                    {
                        _collaborationPanel.ShowTitleBar = false;
                        _collaborationPanel.ShowVisibilityCheckBox = false;
                        _collaborationPanel.DisabledDockingStates = DockingStateEnum.kDockBottom | DockingStateEnum.kDockLeft;
                        _firstTimeToShow = true;
                    }
                }
            }
            catch( Exception e )
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Saves the docking state and geometry, then hides and deletes the window. All references
        /// are cleared afterwards so that ShowCollaborationWebView creates a new window.
        /// </summary>
        public void DestroyCollaborationWebView()
        {
            try
            {
                if ( _collaborationPanel != null )
                {
                    _addInServer.GetUIConfigration().WriteDockablePanelSetting(_collaborationPanel.DockingState,
                        new UIRect
                        {
                            Top = _collaborationPanel.Top, Left = _collaborationPanel.Left,
                            Height = _collaborationPanel.Height, Width = _collaborationPanel.Width
                        }
                    );
                    HideCollaborationWebView();
                    _collaborationPanel.Delete();
                }
                _uiMgr = null;
                _dockableWindows = null;
                _collaborationPanel = null;
            }
            catch(Exception e )
            {
                MessageBox.Show(e.ToString());
            }
        }

        private void NavigateToUrl()
        {
             try
             {
                if (_collaborationPanel != null)
                {
                    String strPanelUrl = ServerData.GetServerUrl() + "/invconnect-plugin/panel.html";
                    Process process = Process.GetCurrentProcess();
                    // Produces panel.html?pid=<process id>&port=<socket port>, with &language=
                    // appended when Inventor reports a language code.
                    string strUrl = strPanelUrl + "?pid=" + process.Id + "&port=" + ServerData.SocketPort;
                    
                    Inventor.Application inventorApp = _addInServer.GetInventorApp();
                    if (inventorApp != null && !String.IsNullOrEmpty(inventorApp.LanguageCode))
                    {    
                        strUrl += "&language=" + inventorApp.LanguageCode;
                    }
                    _collaborationPanel.Navigate( strUrl );
                }
            }
            catch( Exception e )
            {
                MessageBox.Show(e.ToString());
            }
        }
        /// <summary>
        /// Navigation happens only when the window is created here, so showing an existing panel
        /// keeps its current page.
        /// </summary>
        public void ShowCollaborationWebView()
        {
            try
            {
                if (_collaborationPanel == null)
                {
                    CreateCollaborationWebView();
                    NavigateToUrl();
                }

                if (_collaborationPanel != null)
                {
                    if (_firstTimeToShow)
                    {
                        UIRect rect = new UIRect();
                        // Defaults for when no settings section is available;
                        // ReadDockablePanelSetting overwrites them otherwise.
                        DockingStateEnum dockState = DockingStateEnum.kDockRight;
                        _addInServer.GetUIConfigration().ReadDockablePanelSetting( ref dockState, ref rect );
                        // Zero height and width mean no saved size, as with the stored default "0
                        // 0 0 0". The panel then takes the view's height and a third of the view's
                        // width, clamped to 343..507. A view 1200 wide gives 400; 900 gives 300,
                        // raised to 343; 1800 gives 600, cut to 507.
                        if (rect.Height == 0 && rect.Width == 0 && _addInServer.GetView() != null)
                        {
                            rect.Height = _addInServer.GetView().Height;
                            rect.Width = Math.Min(507, Math.Max(343, _addInServer.GetView().Width / 3));
                        }

                        _collaborationPanel.DockingState = dockState;
                        // A floating panel is moved and sized in one call. A docked panel takes
                        // only positive dimensions, because zero means nothing was saved.
                        if (dockState == DockingStateEnum.kFloat)
                        {
                            _collaborationPanel.Move(rect.Top, rect.Left, rect.Height, rect.Width);
                        }
                        else
                        {
                            if (rect.Height > 0)
                            {
                                _collaborationPanel.Height = rect.Height;
                            }

                            if (rect.Width > 0)
                            {
                                _collaborationPanel.Width = rect.Width;
                            }
                        }
                        _firstTimeToShow = false;
                    }
                    _collaborationPanel.Visible = true;
                    // The entry button stays hidden while the panel is showing.
                    _addInServer.UpdateEntryButtonVisableStatus(false);
                }
            }
            catch ( Exception e )
            {
                MessageBox.Show(e.ToString());
            }
        }

        public void HideCollaborationWebView()
        {
            try
            {
                if ( _collaborationPanel != null)
                {
                    _collaborationPanel.Visible = false;
                    _addInServer.UpdateEntryButtonVisableStatus(true);
                }
            }
            catch(Exception e )
            {
                MessageBox.Show(e.ToString());
            }
        }

        public Boolean IsInventorPanelVisible()
        {
            if (_collaborationPanel == null)
            {
                return false;
            }

            return _collaborationPanel.Visible;
        }

        /// <summary>
        /// Compares references, so if the panel has not been created and docWin is null, this
        /// returns true.
        /// </summary>
        public bool IsPanelWindow( DockableWindow docWin )
        {
            if (docWin == _collaborationPanel)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Forces an immediate repaint of the panel through its window handle, and only while the
        /// panel is visible.
        /// </summary>
        public void UpdateInventorConnectDockableWindow()
        {
            if (_collaborationPanel != null && _collaborationPanel.Visible)
            {
                UpdateWindow((IntPtr) _collaborationPanel.HWND);
            }
        }
    }
}
