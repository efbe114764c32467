/*
 * Connects Inventor's application and dockable-window events to the add-in server. Activating a
 * view records it and asks the server to display the collaboration UI. View and web-view
 * activation, deactivation, moving, resizing and view closing reposition the entry button. Hiding
 * the panel window shows the entry button again, and a closed document is reported to the LWS
 * communicator. Every handler reports kEventNotHandled, so Inventor goes on with its own handling.
 * Nothing takes effect until StartHandler runs, and StopHandler detaches the same handlers.
 */
using Inventor;
using System;
using System.Windows.Forms;
using View = Inventor.View;

namespace InventorConnect
{
    public class InventorEventHandler 
    {
        private readonly InventorConnectAddInServer _addInServer;
        /// <summary>
        /// Kept so that StopHandler detaches from the same event source object it attached to.
        /// </summary>
        private ApplicationEvents _inventorApplicationEvents;
        private DockableWindowsEvents _inventorDockableWindowEvents;

        public InventorEventHandler(InventorConnectAddInServer AddInServer)
        {
            _addInServer = AddInServer;
            _inventorApplicationEvents = null;
            _inventorDockableWindowEvents = null;
        }

        /// <summary>
        /// Attaches the handlers to the application events and the dockable-window events.
        /// </summary>
        public void StartHandler()
        {
            // The application must be available at this point. The event source objects are stored
            // in fields for StopHandler.
            Inventor.Application inventorApp = _addInServer.GetInventorApp();

            _inventorApplicationEvents = inventorApp.ApplicationEvents;
            _inventorApplicationEvents.OnActivateView += _InventorApplicationEvents_OnActivateView;
            _inventorApplicationEvents.OnDeactivateView += _InventorApplicationEvents_OnDeactivateView;
            _inventorApplicationEvents.OnCloseView += _InventorApplicationEvents_OnCloseView;
            _inventorApplicationEvents.OnMoveView += _InventorApplicationEvents_OnMoveView;
            _inventorApplicationEvents.OnResizeView += _InventorApplicationEvents_OnResizeView;
            _inventorApplicationEvents.OnActivateWebView += _InventorApplicationEvents_OnActivateWebView;
            _inventorApplicationEvents.OnDeactivateWebView += _InventorApplicationEvents_OnDeactivateWebView;
            _inventorApplicationEvents.OnCloseWebView += ApplicationEvents_OnCloseWebView;
            _inventorApplicationEvents.OnCloseDocument += _InventorApplicationEvents_OnCloseDocument;

            // Of the dockable-window events, only OnHide is handled.
            _inventorDockableWindowEvents = inventorApp.UserInterfaceManager.DockableWindows.Events;
            _inventorDockableWindowEvents.OnHide += _inventorDockableWindowEvents_OnHide;
        }

        /// <summary>
        /// Detaches what StartHandler attached; a second call does nothing.
        /// </summary>
        public void StopHandler()
        {
            if (_inventorApplicationEvents != null)
            {
                _inventorApplicationEvents.OnActivateView -= _InventorApplicationEvents_OnActivateView;
                _inventorApplicationEvents.OnDeactivateView -= _InventorApplicationEvents_OnDeactivateView;
                _inventorApplicationEvents.OnCloseView -= _InventorApplicationEvents_OnCloseView;
                _inventorApplicationEvents.OnMoveView -= _InventorApplicationEvents_OnMoveView;
                _inventorApplicationEvents.OnResizeView -= _InventorApplicationEvents_OnResizeView;
                _inventorApplicationEvents.OnActivateWebView -= _InventorApplicationEvents_OnActivateWebView;
                _inventorApplicationEvents.OnDeactivateWebView -= _InventorApplicationEvents_OnDeactivateWebView;
                _inventorApplicationEvents.OnCloseWebView -= ApplicationEvents_OnCloseWebView;
                _inventorApplicationEvents.OnCloseDocument -= _InventorApplicationEvents_OnCloseDocument;
                // Releasing the reference after detaching is what makes a second StopHandler call
                // skip this block.
                _inventorApplicationEvents = null;
            }

            if (_inventorDockableWindowEvents != null)
            {
                _inventorDockableWindowEvents.OnHide -= _inventorDockableWindowEvents_OnHide;
                _inventorDockableWindowEvents = null;
            }
        }

        /// <summary>
        /// Acts only after activation completes. SetView runs first, so later calls that read
        /// GetView, such as the panel's default sizing, see the newly active view.
        /// </summary>
        private void _InventorApplicationEvents_OnActivateView(View invView,
            EventTimingEnum timingCode, NameValueMap eventContext,
            out HandlingCodeEnum handlingCode)
        {
            handlingCode = HandlingCodeEnum.kEventNotHandled;
            if (timingCode == EventTimingEnum.kAfter)
            {
                _addInServer.SetView(invView);
                _addInServer.DisplayCollaborationUi();
                _addInServer.UpdateEntryButtonPosition();
            }
        }

        /// <summary>
        /// Runs at both timings, so the entry button is repositioned before and after the change.
        /// The move, resize and web-view handlers behave the same way.
        /// </summary>
        private void _InventorApplicationEvents_OnDeactivateView(View invView,
            EventTimingEnum timingCode,  NameValueMap eventContext,
            out HandlingCodeEnum handlingCode)
        {
            handlingCode = HandlingCodeEnum.kEventNotHandled;
            _addInServer.UpdateEntryButtonPosition();
        }

        private void _InventorApplicationEvents_OnCloseView(View invView, 
            EventTimingEnum timingCode, NameValueMap eventContext, out HandlingCodeEnum handlingCode )
        {
            handlingCode = HandlingCodeEnum.kEventNotHandled;
            // Runs only before the close, while the view still exists.
            if (timingCode == EventTimingEnum.kBefore)
            {
                _addInServer.UpdateEntryButtonPosition();
            }
        }

        /// <summary>
        /// Subscribed, but it does nothing except leave the event unhandled.
        /// </summary>
        void ApplicationEvents_OnCloseWebView(WebView ViewObject, EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode)
        {
            HandlingCode = HandlingCodeEnum.kEventNotHandled;
        }

        private void _InventorApplicationEvents_OnMoveView(View invView, 
            EventTimingEnum timingCode, NameValueMap eventContext, out HandlingCodeEnum handlingCode)
        {
            handlingCode = HandlingCodeEnum.kEventNotHandled;
            _addInServer.UpdateEntryButtonPosition();
        }

        private void _InventorApplicationEvents_OnResizeView(View invView, 
            EventTimingEnum timingCode, NameValueMap eventContext, out HandlingCodeEnum handlingCode)
        {
            handlingCode = HandlingCodeEnum.kEventNotHandled;
            _addInServer.UpdateEntryButtonPosition();
        }

        private void _InventorApplicationEvents_OnActivateWebView(WebView WebViewObject, 
            EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum handlingCode)
        {
            handlingCode = HandlingCodeEnum.kEventNotHandled;
            _addInServer.UpdateEntryButtonPosition();
        }

        private void _InventorApplicationEvents_OnDeactivateWebView(WebView WebViewObject, 
            EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum handlingCode) 
        {
            handlingCode = HandlingCodeEnum.kEventNotHandled;
            _addInServer.UpdateEntryButtonPosition();
        }

        /// <summary>
        /// Any hide of the panel window, at either timing, shows the entry button again. This
        /// covers hides that do not go through HideCollaborationWebView.
        /// </summary>
        private void _inventorDockableWindowEvents_OnHide(DockableWindow DockableWindow, 
            EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum handlingCode)
        {
            handlingCode = HandlingCodeEnum.kEventNotHandled;
            
            if (_addInServer.IsPanelWindow(DockableWindow) == true)
            {
                _addInServer.UpdateEntryButtonVisableStatus(true);
            }
        }

        /// <summary>
        /// After the document has closed, passes its full file name to the communicator. Nothing is
        /// sent when the server or the communicator is missing.
        /// </summary>
        private void _InventorApplicationEvents_OnCloseDocument(_Document documentObject,
            string fullDocumentName,
            EventTimingEnum timingCode, NameValueMap context, out HandlingCodeEnum handlingCode)
        {
            handlingCode = HandlingCodeEnum.kEventNotHandled;
            if (timingCode == EventTimingEnum.kAfter && _addInServer != null)
            {
                InventorConnectLwsCommunicator lwsCommunicator = _addInServer.GetLwsCommunicator();
                if (lwsCommunicator != null)
                {
                    lwsCommunicator.OnCloseDocument(fullDocumentName);
                }
            }
        }
    }


    /// <summary>
    /// String names for messages. Several values differ from their member names; for example,
    /// ShowPanel is "ret-design-share" and ShowHelp is "connect-launch-help", so search by value
    /// when tracing a message.
    /// </summary>
    public class ICEvents
    {
        public const String CloseDialog = "close-dialog";
        public const String HeartBeat = "heartbeat";
        public const String HidePanel = "hide-panel";
        public const String ShowDialog = "show-dialog";
        public const String ShowHelp = "connect-launch-help";
        public const String ShowPanel = "ret-design-share";
        public const String StartCollaboration = "init-collaboration";
        public const String PreviewDesignShare = "preview-design-share";
        public const String DoSignIn = "do-signin";
        public const String InternalBrowser = "internal-browser";
        public const String DeleteCollaborationFile = "delete-collaboration-file";
        public const String PluginExists = "plugin-exists";
        public const String NewEventsOccurred = "new-events-occurred";
        public const String SignUrlRequest = "sign-url-request";
        public const String SignBrowserUrlRequest = "sign-browser-url";
    }
}
