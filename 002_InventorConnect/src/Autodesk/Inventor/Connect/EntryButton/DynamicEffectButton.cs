/*
 * A WPF Button subclass that adds one DynamicEffect dependency property, which defaults to None.
 * The static SetDynamicEffect and GetDynamicEffect accessors and the instance property all read
 * and write that same registered property, so styles, triggers and bindings in markup see every
 * change.
 */
using System.Windows;
using System.Windows.Media.Effects;

namespace Autodesk.Inventor.Connect.EntryButton
{
  internal class DynamicEffectButton : System.Windows.Controls.Button
  {
    //
    // DynamicEffectProperty
    //

    public static DependencyProperty DynamicEffectProperty =
      DependencyProperty.Register(
        "DynamicEffect",
        typeof(EDynamicEffect),
        typeof(DynamicEffectButton),
        new PropertyMetadata(EDynamicEffect.None));

    /// <summary>
    /// These static accessors follow the attached-property accessor pattern, but they accept only a
    /// DynamicEffectButton.
    /// </summary>
    public static void SetDynamicEffect(DynamicEffectButton element, EDynamicEffect value)
    {
      element.SetValue(DynamicEffectProperty, value);
    }

    public static EDynamicEffect GetDynamicEffect(DynamicEffectButton element)
    {
      return (EDynamicEffect)element.GetValue(DynamicEffectProperty);
    }

    /// <summary>
    /// WPF bindings and styles set the value through SetValue directly, so this wrapper must do
    /// nothing beyond GetValue and SetValue.
    /// </summary>
    public EDynamicEffect DynamicEffect
    {
      get { return (EDynamicEffect)GetValue(DynamicEffectProperty); }
      set { SetValue(DynamicEffectProperty, value); }
    }
  }
}
