using System;
using System.Windows;

namespace Autodesk.Inventor.Connect.EntryButton
{
    /// <summary>
    /// The floating entry button as the add-in sees it (EntryButton.Instance). The Async setters may be
    /// called from any thread.
    /// </summary>
    public interface IEntryButton
    {
        double Left { get; set; }
        double Top { get; set; }
        void SetVisibilityAsyc(Visibility visibility);
        void SetDynamicEffectAsyc(EDynamicEffect dynEffect);
        void SetTransparencyAsyc(double value);
        event Action Clicked;
    }
}
