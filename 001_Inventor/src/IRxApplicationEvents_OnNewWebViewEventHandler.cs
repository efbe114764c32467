/*
 * Callback signature: one input-only WebView argument marshaled as a COM interface; COM cannot see
 * the delegate itself.
 */
namespace Inventor
{
  [System.Runtime.InteropServices.ComVisible(false)]
  public delegate void IRxApplicationEvents_OnNewWebViewEventHandler([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] Inventor.WebView WebViewObject);
}
