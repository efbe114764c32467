using Autodesk.Inventor.Connect.EntryButton;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace InventorConnect
{
    /// <summary>
    /// This is the primary AddIn Server class that implements the ApplicationAddInServer interface
    /// that all Inventor AddIns are required to implement. The communication between Inventor and
    /// the AddIn is via the methods on this interface.
    /// </summary>
    [GuidAttribute("84018cd0-d6dd-4a2f-ad44-1048d919fd9b")]
    public class InventorConnectAddInServer : Inventor.ApplicationAddInServer
    {
        // Inventor application object.
        private Inventor.Application _inventorApplication;

        private Inventor.View _view;

        // Inventor event handler.
        private InventorEventHandler _inventorEventHandler;

        // The node-webkit http/socket server communicator.
        private InventorConnectLwsCommunicator _lwsCommunicator;

        // The Collaboration UI object, which controls some commands and UIs under Inventor.
        private InventorConnectUi _collaborationUi;

        // Navigable window in Inventor.
        private InventorConnectWebView _collaborationPanel;

        // The CWebDialog embedded in Inventor for normal document Collaboration.
        private InventorConnectWebDialog _collaborationDialog;

        // The dialog for previewing 3D model of "assembly" document type.
        private InventorConnectPreviewDialog _collaborationPreviewDialog;

        // The dialog for previewing 3D model of non-"assembly" document type.
        private InventorConnectExternalLMVWebDialog _externalLMVDialog;

        // The UI configuration object.
        private InventorConnectUIConfiguration _uiConfigration;

        // Flag to indicate whether the server configuration has been read or not.
        private static bool _bInitializedLwsConfig = false;

        /// <summary>
        /// The ClassId of the AddIn.
        /// </summary>
        private string AddInClsidString { get; set; }

        /// <summary>
        /// Construcor.
        /// </summary>
        public InventorConnectAddInServer()
        {
            // The add-in manager identifies add-ins by their braced GUID string, for example
            // "{84018cd0-...}".
            GuidAttribute attribute = (GuidAttribute)System.Attribute.GetCustomAttribute(typeof(InventorConnectAddInServer), typeof(GuidAttribute));
            AddInClsidString = "{" + attribute.Value + "}";

            _inventorApplication = null;
            _view = null;
            _inventorEventHandler = null;
            _lwsCommunicator = null;
            _collaborationUi = null;
            _collaborationPanel = null;
            _collaborationDialog = null;
            _collaborationPreviewDialog = null;
            _externalLMVDialog = null;
            _uiConfigration = null;
        }

        /// <summary>
        /// Get method for the Inventor application object.
        /// </summary>
        /// <returns></returns>
        public Inventor.Application GetInventorApp()
        {
            return _inventorApplication;
        }

        /// <summary>
        /// Get method for the view object.
        /// </summary>
        /// <returns></returns>
        public Inventor.View GetView()
        {
            return _view;
        }

        /// <summary>
        /// Set metho for the view object.
        /// </summary>
        /// <param name="view"></param>
        public void SetView(Inventor.View view)
        {
            _view = view;
        }

        /// <summary>
        /// Get method for the Inventor event handler object.
        /// </summary>
        /// <returns></returns>
        public InventorEventHandler GetEventHandler()
        {
            return _inventorEventHandler;
        }

        /// <summary>
        /// Get method for the node-webkit http/socket server communicator.
        /// </summary>
        /// <returns></returns>
        public InventorConnectLwsCommunicator GetLwsCommunicator()
        {
            return _lwsCommunicator;
        }

        /// <summary>
        /// Get method for the Collaboration UI object.
        /// </summary>
        /// <returns></returns>
        public InventorConnectUi GetCollaborationUi()
        {
            return _collaborationUi;
        }

        /// <summary>
        /// Get method for the navigable window in Inventor.
        /// </summary>
        /// <returns></returns>
        public InventorConnectWebView GetPanel()
        {
            return _collaborationPanel;
        }

        /// <summary>
        /// Get method for the CWebDialog embedded in Inventor.
        /// </summary>
        /// <returns></returns>
        public InventorConnectWebDialog GetCollaborationDialog()
        {
            return _collaborationDialog;
        }

        /// <summary>
        /// Get method for the dialog for previewing 3D model of "assembly" document type.
        /// </summary>
        /// <returns></returns>
        public InventorConnectPreviewDialog GetPreviewDialog()
        {
            return _collaborationPreviewDialog;
        }

        /// <summary>
        /// Get method for the dialog for previewing 3D model of non-"assembly" document type.
        /// </summary>
        /// <returns></returns>
        public InventorConnectExternalLMVWebDialog GetExternalLmvDialog()
        {
            return _externalLMVDialog;
        }

        /// <summary>
        /// Get method for the UI configuration object.
        /// </summary>
        /// <returns></returns>
        public InventorConnectUIConfiguration GetUIConfigration()
        {
            return _uiConfigration;
        }

        /// <summary>
        /// Read server configuration from ports.json
        /// </summary>
        private void ReadServerConfiguration()
        {
            // Runs only once per process because the flag is static. The flag is set only if the
            // file exists, so a missing file is retried on the next activation.
            if (_bInitializedLwsConfig == true)
            {
                return;
            }
            
            try
            {
                // Get port configuration file path.
                string configFilename = ServerData.ServerPortConfigFile();

                // Read configuration if found.
                if (System.IO.File.Exists(configFilename))
                {
                    // Read port configuration.
                    string jsonText = System.IO.File.ReadAllText(configFilename);

                    // Parse it.
                    LwsPortsConfig config = AddinNETFramework.JsonParser.Parse<LwsPortsConfig>(jsonText);
                    // If parsing fails, the defaults stay in place. Failures are swallowed so that
                    // activation can continue with the default ports.
                    if (config != null)
                    {
                        ServerData.HttpPort = config.HttpPort;
                        ServerData.SocketPort = config.SocketPort;
                    }

                    _bInitializedLwsConfig = true;
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Hide/expose the AddIn from showing up from AddIn manager.
        /// </summary>
        /// <param name="bRemove"></param>
        private void RemoveAddInFromAddInManager(bool bRemove)
        {
            try
            {
                Inventor.ApplicationAddIn addInToRemove = null;
                Inventor.ApplicationAddIns addIns = _inventorApplication.ApplicationAddIns;
                foreach (Inventor.ApplicationAddIn addin in addIns)
                {
                    // Class IDs can differ in letter case, hence the case-insensitive comparison.
                    if (string.Equals(addin.ClassIdString, AddInClsidString, StringComparison.OrdinalIgnoreCase))
                    {
                        addInToRemove = addin;
                        break;
                    }
                }

                if (addInToRemove != null)
                {
                    // Hides the add-in rather than unloading it; passing false makes it visible
                    // again.
                    addInToRemove.Hidden = bRemove;
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Activation.
        /// </summary>
        /// <param name="addInSiteObject"></param>
        /// <param name="firstTime"></param>
        public void Activate(Inventor.ApplicationAddInSite addInSiteObject, bool firstTime)
        {
            try
            {
                _inventorApplication = addInSiteObject.Application;

                // Check whether subscription license is enabled.
                if (_inventorApplication.GetSubscriptionEnablerStatus("20.1") != Inventor.SubscriptionStatusEnum.kSubscriptionEnabled)
                {
                    RemoveAddInFromAddInManager(true);
                    return;
                }

                // Read server configuration.
                ReadServerConfiguration();

                // Initialize UI configuration object.
                _uiConfigration = new InventorConnectUIConfiguration(this);

                // Initialize node-webkit http/socket server communicator.
                _lwsCommunicator = new InventorConnectLwsCommunicator(this);

                // Initialize UI related objects.
                _collaborationUi = new InventorConnectUi(this);
                // The UI objects are created before connecting because the communicator may use
                // them as soon as messages arrive.
                _collaborationPanel = new InventorConnectWebView(this);
                _collaborationDialog = new InventorConnectWebDialog(this);
                _collaborationPreviewDialog = new InventorConnectPreviewDialog(this);
                _externalLMVDialog = new InventorConnectExternalLMVWebDialog(this);

                // Connect with node-webkit http/socket server. If it fails, hide the AddIn immediately.
                if (_lwsCommunicator.Connect() == false)
                {
                    RemoveAddInFromAddInManager(true);
                    return;
                }

                // Initialize inventor event handler and start handler.
                _inventorEventHandler = new InventorEventHandler(this);
                _inventorEventHandler.StartHandler();

                // Show UI.
                DisplayCollaborationUi();

                // update the position of the entry button
                UpdateEntryButtonPosition();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Deactivation.
        /// </summary>
        public void Deactivate()
        {
            try
            {
                // Each component is torn down only if it was created, since activation may have
                // stopped early.
                if (_collaborationDialog != null)
                {
                    _collaborationDialog.CloseCollaborationWebDialog();
                    _collaborationDialog.DeleteAllCollaborationFiles();
                }

                if (_collaborationPreviewDialog != null)
                {
                    _collaborationPreviewDialog.Close();
                }

                if (_externalLMVDialog != null)
                {
                    _externalLMVDialog.Close();
                }

                if (_collaborationPanel != null)
                {
                    _collaborationPanel.DestroyCollaborationWebView();
                }

                if (_collaborationUi != null)
                {
                    _collaborationUi.Deactivate();
                }

                if (_inventorEventHandler != null)
                {
                    _inventorEventHandler.StopHandler();
                }

                // Disconnect comes last so that the earlier teardown steps can still send
                // messages.
                if (_lwsCommunicator != null)
                {
                    _lwsCommunicator.Disconnect();
                }

                _inventorApplication = null;
                _view = null;
                _uiConfigration = null;
                _inventorEventHandler = null;
                _lwsCommunicator = null;
                _collaborationUi = null;
                _collaborationPanel = null;
                _collaborationDialog = null;
                _collaborationPreviewDialog = null;
                _externalLMVDialog = null;

                // Forces release of COM wrappers held by the fields that were just set to null,
                // before the host continues.
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Emergency Disable the AddIn
        /// </summary>
        public void EmergencyDisable()
        {
            // Disable event handler.
            if (_inventorEventHandler != null)
            {
                // Unlike Deactivate, this keeps the objects and the connection in place; it only
                // silences events, hides the button and hides the add-in.
                _inventorEventHandler.StopHandler();
            }

            // Hide entry button.
            if (_collaborationUi != null)
            {
                _collaborationUi.UpdateEntryButtonVisableStatus(false);
            }

            // Remove AddIn from AddIn manager.
            RemoveAddInFromAddInManager(true);
        }

        /// <summary>
        /// Show UI.
        /// </summary>
        public void DisplayCollaborationUi()
        {
            try
            {
                // If inventor panel window exists already, just recover it to reduce memory usage.
                if (_collaborationPanel != null && 
                    _collaborationPanel.IsInventorPanelVisible() == true)
                {
                    _collaborationPanel.UpdateInventorConnectDockableWindow();
                }

                // Connect to node-webkit process to display web UI.
                _lwsCommunicator.Connect();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Update the entry button.
        /// </summary>
        public void UpdateEntryButtonPosition()
        {
            _collaborationUi.UpdateEntryButtonPosition();
        }

        /// <summary>
        /// Passes straight through and assumes activation created the UI object; it throws if
        /// activation exited early.
        /// </summary>
        public void UpdateEntryButtonVisableStatus(bool fromOnHide = false)
        {
            _collaborationUi.UpdateEntryButtonVisableStatus(fromOnHide);
        }

        /// <summary>
        /// Check whether the panel is an AddIn panel.
        /// </summary>
        /// <param name="docWin"></param>
        /// <returns></returns>
        public bool IsPanelWindow(Inventor.DockableWindow docWin)
        {
            return _collaborationPanel.IsPanelWindow(docWin);
        }

        /// <summary>
        /// Sign in.
        /// </summary>
        /// <returns></returns>
        public bool DoSignIn()
        {
            bool bSignInResult = false;
            try
            {
                // Open sign in Webdialog.
                bSignInResult = _inventorApplication.Login();

                // Send auth status to node-webkit process.
                _lwsCommunicator.SendAuthStatus();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }

            return bSignInResult;
        }

        /// <summary>
        /// Execute command with the given id, which is, exactly speaking, the resource id of a menu item or menu group.
        /// </summary>
        /// <param name="commandId"></param>
        public void ExecuteCommand(int commandId)
        {
        }

        public object Automation
        {
            // This property is provided to allow the AddIn to expose an API 
            // of its own to other programs. Typically, this  would be done by
            // implementing the AddIn's API interface in a class and returning 
            // that class object through this property.
            get
            {
                return null;
            }
        }
    }
}
