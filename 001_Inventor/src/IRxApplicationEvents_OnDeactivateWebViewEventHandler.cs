/*
 * Declares a non-COM-visible callback type whose sole argument is a WebView marshaled in as an
 * interface.
 */
namespace Inventor
{
  [System.Runtime.InteropServices.ComVisible(false)]
  public delegate void IRxApplicationEvents_OnDeactivateWebViewEventHandler([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] Inventor.WebView WebViewObject);
}
