namespace InventorConnect
{
    public partial class InventorConnectWebDialog
    {
        private const string _internalName = "InventorConnectWebDialog";

        /// <summary>
        /// Gets or adds the host dialog once, at the saved rectangle, and hooks its OnClose.
        /// </summary>
        private void CreateCollaborationWebDialog()
        {
            if (_webBrowserDialog == null && _addInServer != null && _addInServer.GetInventorApp() != null)
            {
                _webBrowserDialogs = _addInServer.GetInventorApp().WebBrowserDialogs;
                _webBrowserDialog = _webBrowserDialogs[_internalName];
                if (_webBrowserDialog == null)
                {
                    _webBrowserDialog = _webBrowserDialogs.Add(_internalName, false);
                }

                UIRect rect = new UIRect();
                _addInServer.GetUIConfigration().ReadDesignShareDialogSetting(ref rect);
                _webBrowserDialogEvents = InventorConnectDialogs.Hook(_webBrowserDialog, rect, WebBrowserDialogEvents_OnClose);
            }
        }

        /// <summary>
        /// Unhooks OnClose and closes the host dialog.
        /// </summary>
        public void CloseCollaborationWebDialog()
        {
            InventorConnectDialogs.Close(ref _webBrowserDialog, ref _webBrowserDialogEvents, WebBrowserDialogEvents_OnClose);
            _webBrowserDialogs = null;
        }
    }
}
