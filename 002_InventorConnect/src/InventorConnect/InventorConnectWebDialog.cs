/*
 * Hosts the design-share dialog, an Inventor web browser dialog that shows an HTML page from the
 * server. Each time the dialog is shown for a document, a session id links a thumbnail bitmap of
 * the active view, the query string of the page URL, and any collaboration files recorded under
 * that id in InventorConnectCollaborationFile.MapSessionIdAndCollaborationFile.
 * ShowCollaborationWebDialog chooses or renews the session id, creates the dialog and navigates
 * it. When the dialog closes, its geometry is saved before the close and the session's files are
 * deleted after it. Errors are shown in a message box rather than passed back to Inventor.
 */
using System;
using System.IO;
using System.Diagnostics;

using System.Runtime.InteropServices;
using Inventor;
using System.Windows.Forms;

namespace InventorConnect
{
    public partial class InventorConnectWebDialog
    {
        private readonly InventorConnectAddInServer _addInServer;
        private WebBrowserDialogs _webBrowserDialogs;
        private WebBrowserDialog _webBrowserDialog;
        private WebBrowserDialogEvents _webBrowserDialogEvents;
        /// <summary>
        /// The base page to load. It starts as dialog.html and changes only through SetUrl.
        /// </summary>
        private String _strUrl;
        /// <summary>
        /// Identifies one share session: it names the thumbnail file and is the key into the
        /// collaboration-file map. It is null between sessions.
        /// </summary>
        private string _sessionId;
        private string _designShareFullFileName;

        public InventorConnectWebDialog(InventorConnectAddInServer addInServer)
        {
            _addInServer = addInServer;
            _webBrowserDialogs = null;
            _webBrowserDialog = null;
            _webBrowserDialogEvents = null;
            _strUrl = ServerData.GetServerUrl() + "/invconnect-plugin/dialog.html";
        }

        /// <summary>
        /// Ignores a URL unless its lower-case form starts with the plugin folder on the server and
        /// ends with .html, so a rejected value keeps the previous page. An accepted URL is stored
        /// in lower case.
        /// </summary>
        public void SetUrl( String strUrl )
        {
            if (strUrl != null)
            {
                String strPluginUrl = ServerData.GetServerUrl() + "/invconnect-plugin/";
                if (strUrl.ToLower().StartsWith(strPluginUrl) && strUrl.ToLower().EndsWith(".html"))
                {
                    _strUrl = strUrl.ToLower();
                }
            }
        }

        /// <summary>
        /// Builds the query string the page reads: process id, socket port, document file name,
        /// that name without its extension as the share title, the thumbnail's file name, the
        /// session id and, when Inventor reports one, its language code. For C:\Work\Bracket.ipt
        /// this gives document-name=Bracket.ipt and share-title=Bracket. _designShareFullFileName
        /// and _sessionId must be set first. A null session id makes EscapeDataString throw, and
        /// the catch turns that into a message box.
        /// </summary>
        private void NavigateToUrl()
        {
            try
            {
                if (_webBrowserDialog != null)
                {
                    // The thumbnail is written before navigating, so the file named in
                    // document-thumb already exists when the page loads.
                    GenerateThumbnailOfActiveView();
                    Process process = Process.GetCurrentProcess();
                    string pidStr = "pid=" + Uri.EscapeDataString("" + process.Id);
                    string docFileName = Path.GetFileName(_designShareFullFileName);
                    string docNameStr = "document-name=" + Uri.EscapeDataString(docFileName);
                    
                    string docFileNameWithoutExt = Path.GetFileNameWithoutExtension(docFileName);
                    string shareTitle = "share-title=" + Uri.EscapeDataString(docFileNameWithoutExt);

                    string docThumb = Path.GetFileName(GenerateFullFilePathOfThumbnail());
                    string docThumbStr = "document-thumb=" + Uri.EscapeDataString(docThumb);
                    string sessionIdStr = "session-id=" + Uri.EscapeDataString(_sessionId);
                    string socketPortStr = "port=" + Uri.EscapeDataString(ServerData.SocketPort);
                    
                    string strUrl = _strUrl + "?" + pidStr + "&" + socketPortStr + "&" + docNameStr + "&" + shareTitle + "&" + docThumbStr + "&" + sessionIdStr;
                    
                    Inventor.Application inventorApp = _addInServer.GetInventorApp();
                    if (inventorApp != null && !String.IsNullOrEmpty(inventorApp.LanguageCode))
                    {    
                        strUrl += "&language=" + Uri.EscapeDataString(inventorApp.LanguageCode);
                    }
                    
                    _webBrowserDialog.Navigate(strUrl);
                }
            }
            catch( Exception e )
            {
                MessageBox.Show(e.ToString());
            }
        }

        public static string GenerateInventorConnectPlugInDataTmpDirectory()
        {
            // The trailing backslash lets callers append a file name directly.
            string strDir = ServerData.LwsDocStorePath() + "\\Inventor Connect\\Temp\\";
            if (!Directory.Exists(strDir))
            {
                Directory.CreateDirectory(strDir);
            }

            return strDir;
        }

        /// <summary>
        /// Saves a 110 by 110 bitmap of the active view to the session's thumbnail path, deleting
        /// any earlier file first. The 3D indicator is switched off during the capture so it does
        /// not appear in the image. The finally block restores the user's setting even if the save
        /// fails.
        /// </summary>
        private void GenerateThumbnailOfActiveView()
        {
            if (_addInServer != null)
            {
                Inventor.Application inventorApp = _addInServer.GetInventorApp();
                if (inventorApp != null)
                {
                    bool oldShow3DIndicatorState = inventorApp.GeneralOptions.Show3DIndicator;

                    inventorApp.GeneralOptions.Show3DIndicator = false;
                    // If the option does not read back as changed, MakeSureShow3DIndicatorIs keeps
                    // setting it until it does.
                    if (inventorApp.GeneralOptions.Show3DIndicator)
                    {
                        MakeSureShow3DIndicatorIs(false);
                    }

                    try
                    {
                        string fileName = GenerateFullFilePathOfThumbnail();

                        if (inventorApp.ActiveView != null)
                        {
                            if (File.Exists(fileName))
                            {
                                File.Delete(fileName);
                            }
                            inventorApp.ActiveView.SaveAsBitmap(fileName, 110, 110);
                        }
                    }
                    finally
                    {
                        inventorApp.GeneralOptions.Show3DIndicator = oldShow3DIndicatorState;
                        if (inventorApp.GeneralOptions.Show3DIndicator != oldShow3DIndicatorState)
                        {
                            MakeSureShow3DIndicatorIs(oldShow3DIndicatorState);
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Returns "&lt;temp directory&gt;&lt;session id&gt;.bmp". If the temp directory cannot be
        /// created, it shows the error and returns null. A null session id gives a file named just
        /// ".bmp".
        /// </summary>
        private string GenerateFullFilePathOfThumbnail()
        {
            string fileName = null;
            try
            {
                string docName = _sessionId + ".bmp";
                fileName = GenerateInventorConnectPlugInDataTmpDirectory() + docName;
            }
            catch( Exception ex )
            {
                string msgBoxStr = "Thumbnail creation is failing!  This is the name of the thumbnail:  " + fileName;
                MessageBox.Show(msgBoxStr);
                MessageBox.Show(ex.ToString());
                return fileName;
            }
            return fileName;
        }

        private void MakeSureShow3DIndicatorIs(bool show3DIndicator)
        {
            if (_addInServer != null)
            {
                Inventor.Application inventorApp = _addInServer.GetInventorApp();
                if (inventorApp != null)
                {
                    while (inventorApp.GeneralOptions.Show3DIndicator != show3DIndicator)
                    {
                        inventorApp.GeneralOptions.Show3DIndicator = show3DIndicator;
                    }
                }
            }
        }
        
        /// <summary>
        /// A new session id is created when no dialog exists or the file name differs. Showing the
        /// same file again while the dialog exists keeps the id. Example: showing A creates g1;
        /// showing A again keeps g1 and re-navigates; showing B first deletes g1's files and then
        /// creates g2. When no dialog exists nothing is deleted, because the close handler has
        /// already cleaned up and cleared the session.
        /// </summary>
        public void ShowCollaborationWebDialog( string designShareFullFileName )
        {
            try
            {
                if (_webBrowserDialog != null)
                {
                    if (_designShareFullFileName != designShareFullFileName)
                    {
                        DeleteSvfFiles();
                    }
                }

                if (_webBrowserDialog == null || _designShareFullFileName != designShareFullFileName)
                {
                    _sessionId = Guid.NewGuid().ToString();
                }
                
                CreateCollaborationWebDialog();
                if (_webBrowserDialog != null)
                {
                    // The file name is stored before NavigateToUrl because the query string is
                    // built from it.
                    _designShareFullFileName = designShareFullFileName;
                    NavigateToUrl();
                    _webBrowserDialog.Visible = true;
                }
            }
            catch(Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Removes the current session's SVF data directory, its collaboration file and its map
        /// entry, then its thumbnail. An exception stops the remaining steps and is shown to the
        /// user.
        /// </summary>
        private void DeleteSvfFiles()
        {
            try
            {
                if (_sessionId != null && InventorConnectCollaborationFile.MapSessionIdAndCollaborationFile.ContainsKey(_sessionId))
                {
                    InventorConnectCollaborationFile collaborationFile = InventorConnectCollaborationFile.MapSessionIdAndCollaborationFile[_sessionId];
                    if (collaborationFile != null)
                    {
                        if (Directory.Exists(collaborationFile.GetFullPathOfSvfDataDirectory()))
                        {
                            Directory.Delete(collaborationFile.GetFullPathOfSvfDataDirectory(), true);
                        }

                        if (File.Exists(collaborationFile.GetFullPathOfCollaborationFile()))
                        {
                            File.Delete(collaborationFile.GetFullPathOfCollaborationFile());
                        }
                        InventorConnectCollaborationFile.MapSessionIdAndCollaborationFile.Remove(_sessionId);
                    }
                }
                
                if (File.Exists(GenerateFullFilePathOfThumbnail()))
                {
                    File.Delete(GenerateFullFilePathOfThumbnail());
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Goes through every recorded collaboration file, then through every session's thumbnail.
        /// Each item has its own try, so one failure does not stop the rest, and those per-item
        /// errors are discarded. The map entries themselves are left in place.
        /// </summary>
        public void DeleteAllCollaborationFiles()
        {
            try
            {
                foreach (InventorConnectCollaborationFile collaborationFile in InventorConnectCollaborationFile.MapSessionIdAndCollaborationFile.Values)
                {
                    if (collaborationFile != null)
                    {
                        try
                        {
                            if (Directory.Exists(collaborationFile.GetFullPathOfSvfDataDirectory()))
                            {
                                Directory.Delete(collaborationFile.GetFullPathOfSvfDataDirectory(), true);
                            }

                            if (File.Exists(collaborationFile.GetFullPathOfCollaborationFile()))
                            {
                                File.Delete(collaborationFile.GetFullPathOfCollaborationFile());
                            }
                        }
                        catch (Exception ex)
                        {
                            ex.ToString();
                        }
                    }
                }

                foreach (string sessionId in InventorConnectCollaborationFile.MapSessionIdAndCollaborationFile.Keys)
                {
                    if (sessionId != null)
                    {
                        try
                        {
                            // GenerateFullFilePathOfThumbnail reads _sessionId, so _sessionId is
                            // set to each key in turn. Afterwards it holds the last key visited.
                            _sessionId = sessionId;
                            if (File.Exists(GenerateFullFilePathOfThumbnail()))
                            {
                                File.Delete(GenerateFullFilePathOfThumbnail());
                            }
                        }
                        catch (Exception ex)
                        {
                            ex.ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }


        /// <summary>
        /// Before the close, the dialog's position and size are saved while they can still be read.
        /// After the close, the session's files are deleted, which needs _sessionId. Only then are
        /// the id and file name cleared and CloseCollaborationWebDialog called.
        /// </summary>
        private void WebBrowserDialogEvents_OnClose(EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode)
        {
            HandlingCode = HandlingCodeEnum.kEventNotHandled;
            if (BeforeOrAfter == EventTimingEnum.kBefore)
            {
                _addInServer.GetUIConfigration().WriteDesignShareDialogSetting(
                    new UIRect 
                    { 
                        Top = _webBrowserDialog.Top, Left = _webBrowserDialog.Left, 
                        Height = _webBrowserDialog.Height, Width = _webBrowserDialog.Width
                    }
                );
            }
            else if (BeforeOrAfter == EventTimingEnum.kAfter)
            {
                DeleteSvfFiles();
                _designShareFullFileName = null;
                _sessionId = null;
                CloseCollaborationWebDialog();
            }
        }
    }
}
