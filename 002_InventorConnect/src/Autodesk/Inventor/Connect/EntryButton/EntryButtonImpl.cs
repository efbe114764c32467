/*
 * Wraps one ConnectEntryButton window behind IEntryButton and forwards position, size, visibility,
 * transparency and effect straight to it. The *Asyc setters run their assignment through the
 * window's Dispatcher, so callers on other threads can use them. EntryButton holds a single
 * process-wide instance: Initialize creates it on the first call, Instance hands it out, and
 * Uninitialize only clears the reference. Clicks flow from the window's ClickedHandler into
 * _FireClicked and then out through the Clicked event.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace Autodesk.Inventor.Connect.EntryButton
{
  //
  // EntryButtonImpl
  //

  internal class EntryButtonImpl : IEntryButton
  {
    /// <summary>
    /// The window is created right here, so it belongs to the Dispatcher of the thread that
    /// constructs this object.
    /// </summary>
    public EntryButtonImpl(global::Inventor.Application inventorApplication, double top, double left)
    {
      _CreateButton(inventorApplication, top, left);
    }

    // IEntryButton
    public Visibility Visibility
    {
      get { return _EntryButton.Visibility; }
      set { _EntryButton.Visibility = value; }
    }

    public double Left
    {
      get { return _EntryButton.Left; }
      set { _EntryButton.Left = value; }
    }

    // IEntryButton
    public double Top
    {
      get { return _EntryButton.Top; }
      set { _EntryButton.Top = value; }
    }

    public double Width
    {
      get { return _EntryButton.Width; }
      set { _EntryButton.Width = value; }
    }

    public double Height
    {
      get { return _EntryButton.Height; }
      set { _EntryButton.Height = value; }
    }

    public double Transparency
    {
      get { return _EntryButton.Transparency; }
      set { _EntryButton.Transparency = value; }
    }

    public EDynamicEffect DynamicEffect
    {
      get { return _EntryButton.DynamicEffect; }
      set { _EntryButton.DynamicEffect = value; }
    }


    // IEntryButton
    public void SetVisibilityAsyc(Visibility visibility)
    {
      // Dispatcher.Invoke runs the assignment on the window's thread and blocks until it has
      // finished, so the change is in place when this method returns.
      _EntryButton.Dispatcher.Invoke(()=>_EntryButton.Visibility = visibility);
    }

    // IEntryButton
    public void SetDynamicEffectAsyc(EDynamicEffect dynEffect)
    {
      _EntryButton.Dispatcher.Invoke(()=>_EntryButton.DynamicEffect = dynEffect);
    }

    // IEntryButton
    public void SetTransparencyAsyc(double value)
    {
      _EntryButton.Dispatcher.Invoke(()=>_EntryButton.Transparency = value);
    }


    // IEntryButton 
    public event Action Clicked;


    // Fires click event handler
    private void _FireClicked()
    {
      // The delegate is copied to a local first, so a handler removed on another thread between
      // the null check and the call cannot cause a null invocation.
      Action a = Clicked;
      if (a != null)
        a();
    }

    // Will fail if object model does not exist
    private void _CreateButton(global::Inventor.Application inventorApplication, double top, double left)
    {
      // This guard makes window creation happen at most once per instance.
      if (_EntryButton == null)
      {
        _EntryButton = new ConnectEntryButton()
        {
          ClickedHandler = _FireClicked,
          Top = top,
          Left = left,
          DynamicEffect = EDynamicEffect.None,
          Transparency = 0.5
        };

        // set owner to make always on-top
        _ButtonOwner = new WindowInteropHelper(_EntryButton);
        // The window is given Inventor's main frame HWND as its Win32 owner, so it stays above
        // that frame.
        _ButtonOwner.Owner = new System.IntPtr(inventorApplication.MainFrameHWND); 
      }
    }

    private ConnectEntryButton _EntryButton;
    private WindowInteropHelper _ButtonOwner;
  }


  //
  // EntryButton
  //

  public static class EntryButton
  {
    /// <summary>
    /// Later calls ignore their arguments and keep the existing instance and its position.
    /// </summary>
    static public bool Initialize(global::Inventor.Application inventorApplication, double top, double left)
    {
      if (_instance == null)
        _instance = new EntryButtonImpl(inventorApplication, top, left);
      // This is true whenever an instance exists. A failure inside the EntryButtonImpl constructor
      // surfaces as an exception, not as false.
      return _instance != null;
    }

    /// <summary>
    /// Only drops the reference. Deactivate hides the window first, because afterwards Instance is null.
    /// </summary>
    static public void Uninitialize()
    {
      _instance = null;
    }

    static public IEntryButton Instance
    {
      get
      {
        return _instance;
      }
    }

    static private IEntryButton _instance = null;
  }
}
