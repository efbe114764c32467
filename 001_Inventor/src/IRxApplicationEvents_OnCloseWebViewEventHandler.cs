/*
 * Delegate shape for handlers receiving a single WebView passed inward as a COM interface pointer,
 * itself not COM-visible.
 */
namespace Inventor
{
  [System.Runtime.InteropServices.ComVisible(false)]
  public delegate void IRxApplicationEvents_OnCloseWebViewEventHandler([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] Inventor.WebView WebViewObject);
}
