/*
 * Handler signature taking one WebView, marshaled in as a COM interface; the delegate is hidden
 * from COM.
 */
namespace Inventor
{
  [System.Runtime.InteropServices.ComVisible(false)]
  public delegate void IRxApplicationEvents_OnActivateWebViewEventHandler([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] Inventor.WebView WebViewObject);
}
