/*
 * A WPF window that hosts the button named _Button and exposes that button's effect and opacity as
 * its own properties. A click on the button is forwarded to whatever Action sits in
 * ClickedHandler. After loading, it searches the button's visual tree for the first Ellipse and
 * clears that ellipse's tooltip.
 */
using System;

namespace Autodesk.Inventor.Connect.EntryButton
{
  //
  // ConnectEntryButton
  //

  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Interop;
  using System.Windows.Media;
  using System.Windows.Media.Animation;
  using System.Windows.Media.Effects;

  internal partial class ConnectEntryButton : Window
  {
    /// <summary>
    /// Searches depth-first and pre-order: each child is tested before its own subtree, and the
    /// first match found anywhere is returned. If nothing matches, the result is
    /// default(childItem), which is null for these reference types.
    /// </summary>
    public static childItem FindVisualChild<childItem>(DependencyObject obj)
      where childItem : DependencyObject
    {
      for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(obj); ++i)
      {
        DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(obj, i);
        if (child != null && child is childItem)
          return (childItem)child;

        childItem childOfChild = FindVisualChild<childItem>(child);
        if (childOfChild != null)
          return childOfChild;
      }

      return default(childItem);
    }

    public ConnectEntryButton()
    {
      InitializeComponent();

      // The search waits for Loaded because the button's template parts are not in the visual tree
      // until layout has applied the template.
      Loaded += (sender, e) =>
      {
        // prevents WPF from pre-empting our tooltip handler
        var ellipse = FindVisualChild<System.Windows.Shapes.Ellipse>(_Button);
        if (ellipse != null)
          ellipse.ToolTip = null;
      };
    }

    public EDynamicEffect DynamicEffect
    {
      get { return _Button.DynamicEffect; }
      set { _Button.DynamicEffect = value; }
    }

    /// <summary>
    /// This maps to the hosted button's Opacity, not to the window's own opacity.
    /// </summary>
    public double Transparency
    {
      get { return _Button.Opacity; }
      set { _Button.Opacity = value; }
    }

    // Handler to invoke click handler
    public Action ClickedHandler
    {
      get;
      set;
    }

    // WPF event handler
    private void Button_Click(object sender, RoutedEventArgs e)
    {
      // A click that arrives before ClickedHandler is assigned is dropped without error.
      if (ClickedHandler != null)
        ClickedHandler();
    }
  }
}
