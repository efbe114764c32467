/*
 * Builds the popup's message channel factory, whose constructor registers it, then always returns
 * true.
 */
namespace Autodesk.Inventor.InvPopupTol
{
    public static class ModuleInterface
    {
        public static bool Initialize()
        {
            new PopupTol.CommTermFactory();
            return true;
        }
    }
}
