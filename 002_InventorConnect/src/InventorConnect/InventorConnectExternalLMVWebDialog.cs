/*
 * Shows the server's viewer3D page in a named Inventor web browser dialog. NavigateToUrl calls
 * Create, navigates to the viewer with the caller's string appended as the query, and brings a
 * reused dialog back from the minimized state. It then places the dialog 50 units right and down
 * from the active view, sizes it to match the view, and makes it visible. The close handler marks
 * the event as handled and calls Close. Every error is reported in a message box rather than
 * thrown.
 */
using System;
using System.Windows.Forms;
using Inventor;

namespace InventorConnect
{
    public partial class InventorConnectExternalLMVWebDialog
    {
        /// <summary>
        /// Inventor's WebBrowserDialogs collection is keyed by this name, so looking it up again
        /// returns the same dialog.
        /// </summary>
        private const string _internalName = "InventorConnectExternalLMVDialog";
        private readonly InventorConnectAddInServer _addInServer;

        private WebBrowserDialog _webBrowserDialog;
        WebBrowserDialogEvents _webBrowserDialogEvents;

        public InventorConnectExternalLMVWebDialog(InventorConnectAddInServer addInServer)
        {
            _addInServer = addInServer;
            _webBrowserDialog = null;
            _webBrowserDialogEvents = null;
        }

        /// <summary>
        /// Looks up the dialog by name and adds it if the lookup gave null, storing the result in
        /// _webBrowserDialog. If an exception occurs, the field is returned as it stood, which can
        /// be null or the earlier dialog.
        /// </summary>
        private WebBrowserDialog GetDialog()
        {
            try
            {
                if (_addInServer != null)
                {
                    Inventor.Application invApp = _addInServer.GetInventorApp();
                    if (invApp != null)
                    {
                        WebBrowserDialogs oDialogs = invApp.WebBrowserDialogs;
                        _webBrowserDialog = oDialogs[_internalName];
                        // check not null
                        if (_webBrowserDialog == null)
                            _webBrowserDialog = oDialogs.Add(_internalName, false);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                return _webBrowserDialog;
            }
            return _webBrowserDialog;
        }

        public void NavigateToUrl(string url)
        {
            try
            {
                // This is recorded before Create, so the restore from minimized below applies only
                // to a dialog that already existed.
                bool flagWebDialogNullBefore = (_webBrowserDialog == null);
                Create();
                if (_webBrowserDialog != null)
                {
                    string viewerUrl = ServerData.GetServerUrl() + "/invconnect-plugin/viewer3D.html";
                    // The argument is appended unchanged after "?". For example, "svf=x" gives
                    // ".../invconnect-plugin/viewer3D.html?svf=x".
                    _webBrowserDialog.Navigate(viewerUrl + "?" + url);

                    // restore window state
                    if (!flagWebDialogNullBefore && _webBrowserDialog.WindowState == WindowsSizeEnum.kMinimize)
                        _webBrowserDialog.WindowState = WindowsSizeEnum.kNormalWindow;

                    if (_addInServer != null)
                    {
                        Inventor.Application invApp = _addInServer.GetInventorApp();
                        if (invApp != null)
                        {
                            if (invApp.ActiveView != null) // for null active view, must not change the rect of external window
                            {
                                // The dialog takes the view's size but starts 50 units right and
                                // down of its top-left corner, so it reaches 50 units past the
                                // view's bottom-right corner.
                                _webBrowserDialog.Left = invApp.ActiveView.Left + 50;
                                _webBrowserDialog.Top = invApp.ActiveView.Top + 50;
                                _webBrowserDialog.Height = invApp.ActiveView.Height;
                                _webBrowserDialog.Width = invApp.ActiveView.Width;
                            }
                            // The dialog is shown even when there is no active view, and in that
                            // case it keeps its previous rectangle.
                            _webBrowserDialog.Visible = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        private void WebBrowserDialogEvents_OnClose(Inventor.EventTimingEnum BeforeOrAfter, Inventor.NameValueMap Context,
                                                    out Inventor.HandlingCodeEnum HandlingCode)
        {
            // The close is reported as handled before Close runs.
            HandlingCode = Inventor.HandlingCodeEnum.kEventHandled;
            Close();
        }
    }
}
