/*
 * Previews a collaboration file's SVF output in a named Inventor web browser dialog.
 * PreviewDesignShare calls CreatePreviewDialog, searches the SVF folder for the first .svf file,
 * and builds a viewer URL. That URL points at the server copy of the file and adds Inventor's
 * language code when there is one. The dialog is then titled with the folder name, navigated and
 * shown. On closing, the kBefore notification saves the dialog's rectangle through the UI
 * configuration, and the kAfter notification calls Close.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Inventor;

namespace InventorConnect
{
    public partial class InventorConnectPreviewDialog
    {
        private const string _internalName = "InventorConnectPreviewDialog";
        private readonly InventorConnectAddInServer _addInServer;

        private WebBrowserDialog _webBrowserDialog;
        WebBrowserDialogEvents _webBrowserDialogEvents;

        public InventorConnectPreviewDialog(InventorConnectAddInServer addInServer)
        {
            _addInServer = addInServer;
            _webBrowserDialog = null;
            _webBrowserDialogEvents = null;
        }

        /// <summary>
        /// Finds the dialog by name or adds it. Unlike the LMV dialog class, nothing is cached here
        /// and exceptions pass to the caller.
        /// </summary>
        WebBrowserDialog GetWebBrowserDialog()
        {
            WebBrowserDialog webBrowserDialog = null;
            if (_addInServer != null)
            {
                Inventor.Application invApp = _addInServer.GetInventorApp();
                if (invApp != null)
                {
                    WebBrowserDialogs oDialogs = invApp.WebBrowserDialogs;
                    webBrowserDialog = oDialogs[_internalName];
                    // check not null
                    if (webBrowserDialog == null)
                        webBrowserDialog = oDialogs.Add(_internalName, false);
                }
            }
            return webBrowserDialog;
        }

        public void PreviewDesignShare(InventorConnectCollaborationFile collaborationFile)
        {
            CreatePreviewDialog();
            try
            {
                // If the folder does not exist, GetFiles throws, and the exception is caught and
                // shown below. The search covers subfolders, but only the first match's file name
                // is used.
                string[] svfFiles = Directory.GetFiles(collaborationFile.GetFullPathOfSvfDataDirectory(), "*.svf", SearchOption.AllDirectories);
                // When no .svf file is found, the dialog is neither navigated nor shown, and no
                // message appears.
                if (svfFiles.Length > 0)
                {
                    // For folder "abc" and file "m.svf", the query becomes
                    // svf=<server>/invconnect-plugin/abc/output/1/m.svf, followed by
                    // &language=<code> when a code is present.
                    string url =  ServerData.GetServerUrl() + "/invconnect-plugin/viewer3d.html?svf=";
                    url += ServerData.GetServerUrl() + "/invconnect-plugin/" + collaborationFile.GetSvfDataFolderName()
                           + "/output/1/" + Path.GetFileName(svfFiles[0]);

                    Inventor.Application invApp = _addInServer.GetInventorApp();
                    if (invApp != null && !string.IsNullOrEmpty(invApp.LanguageCode))
                        url += "&language=" + invApp.LanguageCode;

                    _webBrowserDialog.Title = collaborationFile.GetSvfDataFolderName();
                    _webBrowserDialog.Navigate(url);

                    _webBrowserDialog.Visible = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        private void WebBrowserDialogEvents_OnClose(Inventor.EventTimingEnum beforeOrAfter, Inventor.NameValueMap context,
                                                    out Inventor.HandlingCodeEnum handlingCode)
        {
            handlingCode = Inventor.HandlingCodeEnum.kEventHandled;
            // On kBefore the dialog still exists, so its rectangle is saved here. On kAfter it is
            // closed, and any other timing does nothing.
            if (beforeOrAfter == EventTimingEnum.kBefore)
            {
                _addInServer.GetUIConfigration().WritePreviewDialogSetting(new UIRect()
                {
                    Top = _webBrowserDialog.Top, Left = _webBrowserDialog.Left, Height = _webBrowserDialog.Height, Width = _webBrowserDialog.Width
                });
            }
            else if (beforeOrAfter == EventTimingEnum.kAfter)
            {
                Close();
            }
        }
    }
}
