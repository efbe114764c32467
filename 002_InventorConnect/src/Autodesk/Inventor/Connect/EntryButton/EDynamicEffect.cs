namespace Autodesk.Inventor.Connect.EntryButton
{
    /// <summary>
    /// Visual state of the entry button.
    /// </summary>
    public enum EDynamicEffect
    {
      None = 0, // no effect - initial state
      Normal, // default effect
      NewEvent, // a new event is recorded
      Disabled, // button in disabled state
      /// <summary>
      /// Added last and given no explicit value, so the earlier values stay unchanged.
      /// </summary>
      Transparency
    };
}
