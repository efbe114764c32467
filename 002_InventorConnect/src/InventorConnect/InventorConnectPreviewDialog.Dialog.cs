namespace InventorConnect
{
    public partial class InventorConnectPreviewDialog
    {
        /// <summary>
        /// Gets or adds the host dialog once, at the saved rectangle, and hooks its OnClose.
        /// </summary>
        private void CreatePreviewDialog()
        {
            if (_webBrowserDialog == null)
            {
                _webBrowserDialog = GetWebBrowserDialog();
                if (_webBrowserDialog != null)
                {
                    UIRect rect = new UIRect();
                    _addInServer.GetUIConfigration().ReadPreviewDialogSetting(ref rect);
                    _webBrowserDialogEvents = InventorConnectDialogs.Hook(_webBrowserDialog, rect, WebBrowserDialogEvents_OnClose);
                }
            }
        }

        /// <summary>
        /// Unhooks OnClose and closes the host dialog.
        /// </summary>
        public void Close()
        {
            InventorConnectDialogs.Close(ref _webBrowserDialog, ref _webBrowserDialogEvents, WebBrowserDialogEvents_OnClose);
        }
    }
}
