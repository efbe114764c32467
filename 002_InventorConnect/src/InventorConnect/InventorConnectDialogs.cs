using Inventor;

namespace InventorConnect
{
    /// <summary>
    /// What the add-in's web dialogs (InventorConnectWebDialog, InventorConnectPreviewDialog,
    /// InventorConnectExternalLMVWebDialog) do alike with their host dialog.
    /// </summary>
    internal static class InventorConnectDialogs
    {
        /// <summary>
        /// Places the dialog at the saved rectangle, when one was saved (not "0 0 0 0"), and hooks
        /// onClose to its OnClose.
        /// </summary>
        internal static WebBrowserDialogEvents Hook(WebBrowserDialog dialog, UIRect rect, WebBrowserDialogCloseEventHandler onClose)
        {
            if (rect != null && rect.Height > 0 && rect.Width > 0)
            {
                dialog.Top = rect.Top;
                dialog.Left = rect.Left;
                dialog.Height = rect.Height;
                dialog.Width = rect.Width;
            }

            WebBrowserDialogEvents events = dialog.WebBrowserDialogEvents;
            events.OnClose += onClose;
            return events;
        }

        /// <summary>
        /// Unhooks onClose and closes the dialog; both references come back null.
        /// </summary>
        internal static void Close(ref WebBrowserDialog dialog, ref WebBrowserDialogEvents events, WebBrowserDialogCloseEventHandler onClose)
        {
            if (events != null)
            {
                events.OnClose -= onClose;
                events = null;
            }

            if (dialog != null)
            {
                dialog.Close();
                dialog = null;
            }
        }
    }
}
