namespace InventorConnect
{
    public partial class InventorConnectExternalLMVWebDialog
    {
        /// <summary>
        /// Gets or adds the host dialog once and hooks its OnClose. Its place follows the active
        /// view (NavigateToUrl), so no rectangle is saved for it.
        /// </summary>
        private void Create()
        {
            if (_webBrowserDialog == null && GetDialog() != null)
            {
                _webBrowserDialogEvents = InventorConnectDialogs.Hook(_webBrowserDialog, null, WebBrowserDialogEvents_OnClose);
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
