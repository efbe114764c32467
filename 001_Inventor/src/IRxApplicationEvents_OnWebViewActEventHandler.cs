/*
 * Handler type taking a WebView received as an input COM interface; ComVisible(false) keeps it out
 * of COM.
 */
namespace Inventor
{
  [System.Runtime.InteropServices.ComVisible(false)]
  public delegate void IRxApplicationEvents_OnWebViewActEventHandler([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] Inventor.WebView WebViewObject);
}
