/*
 * Drives a floating entry button over Inventor's active view. The first UpdateEntryButtonPosition
 * call creates the button at the view's bottom-right, limited by the MDI client area. Creation
 * also subscribes to its clicks, adds the ribbon toggle and starts a 25 Hz timer that changes
 * opacity with the cursor's distance. UpdateEntryButtonVisableStatus hides or shows the button
 * based on the ribbon toggle, the panel's visibility, 3D print preview mode and whether an active
 * view exists. Clicking the button sends the login status and shows the collaboration panel.
 * Deactivate hides the button before releasing it, because the window cannot be reached after
 * release.
 */
using System;
using System.Runtime.Remoting.Channels;
using Autodesk.Inventor.Connect.EntryButton;
using Inventor;
using System.Windows;
using System.Windows.Forms;
using Timer = System.Timers.Timer;

namespace InventorConnect
{
    public partial class InventorConnectUi
    {
        /// <summary>
        /// Side of the button icon. Half of it is added to the top-left corner to get the centre
        /// used for the opacity calculation.
        /// </summary>
        private const double _iconSideLength = 64.0;
        /// <summary>
        /// Badge size used both for the cut-off edge of the fade area and for the distance offset.
        /// </summary>
        private const double _badgeDiameter = 50.0;

        /// <summary>
        /// Extra margin beyond the badge radius that sets where the fade area ends to the right and
        /// below.
        /// </summary>
        private const double _xPadding = 20.0;
        private const double _yPadding = 14.0;

        /// <summary>
        /// Size reserved for the button window. The button is placed so this rectangle ends at the
        /// view's bottom-right corner.
        /// </summary>
        private const double _rigionWidth = 77.0;
        private const double _rigionHeight = 71.0;

        /// <summary>
        /// Lowest opacity the button is given. It applies outside the fade area and is the floor
        /// inside it.
        /// </summary>
        private const double _defOpacicy = 0.5;
        /// <summary>
        /// Distance over which opacity falls from 1 down to the floor, measured beyond one and a
        /// half badge diameters from the centre.
        /// </summary>
        private const double _transparencyRange = 300.0;

        private readonly InventorConnectAddInServer _addInServer;
        private ButtonDefinition _btnDef;
        private Timer _timer;

        private double _entrybuttonCenterPosx;
        private double _entrybuttonCenterPosy;

        public InventorConnectUi(InventorConnectAddInServer addInServer)
        {
            _addInServer = addInServer;
        }

        /// <summary>
        /// A System.Timers.Timer raises Elapsed on thread-pool threads, which is why the opacity
        /// changes go through the button's Dispatcher. Setting Enabled starts it at once.
        /// </summary>
        private void InitTranparencyUpdatingTimer()
        {
            _timer = new Timer();
            _timer.Elapsed += UpdateEntryButtonTransparency;
            _timer.Interval = 40.0; // 25 Hz
            _timer.Enabled = true;
        }

        private void UnInitTranparencyUpdatingTimer()
        {
            // The null check makes repeated calls harmless.
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Dispose();
                _timer = null;
            }
        }

        #region Ribbon
        /// <summary>
        /// Pressed holds the state before this click. If it was pressed, the panel is hidden if
        /// visible, the button is hidden, and the collaboration, LMV and preview dialogs are
        /// closed. Otherwise the button is shown again. The flag is inverted at the end.
        /// </summary>
        void UserInterfaceCheckBox_OnExecute(NameValueMap Context)
        {
            if (_btnDef == null)
                return;

            if (_btnDef.Pressed)
            {
                InventorConnectWebView mainPanel = _addInServer.GetPanel();
                if (mainPanel != null)
                {
                    bool isVisible = mainPanel.IsInventorPanelVisible();
                    if (isVisible)
                    {
                        mainPanel.HideCollaborationWebView();
                        // With the panel closed, the button's effect goes back to Normal.
                        EntryButton.Instance.SetDynamicEffectAsyc(EDynamicEffect.Normal);
                    }
                }

                EntryButton.Instance.SetVisibilityAsyc(Visibility.Hidden);

                InventorConnectWebDialog collaborationDialog = _addInServer.GetCollaborationDialog();
                if (collaborationDialog != null)
                    collaborationDialog.CloseCollaborationWebDialog();

                InventorConnectExternalLMVWebDialog lmvDialog = _addInServer.GetExternalLmvDialog();
                if (lmvDialog != null)
                    lmvDialog.Close();

                InventorConnectPreviewDialog previewDialog = _addInServer.GetPreviewDialog();
                if (previewDialog != null)
                    previewDialog.Close();
            }
            else
            {
                EntryButton.Instance.SetVisibilityAsyc(Visibility.Visible);
            }

            _btnDef.Pressed = !_btnDef.Pressed;
        }
        #endregion


        /// <summary>
        /// On success, this subscribes to clicks, adds the ribbon toggle and starts the opacity
        /// timer. UpdateEntryButtonPosition calls it only while Instance is null.
        /// </summary>
        private bool _InitializeEntryButton(Inventor.Application inventorApplication, double top, double left)
        {
            bool ret = EntryButton.Initialize(inventorApplication, top, left);

            if (ret)
            {
                EntryButton.Instance.Clicked += EntryButton_Clicked;

                AddUserInterfaceCheckBox();

                InitTranparencyUpdatingTimer();
            }

            return ret;
        }

        /// <summary>
        /// The handler is removed before Uninitialize, because afterwards Instance is null and can
        /// no longer be reached.
        /// </summary>
        private void _UninitializeEntryButton()
        {
            if (EntryButton.Instance != null)
            {
                EntryButton.Instance.Clicked -= EntryButton_Clicked;
                EntryButton.Uninitialize();
                RemoveUserInterfaceCheckBox();

                UnInitTranparencyUpdatingTimer();
            }
        }

        public void Deactivate()
        {
            // Hides first, because after uninitializing EntryButton.Instance is null and the window can
            // no longer be reached.
            if (EntryButton.Instance != null)
                EntryButton.Instance.SetVisibilityAsyc(Visibility.Hidden);
            _UninitializeEntryButton();
        }

        /// <summary>
        /// NewEvent becomes Normal when the panel is visible and stays NewEvent when it is hidden,
        /// and nothing happens if there is no panel. Other effects are passed through unchanged.
        /// All exceptions are swallowed.
        /// </summary>
        public void SetEntryButtonState(EDynamicEffect de)
        {
            try
            {
                if (de == EDynamicEffect.NewEvent)
                {
                    if (_addInServer != null)
                    {
                        InventorConnectWebView mainPanel = _addInServer.GetPanel();
                        if (mainPanel != null)
                        {
                            if (mainPanel.IsInventorPanelVisible())
                            {
                                EntryButton.Instance.SetDynamicEffectAsyc(EDynamicEffect.Normal);
                            }
                            else
                            {
                                EntryButton.Instance.SetDynamicEffectAsyc(EDynamicEffect.NewEvent);
                            }
                        }
                    }
                }
                else
                    EntryButton.Instance.SetDynamicEffectAsyc(de);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Acts only while the ribbon toggle is pressed and both the panel and the communicator
        /// exist. The button is hidden and the timer stopped when the panel counts as visible or
        /// print preview is active. Otherwise it is shown with the timer running if there is an
        /// active view, and hidden if there is none. Exceptions are swallowed.
        /// </summary>
        public void UpdateEntryButtonVisableStatus(bool fromOnHide = false)
        {
            try
            {
                if (_addInServer != null && _btnDef != null && _btnDef.Pressed)
                {
                    InventorConnectWebView mainPanel = _addInServer.GetPanel();
                    InventorConnectLwsCommunicator lws = _addInServer.GetLwsCommunicator();

                    if (mainPanel != null && lws != null)
                    {
                        bool isPanelVisible = mainPanel.IsInventorPanelVisible();
                        // With fromOnHide, the panel counts as hidden even if it still reports
                        // itself visible.
                        if (fromOnHide)
                        {
                            if (isPanelVisible)
                                isPanelVisible = false;
                        }
                        if (isPanelVisible || lws.IsIn3DPrintPreviewMode())
                        {
                            EntryButton.Instance.SetDynamicEffectAsyc(EDynamicEffect.Normal);
                            EntryButton.Instance.SetVisibilityAsyc(Visibility.Hidden);
                            _timer.Stop();
                        }
                        else
                        {
                            Inventor.Application invApp = _addInServer.GetInventorApp();
                            if (invApp != null)
                            {
                                Inventor.View activeView = invApp.ActiveView;
                                if (activeView != null)
                                {
                                    EntryButton.Instance.SetVisibilityAsyc(Visibility.Visible);
                                    _timer.Start();
                                }
                                else
                                {
                                    EntryButton.Instance.SetVisibilityAsyc(Visibility.Hidden);
                                    _timer.Stop();
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }


        public void UpdateEntryButtonPosition()
        {
            double width = _rigionWidth;
            double height = _rigionHeight;

            // The region size is widened by twice the amount Unscale removed. If Unscale turns 77
            // into 61.6, the width becomes 61.6 + 2 × 15.4 = 92.4, and if it leaves 77 unchanged,
            // the width stays 77.
            DPI.Unscale(ref width, ref height);
            width += (_rigionWidth - width) * 2;
            height += (_rigionHeight - height) * 2;

            if (_addInServer != null)
            {
                Inventor.Application invApp = _addInServer.GetInventorApp();
                Inventor.View activeView = invApp.ActiveView;

                // hide button if no active view
                if (activeView != null)
                {
                    int x, y, width1, height1;
                    invApp.GetMDIClientAreaExtents(out x, out y, out width1, out height1);
                    double left_limit = y + height1 - width;
                    double top_limit = x + width1 - height;

                    // This aligns the region's bottom-right corner with the view's bottom-right
                    // corner. The result is then clamped to the limits from the MDI extents.
                    double left_real = activeView.Left + activeView.Width - width;
                    double top_real = activeView.Top + activeView.Height - height;

                    if (top_real > top_limit)
                        top_real = top_limit;
                    if (left_real > left_limit)
                        left_real = left_limit;

                    // The clamped value is used when the view is larger than the region or starts
                    // beyond that value. Otherwise the view's own top-left corner is used.
                    double top_local = (activeView.Height > height || activeView.Top > top_real) ? top_real : activeView.Top;
                    double left_local = (activeView.Width > width || activeView.Left > left_real) ? left_real : activeView.Left;

                    // The centre is saved before the second Unscale, so it stays in the same units
                    // as the cursor position read in UpdateEntryButtonTransparency.
                    _entrybuttonCenterPosx = left_local + _iconSideLength/2;
                    _entrybuttonCenterPosy = top_local + _iconSideLength/2;

                    DPI.Unscale(ref left_local, ref top_local);

                    // The first call creates the button at this spot, and later calls only move
                    // it.
                    if (EntryButton.Instance == null)
                        _InitializeEntryButton(invApp, top_local, left_local);
                    else
                    {
                        EntryButton.Instance.Left = left_local;
                        EntryButton.Instance.Top = top_local;
                    }
                }
                UpdateEntryButtonVisableStatus();
            }
            else
            {
                if (EntryButton.Instance != null)
                    EntryButton.Instance.SetVisibilityAsyc(Visibility.Hidden);
            }
        }

        /// <summary>
        /// To the right of or below the fade area, the opacity is the floor. Otherwise the distance
        /// from the centre minus 75 is scaled across 300. For example, a cursor 175 away gives
        /// range 100, so the opacity is 200/300 ≈ 0.67. Beyond 225, the floor applies. Within 75,
        /// the value goes above 1 and is passed on as computed.
        /// </summary>
        public void UpdateEntryButtonTransparency(object source, System.Timers.ElapsedEventArgs e)
        {
            if (EntryButton.Instance != null)
            {
                DPI.CurPOINT cursorPt;
                DPI.GetCursorPos(out cursorPt);

                int x = cursorPt.X;
                int y = cursorPt.Y;

                double windowPosx = _entrybuttonCenterPosx + _badgeDiameter/2 + _xPadding; //badge diameter
                double windowPosy = _entrybuttonCenterPosy + _badgeDiameter/2 + _yPadding;
                if (x > windowPosx || y > windowPosy)
                {
                    EntryButton.Instance.SetTransparencyAsyc(_defOpacicy);
                    return;
                }

                double dX = x - _entrybuttonCenterPosx;
                double dY = y - _entrybuttonCenterPosy;
                double range = Math.Sqrt(dX*dX + dY*dY) - _badgeDiameter/2 - _badgeDiameter;
                if (range < _transparencyRange)
                {
                    double newVal = (_transparencyRange - range)/_transparencyRange;
                    if (newVal < _defOpacicy)
                        newVal = _defOpacicy;

                    EntryButton.Instance.SetTransparencyAsyc(newVal);
                    return;
                }

                EntryButton.Instance.SetTransparencyAsyc(_defOpacicy);
            }
        }

        private void EntryButton_Clicked()
        {
            try
            {
                if (_addInServer != null)
                {
                    InventorConnectLwsCommunicator lws = _addInServer.GetLwsCommunicator();
                    if (lws != null)
                        lws.SendAuthStatus(); // send status: login or not

                    InventorConnectWebView mainPanel = _addInServer.GetPanel();
                    if (mainPanel != null)
                    {
                        mainPanel.ShowCollaborationWebView();
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString());
            }
        }
    }
}
