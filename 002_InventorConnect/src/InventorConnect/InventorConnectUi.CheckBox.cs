using Inventor;

namespace InventorConnect
{
    public partial class InventorConnectUi
    {
        private const string _checkBoxInternalName = "InventorConnectEntryButtonVisibility";

        /// <summary>
        /// Adds the ribbon check box that shows or hides the entry button. Its Pressed state starts
        /// from the saved EntryButtonVisibility.
        /// </summary>
        private void AddUserInterfaceCheckBox()
        {
            Inventor.Application inventorApp = _addInServer.GetInventorApp();
            _btnDef = inventorApp.CommandManager.ControlDefinitions.AddButtonDefinition(
                Properties.Resources.CheckBoxLabelEntryButtonVisibility, _checkBoxInternalName);

            bool bShow = true;
            _addInServer.GetUIConfigration().ReadEntryButtonVisibility(ref bShow);
            _btnDef.Pressed = bShow;
            _btnDef.OnExecute += UserInterfaceCheckBox_OnExecute;
        }

        /// <summary>
        /// Saves the check box's Pressed state as EntryButtonVisibility, then removes it.
        /// </summary>
        private void RemoveUserInterfaceCheckBox()
        {
            if (_btnDef != null)
            {
                _addInServer.GetUIConfigration().WriteEntryButtonVisibility(_btnDef.Pressed);
                _btnDef.OnExecute -= UserInterfaceCheckBox_OnExecute;
                _btnDef.Delete();
                _btnDef = null;
            }
        }
    }
}
