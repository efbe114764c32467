/*
 * Bridges an Inventor add-in and a local WebSocket server, turning JSON event packets from the
 * socket into Inventor UI actions and sending announcement, heartbeat, auth and collaboration
 * packets back. Connect builds the socket in Init, which hooks the open, message and close
 * handlers, then sends an announcement, a heartbeat and a plugin check. Each incoming message is
 * read first as PacketBase to pick the event, then parsed again into the typed packet for that
 * event and passed to a Received method. Those methods share the design share document, its full
 * file name and a dirty flag that Inventor change, undo and redo callbacks raise and
 * collaboration-file creation clears. Nearly every method catches its own exceptions and shows
 * them in a message box rather than letting them escape.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AddinNETFramework;
using InventorConnect.Properties;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Windows.Forms;

using WebSocketSharp;

namespace InventorConnect
{
    public partial class InventorConnectLwsCommunicator
    {
        /// <summary>
        /// Send mode passed to SendEvent by every Send method here: true routes through SendAsync
        /// with OnSendCompleted as the callback, false through the blocking Send.
        /// </summary>
        private const bool _isAsync = true;

        /// <summary>
        /// Help context id handed to ShowHelp when the user answers Yes in either the
        /// unsupported-document or the unsupported-environment message box.
        /// </summary>
        private const string _aboutDesignShare = "ABOUTDESIGNSHARE";

        /// <summary>
        /// HResult that ShowDocumentNotNamedMessage compares against when Save throws; a match
        /// suppresses the error box and the method simply returns false.
        /// </summary>
        private const int _userCancelled = -2147467259;

        /// <summary>
        /// Source of the Inventor application, the dialogs, the panel and the entry-button UI;
        /// read-only, so every method talks to the same add-in server for this communicator's
        /// lifetime.
        /// </summary>
        private readonly InventorConnectAddInServer _addInServer;

        /// <summary>
        /// Current socket; Init replaces it with a new instance on each connect attempt, and
        /// ConnectEvent, SendEvent and CloseEvent do nothing while it is null.
        /// </summary>
        private WebSocket _webSocket = null;
        /// <summary>
        /// Created on first use by GetLoginManager and reused afterward.
        /// </summary>
        private LoginManager _loginMgr = null;

        /// <summary>
        /// Inventor document the design share refers to; OnCloseDocument sets it to null while
        /// keeping the file name, so IsDocumentClosed then reports true and the document can be
        /// reopened by name.
        /// </summary>
        private Inventor.Document _designShareDoc = null;
        /// <summary>
        /// Full path used to match Inventor callbacks to the design share document, to reopen it,
        /// and as the payload of get-design-share; null or empty means the document has no saved
        /// name.
        /// </summary>
        private string _designShareFullFileName = null;
        /// <summary>
        /// Raised by the change, undo and redo callbacks; passed to each new
        /// InventorConnectCollaborationFile and reset to false straight afterward, so a later
        /// collaboration file sees false until another edit arrives.
        /// </summary>
        private bool _isDesignShareDocDirty = false;

        /// <summary>
        /// Inventor event sources for the document change and transaction callbacks defined below.
        /// </summary>
        private Inventor.DocumentEvents _designShareDocEvents;
        private Inventor.TransactionEvents _transactionEvents;

        /// <summary>
        /// Connection state flag: the close handler and CloseEvent set it, the open handler clears
        /// it. It starts false, Connect only starts a new connection while it is true, and Connect
        /// returns its negation.
        /// </summary>
        private bool _isDisconnected = false;


        #region local methods

        /// <summary>
        /// Marks the design share document dirty when a redo touches it, matched by full document
        /// name, so redos in other documents are ignored; BeforeOrAfter is not checked. Reporting
        /// kEventNotHandled leaves Inventor's own handling in place.
        /// </summary>
        private void TransactionEvents_OnRedo(Inventor.Transaction TransactionObject, Inventor.NameValueMap Context, Inventor.EventTimingEnum BeforeOrAfter, out Inventor.HandlingCodeEnum HandlingCode)
        {
            HandlingCode = Inventor.HandlingCodeEnum.kEventNotHandled;

            Inventor.Document doc = TransactionObject.Document;
            if (doc.FullDocumentName == _designShareFullFileName)
            {
                _isDesignShareDocDirty = true;
            }
        }
        /// <summary>
        /// Mirror of the redo handler for undo: an undo on the design share document, matched by
        /// full name, also counts as a change the next collaboration file must be told about.
        /// </summary>
        private void TransactionEvents_OnUndo(Inventor.Transaction TransactionObject, Inventor.NameValueMap Context, Inventor.EventTimingEnum BeforeOrAfter, out Inventor.HandlingCodeEnum HandlingCode)
        {
            HandlingCode = Inventor.HandlingCodeEnum.kEventNotHandled;

            Inventor.Document doc = TransactionObject.Document;
            if (doc.FullDocumentName == _designShareFullFileName)
            {
                _isDesignShareDocDirty = true;
            }
        }

        /// <summary>
        /// Marks dirty on every change notification it receives, without comparing document names
        /// as the transaction handlers do, and regardless of reason or timing.
        /// </summary>
        private void _designShareDocEvents_OnChange(Inventor.CommandTypesEnum ReasonsForChange, Inventor.EventTimingEnum BeforeOrAfter, Inventor.NameValueMap Context, out Inventor.HandlingCodeEnum HandlingCode)
        {
            HandlingCode = Inventor.HandlingCodeEnum.kEventNotHandled;

            _isDesignShareDocDirty = true;
        }

        #endregion

        #region event processors
        /// <summary>
        /// Called with the full name of a closing document; when it is the design share document,
        /// only the document reference is dropped. The file name stays, which is what lets
        /// ShowDocumentNotOpenMessage offer to reopen it later.
        /// </summary>
        public void OnCloseDocument(string fullClosingDocName)
        {
            if (fullClosingDocName == _designShareFullFileName)
            {
                _designShareDoc = null;
                return;
            }
        }
        #endregion event processors


        #region private methods

        /// <summary>
        /// Opens the design share file by its stored full name through the Inventor Documents
        /// collection and stores the result in _designShareDoc. Returns true only after Open
        /// returns; a missing add-in server, application or collection gives false, and an
        /// exception is shown and also gives false.
        /// </summary>
        private bool OpenDesignShareDocument()
        {
            bool isOpened = false;

            try
            {
                if (_addInServer != null)
                {
                    Inventor.Application app = _addInServer.GetInventorApp();

                    if (app != null)
                    {
                        Inventor.Documents docs = app.Documents;
                        if (docs != null)
                        {
                            // The true argument asks Inventor to open the document visibly.
                            _designShareDoc = docs.Open(_designShareFullFileName, true);
                            isOpened = true;
                        }
                    }
                        
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
                return false;
            }

            return isOpened;
        }

        /// <summary>
        /// Lazily fetches the shared LoginManager instance and, on that first fetch only, registers
        /// this communicator with it; later calls return the cached reference.
        /// </summary>
        private LoginManager GetLoginManager()
        {
            if (_loginMgr == null)
            {
                _loginMgr = LoginManager.GetInstance();
                _loginMgr.SetCommunicator(this);
            }

            return _loginMgr;
        }

        /// <summary>
        /// Builds a new socket for the given address and wires its handlers but does not connect;
        /// ConnectEvent does that afterward. hostPort is the server address and port joined into
        /// one string by Connect.
        /// </summary>
        private void Init(string hostPort)
        {
            try
            {
                // Initialize websocket
                _webSocket = new WebSocket(hostPort);
                if (_webSocket != null)
                {
                    // Handling Open Event
                    _webSocket.OnOpen += (sender, e) =>
                    {

                        // Pings as soon as the socket opens, then clears the disconnected flag so
                        // Connect sees that the attempt succeeded.
                        _webSocket.Ping();
                        _isDisconnected = false;
                    };

                    // Handling Message Event
                    _webSocket.OnMessage += (sender, e) =>
                    {
                        // Only text frames are handled; binary messages are ignored. The first
                        // parse reads just the event name, and each case below parses the same
                        // text again into its full packet type.
                        if (e.IsText)
                        {
                            // This parse sits outside the per-case try blocks, so an exception
                            // here leaves the handler and no case runs; a null result also skips
                            // dispatch.
                            PacketBase eventData = JsonParser.Parse<PacketBase>(e.Data);
                            if (eventData != null)
                            {
                                // Dispatches on event name. For typed packets a parse failure
                                // shows the exception and the break inside the catch leaves the
                                // switch, so the handler is skipped; unknown events fall to
                                // default and are dropped.
                                switch (eventData.LwsEvent)
                                {
                                    case ICEvents.PluginExists:
                                        {
                                            PluginExistsPacket data = null;
                                            try
                                            {
                                                data = JsonParser.Parse<PluginExistsPacket>(e.Data);
                                            }
                                            catch (Exception ex)
                                            {
                                                System.Windows.Forms.MessageBox.Show(ex.ToString());
                                                // This break exits the switch, not only the catch,
                                                // so ReceivedPluginExists is never called with a
                                                // packet that failed to parse.
                                                break;
                                            }
                                            ReceivedPluginExists(data.LwsData);
                                            break;
                                        }
                                    case ICEvents.HeartBeat:
                                        LwsPacket packet_HeartBeat = null;
                                        try
                                        {
                                            packet_HeartBeat = JsonParser.Parse<LwsPacket>(e.Data);
                                        }
                                        catch (Exception ex)
                                        {
                                            MessageBox.Show(ex.ToString());
                                            break;
                                        }
                                        ReceivedHeartBeat(packet_HeartBeat.LwsData);
                                        break;

                                    case ICEvents.ShowDialog:
                                        LwsPacket packet_ShowDialog = null;
                                        try
                                        {
                                            packet_ShowDialog = JsonParser.Parse<LwsPacket>(e.Data);
                                        }
                                        catch (Exception ex)
                                        {
                                            MessageBox.Show(ex.ToString());
                                            break;
                                        }
                                        ReceivedShowDialog(packet_ShowDialog.LwsData);
                                        break;

                                    case ICEvents.ShowHelp:
                                        // Here parse and handler share one try, so an exception
                                        // thrown by ReceivedShowHelp is shown the same way as a
                                        // parse error.
                                        try
                                        {
                                            HelpPacket p = JsonParser.Parse<HelpPacket>(e.Data);
                                            ReceivedShowHelp(p.Data);
                                        }
                                        catch (Exception ex)
                                        {
                                            System.Windows.Forms.MessageBox.Show(ex.ToString());
                                        }
                                        break;

                                    case ICEvents.ShowPanel:
                                        // Response from server telling us that a design share does exist
                                        LwsPacket packet_DesignShare = null;
                                        try
                                        {
                                            packet_DesignShare = JsonParser.Parse<LwsPacket>(e.Data);
                                        }
                                        catch (Exception ex)
                                        {
                                            MessageBox.Show(ex.ToString());
                                            break;
                                        }
                                        ReceivedShowPanel(packet_DesignShare.LwsData);
                                        break;

                                    // PreviewDesignShare and StartCollaboration arrive with the
                                    // same packet type; only the handler that receives the data
                                    // differs.
                                    case ICEvents.PreviewDesignShare:
                                        StartCollaborationPacket collDataPacket_Preview = null;
                                        try
                                        {
                                            collDataPacket_Preview = JsonParser.Parse<StartCollaborationPacket>(e.Data);
                                        }
                                        catch (Exception ex)
                                        {
                                            MessageBox.Show(ex.ToString());
                                            break;
                                        }
                                        ReceivedPreviewDesignShare(collDataPacket_Preview.Data);
                                        break;

                                    // Events without a payload go straight to their handlers
                                    // without a second parse.
                                    case ICEvents.CloseDialog:
                                        ReceivedCloseDialog();
                                        break;

                                    case ICEvents.HidePanel:
                                        ReceivedHidePanel();
                                        break;

                                    case ICEvents.InternalBrowser:
                                        InternalBrowserPacket internalBrowserPacket = null;
                                        try
                                        {
                                            internalBrowserPacket = JsonParser.Parse<InternalBrowserPacket>(e.Data);
                                        }
                                        catch (Exception ex)
                                        {
                                            MessageBox.Show(ex.ToString());
                                            break;
                                        }
                                        ReceivedInternalBrowser(internalBrowserPacket.LwsData);
                                        break;
                                        
                                    case ICEvents.NewEventsOccurred:
                                        ReceivedNewEventsOccured();
                                        break;

                                    case ICEvents.DeleteCollaborationFile:
                                        LwsPacket packet_DeleteFile = null;
                                        try
                                        {
                                            packet_DeleteFile = JsonParser.Parse<LwsPacket>(e.Data);
                                        }
                                        catch (Exception ex)
                                        {
                                            MessageBox.Show(ex.ToString());
                                            break;
                                        }
                                        ReceivedDeleteCollaborationFile(packet_DeleteFile.LwsData);
                                        break;

                                    case ICEvents.StartCollaboration:
                                        StartCollaborationPacket collDataPacket_Start = null;
                                        try
                                        {
                                            collDataPacket_Start = JsonParser.Parse<StartCollaborationPacket>(e.Data);
                                        }
                                        catch (Exception ex)
                                        {
                                            MessageBox.Show(ex.ToString());
                                            break;
                                        }
                                        ReceivedStartCollaboration(collDataPacket_Start.Data);
                                        break;
                                        
                                    case ICEvents.SignUrlRequest:
                                        SignUrlRequestPacket packet_SignUrl = null;
                                        try
                                        {
                                            packet_SignUrl = JsonParser.Parse<SignUrlRequestPacket>(e.Data);
                                        }
                                        catch (Exception ex)
                                        {
                                            MessageBox.Show(ex.ToString());
                                            break;
                                        }
                                        // The whole packet is passed on, since the reply needs the
                                        // request Id as well as the URL and method.
                                        ReceivedSignUrlRequest(packet_SignUrl);
                                        break;

                                    case ICEvents.SignBrowserUrlRequest:
                                        SignBrowserUrlRequestPacket packet_SignBrowserUrlRequest = null;
                                        try
                                        {
                                            packet_SignBrowserUrlRequest = JsonParser.Parse<SignBrowserUrlRequestPacket>(e.Data);
                                        }
                                        catch (Exception ex)
                                        {
                                            MessageBox.Show(ex.ToString());
                                            break;
                                        }
                                        ReceiveSignBrowserUrlRequest(packet_SignBrowserUrlRequest);
                                        break;
                                        
                                    case ICEvents.DoSignIn:
                                        ReceivedDoSignIn();
                                        break;

                                    default:
                                        break;
                                }
                            }
                        }
                    };

                    // Handling Error Event
                    _webSocket.OnError += (sender, e) =>
                    {
                    };

                    // Handling Close Event
                    _webSocket.OnClose += (sender, e) =>
                    {
                        // Any close, requested or not, marks the connection down so the next
                        // Connect rebuilds the socket.
                        _isDisconnected = true;
                    };
                }
            }

            catch(Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Reconnects only while _isDisconnected is true; otherwise returns true without touching
        /// the socket. Each attempt builds a fresh socket with Init and connects blocking. Example:
        /// the stored port fails and is not the default, so the default port is stored and one more
        /// attempt made; if either attempt succeeds, the announcement, heartbeat and plugin check
        /// are sent in that order.
        /// </summary>
        public bool Connect()
        {
            try
            {
                if (_isDisconnected)
                {
                    Init(ServerData.ServerIp + ServerData.SocketPort);
                    // Blocking connect (false) so the attempt has finished before the flag is read
                    // by the retry check.
                    ConnectEvent(false);

                    // Check if we need to retry a default port value
                    if (_isDisconnected && !ServerData.IsDefaultSocketPort())
                    {
                        ServerData.SetAsDefaultSocketPort();
                        Init(ServerData.ServerIp + ServerData.SocketPort);
                        ConnectEvent(false);
                    }
                    if (!_isDisconnected)
                    {
                        SendAnnouncement();
                        SendHeartBeat();
                        SendPluginExists();
                    }
                }
            }
            catch(Exception e)
            {
                MessageBox.Show(e.ToString());
            }

            // The result mirrors the flag, so an exception shown during connecting still reports
            // failure when the socket never opened.
            return !_isDisconnected;
        }

        /// <summary>
        /// Closes synchronously through CloseEvent, which also sets the disconnected flag that lets
        /// a later Connect rebuild the socket.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                CloseEvent(false);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Closes the collaboration web dialog when the add-in server provides one; a missing
        /// server or dialog is skipped silently.
        /// </summary>
        private void ReceivedCloseDialog()
        {
            try
            {
                if (_addInServer != null)
                {
                    InventorConnectWebDialog dlg = _addInServer.GetCollaborationDialog();
                    if (dlg != null)
                    {
                        dlg.CloseCollaborationWebDialog();
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        private void ReceivedHeartBeat(string strHeartBeatData)
        {
        }

        /// <summary>
        /// Hides the collaboration web view panel; a null server or panel makes it a no-op.
        /// </summary>
        private void ReceivedHidePanel()
        {
            try
            {
                if (_addInServer != null)
                {
                    InventorConnectWebView panel = _addInServer.GetPanel();
                    if (panel != null)
                    {
                        panel.HideCollaborationWebView();
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Switches the entry button to its NewEvent effect; SendAuthStatus switches it back to
        /// Normal when the login is not valid.
        /// </summary>
        private void ReceivedNewEventsOccured()
        {
            try
            {
                 if (_addInServer != null)
                {
                    InventorConnectUi collaborationUi = _addInServer.GetCollaborationUi();
                    if (collaborationUi != null)
                    {
                        collaborationUi.SetEntryButtonState(Autodesk.Inventor.Connect.EntryButton.EDynamicEffect.NewEvent);
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Gatekeeper for opening the collaboration dialog at strUrl. After the design share
        /// document is set, it must be a part or assembly, in a listed environment, not edited in
        /// place and not in 3D print preview; any failed condition shows the unsupported-document
        /// box. An unnamed document is offered a save first, and declining or failing ends here.
        /// Sign-in must succeed before the dialog is shown and get-design-share is sent.
        /// </summary>
        private void ReceivedShowDialog(string strUrl)
        {
            try
            {
                // Set the Design Share file path
                SetDesignShareDocument();

                // Conditions are evaluated left to right and stop at the first false, so with no
                // document the type check fails and the others never query Inventor.
                if (IsCorrectDocumentType() && IsCorrectEnvironment() && !IsEditingInPlace() && !IsIn3DPrintPreviewMode())
                {
                    if (!IsDocumentNamed())
                    {
                        // On a declined or failed save the dialog is never shown and no packet is
                        // sent.
                        bool isDocSaved = ShowDocumentNotNamedMessage();

                        // If the document wasn't saved from prompt, return
                        if (!isDocSaved)
                        {
                            return;
                        }
                    }

                    if (_addInServer != null)
                    {
                        InventorConnectWebDialog dlg = _addInServer.GetCollaborationDialog();
                        // DoSignIn is evaluated before the dialog test because && runs left to
                        // right, so sign-in is attempted even when no dialog exists.
                        if (_addInServer.DoSignIn() && dlg != null)
                        {
                            dlg.SetUrl(strUrl);
                            dlg.ShowCollaborationWebDialog(_designShareFullFileName);
                            SendShowDialog();
                        }
                    }
                }
                else
                {
                    ShowUnsupportedDocumentTypeMessage();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Opens a help topic only for non-null HelpData with a non-empty ContextId; otherwise
        /// nothing happens.
        /// </summary>
        private void ReceivedShowHelp(HelpData helpData)
        {
            try
            {
                if (helpData != null)
                {
                    if (helpData.ContextId != null && helpData.ContextId.Length > 0)
                    {
                        ShowHelp(helpData.ContextId);
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Sends the current auth status to the server before showing the collaboration panel, so
        /// the status goes out even when no panel can be shown.
        /// </summary>
        private void ReceivedShowPanel(string strDesignShareExists)
        {
            try
            {
                SendAuthStatus();

                if (_addInServer != null)
                {
                    InventorConnectWebView panel = _addInServer.GetPanel();
                    if (panel != null)
                    {
                        panel.ShowCollaborationWebView();
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }
        
        /// <summary>
        /// Starts a collaboration for the stored design share document. A closed document may be
        /// reopened by the user, and declining ends here. Then the environment, in-place-edit and
        /// print-preview checks apply, without the document-type check of ReceivedShowDialog. The
        /// steps then run in order: close the dialog, announce that translation started, build the
        /// collaboration file with the dirty flag, clear the flag, and report the file's path with
        /// finish-init-collaboration.
        /// </summary>
        private void ReceivedStartCollaboration(StartCollaborationData collaborationData)
        {
            try
            {
                if (IsDocumentClosed())
                {
                    bool isDocOpened = ShowDocumentNotOpenMessage();
                    if (!isDocOpened)
                    {
                        return;
                    }
                }

                // Reached only with an open document or one the user agreed to reopen.
                if (IsCorrectEnvironment() && !IsEditingInPlace() && !IsIn3DPrintPreviewMode())
                {
                    if (_addInServer != null)
                    {
                        InventorConnectWebDialog dlg = _addInServer.GetCollaborationDialog();
                        if (dlg != null)
                        {
                            dlg.CloseCollaborationWebDialog();
                        }
                        Inventor.Application app = _addInServer.GetInventorApp();

                        // Example: ShareTitle "Bracket" gives "Bracket.collaboration", a bare name
                        // built from the title, unlike the full path sent with
                        // finish-init-collaboration below.
                        SendSvfTranslationStarted(collaborationData.ShareTitle + ".collaboration", collaborationData);

                        InventorConnectCollaborationFile inventorConnectCollaborationFile = new InventorConnectCollaborationFile(app, _designShareFullFileName, collaborationData.SessionId, _isDesignShareDocDirty);
                        // Cleared right after the file object takes the old value, so a second
                        // collaboration without new edits receives false.
                        _isDesignShareDocDirty = false;

                        SendFinishInitCollaboration(inventorConnectCollaborationFile.GetFullPathOfCollaborationFile(), collaborationData);
                    }
                }
                else
                {
                    ShowUnsupportedEnvironmentMessage();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Signs the URL and method through LoginManager and answers on the socket with the same
        /// event name, target Server and the request's Id so the sender can pair reply and request.
        /// The signature is appended to the original URL: for Url "U" and signature "?S" the reply
        /// carries "U?S". A null or empty signature means no reply at all.
        /// </summary>
        private void ReceivedSignUrlRequest(SignUrlRequestPacket signUrlPacket)
        {
            try
            {
                // Call sign url method in login manager class
                string signedData = GetLoginManager().SignRequest(signUrlPacket.Data.Url, signUrlPacket.Data.Method);
                if (!String.IsNullOrEmpty(signedData))
                {
                    // Create an event packet
                    var data = new SignedUrlData {
                        Target = "Server",
                        Id = signUrlPacket.Data.Id,
                        SignedUrl = (signUrlPacket.Data.Url + signedData)
                    };
                    var packet = new SignedUrlPacket {
                        LwsEvent = ICEvents.SignUrlRequest,
                        LwsData = data
                    };

                    // send it
                    SendEvent(true, packet);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Asks LoginManager for a browser-ready signed URL and hands it to the system's default
        /// handler, but only when it parses as an absolute http or https URI; a relative result or
        /// any other scheme is dropped without a message.
        /// </summary>
        private void ReceiveSignBrowserUrlRequest(SignBrowserUrlRequestPacket packet)
        {
            try
            {
                // Call sign url method in login manager class
                string url = GetLoginManager().SignUrlForBrowser(packet.Data.Url, false);
                if (!string.IsNullOrEmpty(url))
                {
                    // open in browser, web addresses only
                    Uri uri;
                    if (Uri.TryCreate(url, UriKind.Absolute, out uri) &&
                        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    {
                        Process.Start(url);
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Tells the server that SVF translation started for filePath, wrapping the collaboration
        /// data in the same packet shape that finish-init-collaboration uses.
        /// </summary>
        private void SendSvfTranslationStarted(string filePath, StartCollaborationData collaborationData)
        {
            try
            {
                var data = new FinishInitCollaborationData {
                    Target = "server",
                    Filepath = filePath,
                    CollaborationData = collaborationData
                };
                var packet = new FinishInitCollaborationPacket {
                    LwsEvent = "svf-translation-started",
                    LwsData = data
                };
              
                SendEvent(_isAsync, packet);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Same packet as SendSvfTranslationStarted under the svf-translation-completed event name.
        /// </summary>
        private void SendSvfTranslationCompleted(string filePath, StartCollaborationData collaborationData)
        {
            try
            {
                var data = new FinishInitCollaborationData {
                    Target = "server",
                    Filepath = filePath,
                    CollaborationData = collaborationData
                };
                var packet = new FinishInitCollaborationPacket {
                    LwsEvent = "svf-translation-completed",
                    LwsData = data
                };

                SendEvent(_isAsync, packet);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Preview path sharing the closed-document and environment checks of
        /// ReceivedStartCollaboration, but instead of sending packets it builds the collaboration
        /// file and hands it to the preview dialog. The dirty flag is consumed here too, so a later
        /// start collaboration sees false unless new edits arrive. Without a preview dialog nothing
        /// is built and the flag keeps its value.
        /// </summary>
        private void ReceivedPreviewDesignShare(StartCollaborationData collaborationData)
        {
            try
            {
                if (IsDocumentClosed())
                {
                    bool isDocOpened = ShowDocumentNotOpenMessage();
                    if (!isDocOpened)
                    {
                        return;
                    }
                }

                if (IsCorrectEnvironment() && !IsEditingInPlace() && !IsIn3DPrintPreviewMode())
                {
                    if (_addInServer != null)
                    {
                        InventorConnectPreviewDialog dlg = _addInServer.GetPreviewDialog();
                        if (dlg != null)
                        {
                            Inventor.Application app = _addInServer.GetInventorApp();
                            InventorConnectCollaborationFile inventorConnectCollaborationFile = new InventorConnectCollaborationFile(app, _designShareFullFileName, collaborationData.SessionId, _isDesignShareDocDirty);
                            _isDesignShareDocDirty = false;
                            dlg.PreviewDesignShare(inventorConnectCollaborationFile);
                        }
                    }
                }
                else
                {
                    ShowUnsupportedEnvironmentMessage();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// data is the session id used as key in the shared session-to-file map; unknown ids do
        /// nothing. For a known entry the SVF directory goes first, then the collaboration file,
        /// then its thumbnail, each only if present, and the map entry is removed last, so an
        /// exception midway is shown and leaves the entry in the map.
        /// </summary>
        private void ReceivedDeleteCollaborationFile(string data)
        {
            try
            {
                // Checking ContainsKey before indexing avoids a KeyNotFoundException for ids never
                // registered or already removed.
                if (InventorConnectCollaborationFile.MapSessionIdAndCollaborationFile.ContainsKey(data))
                {
                    InventorConnectCollaborationFile inventorConnectCollaborationFile = InventorConnectCollaborationFile.MapSessionIdAndCollaborationFile[data];

                    if (inventorConnectCollaborationFile != null)
                    {
                        // Start by deleting all the svf data
                        if (System.IO.Directory.Exists(inventorConnectCollaborationFile.GetFullPathOfSvfDataDirectory()))
                        {
                            // The true argument deletes the directory together with everything
                            // inside it.
                            System.IO.Directory.Delete(inventorConnectCollaborationFile.GetFullPathOfSvfDataDirectory(), true);
                        }

                        // Next, the collaboration (zip) file
                        if (System.IO.File.Exists(inventorConnectCollaborationFile.GetFullPathOfCollaborationFile()))
                        {
                            System.IO.File.Delete(inventorConnectCollaborationFile.GetFullPathOfCollaborationFile());
                        }

                        // Lastly, the thumbnail
                        string strThumbnail = System.IO.Path.ChangeExtension(inventorConnectCollaborationFile.GetFullPathOfCollaborationFile(), ".bmp");
                        if (System.IO.File.Exists(strThumbnail))
                        {
                            System.IO.File.Delete(strThumbnail);
                        }

                        // Remove the InventorConnectCollaborationFile instance from the Dictionary
                        InventorConnectCollaborationFile.MapSessionIdAndCollaborationFile.Remove(data);
                    }
                }

            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Triggers the add-in server's sign-in on request from the socket; its result is not used.
        /// </summary>
        private void ReceivedDoSignIn()
        {
            try
            {
                _addInServer.DoSignIn();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Navigates the external LMV dialog to data.Url when the data is present, the URL is
        /// non-empty and the dialog exists.
        /// </summary>
        private void ReceivedInternalBrowser(InternalBrowserData data)
        {
            try
            {
                if (data != null)
                {
                    if (data.Url != null && data.Url.Length > 0)
                    {
                        if (_addInServer != null)
                        {
                            InventorConnectExternalLMVWebDialog dlg = _addInServer.GetExternalLmvDialog();
                            if (dlg != null)
                            {
                                dlg.NavigateToUrl(data.Url);
                            }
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
        /// Disables the add-in through EmergencyDisable only when the reply names invconnect-plugin
        /// and reports Found false; any other plugin name, or Found true, is ignored.
        /// </summary>
        private void ReceivedPluginExists(PluginExistsData data)
        {
            try
            {
                if (data != null)
                {
                    if (data.Plugin == "invconnect-plugin")
                    {
                        if (!data.Found)
                        {
                            _addInServer.EmergencyDisable();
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
        /// Announces this process on the socket: the room comes from ServerData and the single
        /// channel is the current process id as text, e.g. process 4120 gives channels ["4120"].
        /// </summary>
        private void SendAnnouncement()
        {
            try
            {
                Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
                string strProcessId = currentProcess.Id.ToString();
                string[] channels = { strProcessId };
                var data = new AnnounceData {
                    Room = ServerData.ServerRoom,
                    Channels = channels
                };
                var packet = new AnnouncePacket {
                    LwsEvent = ServerEvents.Announce,
                    LwsData = data
                };

                SendEvent(_isAsync, packet);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Reports login state to the server as auth-status. With a valid login the packet carries
        /// status true, the access token and the server value cast to int; otherwise it carries
        /// status false and no token, and the entry button is reset to Normal. The login manager is
        /// fetched outside the try, so an exception there reaches the caller.
        /// </summary>
        public void SendAuthStatus()
        {
            // Access manager object
            LoginManager loginMgr = GetLoginManager();
            try
            {
                // Only this branch reads the token and server, so an invalid login never calls
                // GetAccessToken.
                if (loginMgr.IsLoginValid())
                {
                    string accToken = loginMgr.GetAccessToken();
                    int env= (int)loginMgr.GetServer();
                    var data = new AuthStatusInData {
                        Target = "server",
                        Status = true,
                        AccessToken = accToken,
                        Env = env
                    };
                    var packet = new AuthStatusInPacket {
                        LwsEvent = "auth-status",
                        LwsData = data
                    };

                    SendEvent(_isAsync, packet);
                }
                else
                {
                    var data = new AuthStatusOutData {
                        Target = "server",
                        Status = false,
                    };
                    var packet = new AuthStatusOutPacket {
                        LwsEvent = "auth-status",
                        LwsData = data
                    };

                    SendEvent(_isAsync, packet);

                    if (_addInServer != null)
                    {
                        InventorConnectUi collaborationUi = _addInServer.GetCollaborationUi();
                        if (collaborationUi != null)
                        {
                            collaborationUi.SetEntryButtonState(Autodesk.Inventor.Connect.EntryButton.EDynamicEffect.Normal);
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
        /// Sends the ping event with today's local date as payload. DateTime.Today is already local
        /// midnight, so ToLocalTime leaves it unchanged and the text has the invariant "MM/dd/yyyy
        /// HH:mm:ss" form with a time of 00:00:00.
        /// </summary>
        private void SendHeartBeat()
        {
            try
            {
                string formattedDate = DateTime.Today.ToLocalTime().ToString(System.Globalization.CultureInfo.InvariantCulture);
                
                LwsPacket packet = new LwsPacket {
                    LwsEvent = ServerEvents.Ping,
                    LwsData = formattedDate
                };

                SendEvent(_isAsync, packet);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }
        
        /// <summary>
        /// Tells the server the collaboration file is ready, sending its full path together with
        /// the original collaboration data under finish-init-collaboration.
        /// </summary>
        private void SendFinishInitCollaboration(string filepath, StartCollaborationData collaborationData)
        {
            try
            {
                var data = new FinishInitCollaborationData {
                    Target = "server",
                    Filepath = filepath,
                    CollaborationData = collaborationData
                };
                var packet = new FinishInitCollaborationPacket {
                    LwsEvent = "finish-init-collaboration",
                    LwsData = data
                };

                SendEvent(_isAsync, packet);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Requests the design share for the current document by sending get-design-share with its
        /// full file name, taken after the document is set again so a rename or save since the last
        /// check is reflected.
        /// </summary>
        private void SendShowDialog()
        {
            try
            {
                // Re-set the Design Share file path if necessary
                SetDesignShareDocument();

                LwsPacket packet = new LwsPacket {
                    LwsEvent = "get-design-share",
                    LwsData = _designShareFullFileName
                };

                SendEvent(_isAsync, packet);

              
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Asks the server about invconnect-plugin, with Found set to false; an incoming
        /// PluginExists event is handled by ReceivedPluginExists, which may disable the add-in.
        /// </summary>
        public void SendPluginExists()
        {
            try
            {
                var data = new PluginExistsData {
                    Target = "server",
                    Plugin = "invconnect-plugin",
                    Found = false
                };
                var packet = new PluginExistsPacket {
                    LwsEvent = ICEvents.PluginExists,
                    LwsData = data
                };

                SendEvent(_isAsync, packet);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Completion callback required by SendAsync; the sent or not-sent result is ignored, so
        /// asynchronous send failures pass without notice.
        /// </summary>
        private static void OnSendCompleted(bool wasSent)
        {
        }

        /// <summary>
        /// Connects the current socket, blocking when isAsync is false, which is what Connect
        /// passes; a null socket makes it a no-op.
        /// </summary>
        private void ConnectEvent(bool isAsync)
        {
            try
            {
                if (_webSocket != null)
                {
                    if (isAsync)
                    {
                        _webSocket.ConnectAsync();
                    }
                    else
                    {
                        _webSocket.Connect();
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Serializes the packet with JsonParser and sends it as text, either asynchronously with
        /// OnSendCompleted or blocking; nothing is sent while no socket exists.
        /// </summary>
        private void SendEvent(bool isAsync, object jsonPacket)
        {
            try
            {
                if (_webSocket != null)
                {
                    string eventString = JsonParser.Stringify(jsonPacket);
                    if (isAsync)
                    {
                        _webSocket.SendAsync(eventString, OnSendCompleted);
                    }
                    else
                    {
                        _webSocket.Send(eventString);
                    }
                }

            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Closes the socket only while it is still marked connected, then sets the flag whenever
        /// no exception occurs, so a later Connect builds a new socket.
        /// </summary>
        private void CloseEvent(bool isAsync)
        {
            try
            {
                if (!_isDisconnected)
                {
                    if (_webSocket != null)
                    {
                        if (isAsync)
                        {
                            _webSocket.CloseAsync();
                        }
                        else
                        {
                            _webSocket.Close();
                        }
                    }
                }
                _isDisconnected = true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// True only for a design share document that is a part or an assembly; a null document,
        /// any other type or an exception gives false.
        /// </summary>
        private bool IsCorrectDocumentType()
        {
            bool isCorrectDocType = false;

            try
            {
                if (_designShareDoc != null)
                {
                    if ((_designShareDoc.DocumentType == Inventor.DocumentTypeEnum.kAssemblyDocumentObject) ||
                        (_designShareDoc.DocumentType == Inventor.DocumentTypeEnum.kPartDocumentObject))
                    {
                        isCorrectDocType = true;
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
                return isCorrectDocType;
            }

            return isCorrectDocType;
        }

        /// <summary>
        /// Compares the active environment's internal name with the constants of
        /// ValidCollaborationEnvironments, read by reflection, so adding a const there extends the
        /// list without touching this method. Example: "PMxPartEnvironment" matches PartEnv and
        /// gives true; an unlisted name gives false, as do a missing server or application and any
        /// exception.
        /// </summary>
        private bool IsCorrectEnvironment()
        {
            bool isCorrectEnv = false;
            try
            {
                if (_addInServer != null)
                {
                    Inventor.Application app = _addInServer.GetInventorApp();
                    if (app != null)
                    {
                        // Get environment and make sure it's one of the valid collaboration environments
                        Inventor.Environment env = app.ActiveEnvironment;
                        // A null environment makes this property access throw, which the catch
                        // turns into false.
                        string strInternalName = env.InternalName;

                        Type type = typeof(ValidCollaborationEnvironments);
                        System.Reflection.FieldInfo[] fieldinfos = type.GetFields();

                        // The fields are constants, which are static, so GetValue ignores this
                        // instance.
                        ValidCollaborationEnvironments validEnvironments = new ValidCollaborationEnvironments();
                        foreach (System.Reflection.FieldInfo fi in fieldinfos)
                        {
                            Object val = fi.GetValue(validEnvironments);
                            string titleValue = val.ToString();

                            if (titleValue == strInternalName)
                            {
                                isCorrectEnv = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
                return false;
            }
            return isCorrectEnv;
        }

        /// <summary>
        /// True when there is no design share document or it is not open; an exception returns
        /// false, which callers treat as open.
        /// </summary>
        private bool IsDocumentClosed()
        {
            bool isDocClosed = true;

            try
            {
                if (_designShareDoc != null)
                {
                    if (_designShareDoc.Open)
                    {
                        isDocClosed = false;
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
                return false;
            }

            return isDocClosed;
        }

        /// <summary>
        /// False for a null or empty design share file name, i.e. a document that has never been
        /// saved under a name.
        /// </summary>
        private bool IsDocumentNamed()
        {
            bool isDocNamed = true;
            try
            {
                if (_designShareFullFileName == null || String.IsNullOrEmpty(_designShareFullFileName))
                {
                    isDocNamed = false;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
                return false;
            }

            return isDocNamed;
        }

        /// <summary>
        /// True when Inventor's active edit document is a different object from the design share
        /// document, as when a component is edited inside an assembly; also true when
        /// _designShareDoc is null but an edit document exists. A missing server or application or
        /// an exception gives false.
        /// </summary>
        private bool IsEditingInPlace()
        {
            bool isEditInPlace = false;
            try
            {
                if (_addInServer != null)
                {
                    Inventor.Application app = _addInServer.GetInventorApp();
                    if (app != null)
                    {
                        // Document in edit mode
                        Inventor.Document editDoc = app.ActiveEditDocument;
                        if (_designShareDoc != editDoc)
                        {
                            isEditInPlace = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
                return false;
            }

            return isEditInPlace;
        }

        /// <summary>
        /// Looks at the active document, not the design share document, and treats exactly 63 in
        /// its DisabledCommandTypes as print-preview mode; any other value, a null document or an
        /// exception gives false.
        /// </summary>
        public bool IsIn3DPrintPreviewMode()
        {
            bool isIn3DPrintPreviewEnv = false;
            try
            {
                if (_addInServer != null)
                {
                    Inventor.Application app = _addInServer.GetInventorApp();
                    if (app != null)
                    {
                        Inventor.Document doc = app.ActiveDocument;
                        if (doc != null)
                        {
                            int disabledTypes = (int)doc.DisabledCommandTypes;
                            if (disabledTypes == 63)
                            {
                                isIn3DPrintPreviewEnv = true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
                return false;
            }
            return isIn3DPrintPreviewEnv;
        }


        /// <summary>
        /// Asks whether to open the closed design share document, naming its file in the message.
        /// Yes opens it through OpenDesignShareDocument and returns that result; No or an exception
        /// returns false. DefaultDesktopOnly shows the box on the default desktop.
        /// </summary>
        private bool ShowDocumentNotOpenMessage()
        {
            bool isDocOpened = false;

            try
            {
                string messageBoxTitle = Resources.DocNotOpenTitle;
                string messageBoxBody = "";
                string docNotOpenBodyPart1 = String.Format(Resources.DocNotOpenBodyPart1, _designShareFullFileName);
                string docNotOpenBodyPart2 = Resources.DocNotOpenBodyPart2;
                messageBoxBody = docNotOpenBodyPart1 + "\n\n" + docNotOpenBodyPart2;

                // Show messagebox before attempting to start collaboration and close any existing windows or objects.
                MessageBoxButtons buttons = MessageBoxButtons.YesNo;
                MessageBoxIcon icon = MessageBoxIcon.Exclamation;
                MessageBoxDefaultButton defaultbutton = MessageBoxDefaultButton.Button1;
                MessageBoxOptions options = MessageBoxOptions.DefaultDesktopOnly;
                DialogResult result = DialogResult.None;
                result = System.Windows.Forms.MessageBox.Show(messageBoxBody, messageBoxTitle, buttons, icon, defaultbutton, options);
                // Any answer other than Yes leaves isDocOpened false, so callers stop.
                if (result == DialogResult.Yes)
                {
                    isDocOpened = OpenDesignShareDocument();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
                return false;
            }

            return isDocOpened;
        }

        /// <summary>
        /// Asks to save an unnamed document. On Yes the application's active document is saved, the
        /// design share fields are set again, and success requires a non-empty file name afterward.
        /// A save that throws the _userCancelled HResult ends quietly; other exceptions are shown,
        /// and both paths return false.
        /// </summary>
        private bool ShowDocumentNotNamedMessage()
        {
            bool isDocSaved = false;

            try
            {
                string messageBoxTitle = Resources.NotNamedDocTitle;
                string messageBoxBody = "";
                string notNamedDocBodyPart1 = Resources.NotNamedDocBodyPart1;
                string notNamedDocBodyPart2 = Resources.NotNamedDocBodyPart2;
                messageBoxBody = notNamedDocBodyPart1 + "\n\n" + notNamedDocBodyPart2;

                // Show messagebox before attempting to start collaboration and close any existing windows or objects.
                MessageBoxButtons buttons = MessageBoxButtons.YesNo;
                MessageBoxIcon icon = MessageBoxIcon.Exclamation;
                MessageBoxDefaultButton defaultbutton = MessageBoxDefaultButton.Button1;
                MessageBoxOptions options = MessageBoxOptions.DefaultDesktopOnly;
                DialogResult result = DialogResult.None;
                result = System.Windows.Forms.MessageBox.Show(messageBoxBody, messageBoxTitle, buttons, icon, defaultbutton, options);
                if (result == DialogResult.Yes)
                {
                    if (_addInServer != null)
                    {
                        Inventor.Application app = _addInServer.GetInventorApp();
                        if (app != null)
                        {
                            // Saves app.ActiveDocument, which may not be the design share
                            // document, as the note below describes.
                            app.ActiveDocument.Save();

                            SetDesignShareDocument();

                            isDocSaved = true;

                            // e.g., if creating a part within an assembly environment and trying to publish, we'll prompt
                            // for the assembly document to be saved, but we won't get the new Design Share file name, so
                            // continue to prevent the attempt to start the collaboration.
                            if (String.IsNullOrEmpty(_designShareFullFileName))
                            {
                                isDocSaved = false;
                            }
                        }
                    }
                }
            }

            catch (Exception e)
            {
                // A matching HResult means the user backed out of saving, so no error box appears.
                if (e.HResult == _userCancelled)
                {
                    // Do nothing, user simply cancelled on save
                }
                else
                {
                    MessageBox.Show(e.ToString());
                }
                return false;
            }

            return isDocSaved;
        }

        /// <summary>
        /// Tells the user the document type is unsupported; Yes opens the about-design-share help
        /// topic, No just closes the box.
        /// </summary>
        private void ShowUnsupportedDocumentTypeMessage()
        {
            try
            {
                string messageBoxTitle = Resources.UnsupportedDocTitle;
                string messageBoxBody = "";
                string unsupportedDocBodyPart1 = Resources.UnsupportedDocBodyPart1;
                string learnMoreBody = Resources.LearnMoreBody;
                messageBoxBody = unsupportedDocBodyPart1 + "\n\n" + learnMoreBody;

                // Show messagebox before attempting to start collaboration and close any existing windows or objects.
                MessageBoxButtons buttons = MessageBoxButtons.YesNo;
                MessageBoxIcon icon = MessageBoxIcon.Asterisk;
                MessageBoxDefaultButton defaultbutton = MessageBoxDefaultButton.Button1;
                MessageBoxOptions options = MessageBoxOptions.DefaultDesktopOnly;
                DialogResult result = DialogResult.None;
                result = System.Windows.Forms.MessageBox.Show(messageBoxBody, messageBoxTitle, buttons, icon, defaultbutton, options);
                if (result == DialogResult.Yes)
                {
                    ShowHelp(_aboutDesignShare);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Like the document-type box, but names the file and adds a second paragraph; shown from
        /// start and preview when the environment, in-place-edit or print-preview checks fail.
        /// </summary>
        private void ShowUnsupportedEnvironmentMessage()
        {
            try
            {
                string messageBoxTitle = Resources.UnsupportedEnvTitle;
                string messageBoxBody = "";
               
                string unsupportedEnvBodyPart1 = String.Format(Resources.UnsupportedEnvBodyPart1, _designShareFullFileName);
                string unsupportedEnvBodyPart2 = Resources.UnsupportedEnvBodyPart2;
                string learnMoreBody = Resources.LearnMoreBody;
                messageBoxBody = unsupportedEnvBodyPart1 + "\n\n" + unsupportedEnvBodyPart2 + "\n\n" + learnMoreBody;

                // Show messagebox before attempting to start collaboration and close any existing windows or objects.
                MessageBoxButtons buttons = MessageBoxButtons.YesNo;
                MessageBoxIcon icon = MessageBoxIcon.Asterisk;
                MessageBoxDefaultButton defaultbutton = MessageBoxDefaultButton.Button1;
                MessageBoxOptions options = MessageBoxOptions.DefaultDesktopOnly;
                DialogResult result = DialogResult.None;
                result = System.Windows.Forms.MessageBox.Show(messageBoxBody, messageBoxTitle, buttons, icon, defaultbutton, options);
                if (result == DialogResult.Yes)
                {
                    ShowHelp(_aboutDesignShare);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }
        
        /// <summary>
        /// Shows a help topic by id from the version-specific help file built by GetHelpFileName; a
        /// missing server or application shows nothing.
        /// </summary>
        private void ShowHelp(string strHelpId)
        {
            try
            {
                if (_addInServer != null)
                {
                    Inventor.Application app = _addInServer.GetInventorApp();
                    if (app != null)
                    {
                        Inventor.HelpManager helpManager = app.HelpManager;

                        string fileName = GetHelpFileName();
                        helpManager.DisplayHelpTopic(fileName, strHelpId);
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Builds the help file name from the running Inventor version, joining major and minor
        /// with underscores, e.g. major M and minor N give "ADMAPI_M_N.chm"; null when the server
        /// or application is missing or an exception occurs.
        /// </summary>
        private string GetHelpFileName()
        {
            string fileName = null;

            try
            {
                if (_addInServer != null)
                {
                    Inventor.Application app = _addInServer.GetInventorApp();
                    if (app != null)
                    {
                        Inventor.SoftwareVersion softwareVersion = app.SoftwareVersion;
                        fileName = "ADMAPI_" + softwareVersion.Major + "_" + softwareVersion.Minor + ".chm";
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
                return fileName;
            }

            return fileName;
        }

        #endregion private methods


        #region Target-specific static constants/variables

        /// <summary>
        /// Allowed environment internal names, read by IsCorrectEnvironment through reflection;
        /// every public const here counts as valid, so adding or removing one changes which
        /// environments may collaborate.
        /// </summary>
        class ValidCollaborationEnvironments
        {
            public const string AssemblyEnv = "AMxAssemblyEnvironment";
            public const string SheetMetalEnv = "MBxSheetMetalEnvironment";
            public const string PartEnv = "PMxPartEnvironment";
            public const string PartSolidEditEnv = "PMxPartSolidEditEnvironment";
        };

        #endregion
    }

}
