namespace InventorConnect
{
    public partial class InventorConnectLwsCommunicator
    {
        /// <summary>
        /// Starts disconnected, so that the first Connect opens the socket.
        /// </summary>
        public InventorConnectLwsCommunicator(InventorConnectAddInServer addInServer)
        {
            _addInServer = addInServer;
            _isDisconnected = true;
        }

        /// <summary>
        /// Takes the active document and its full file name as the Design Share document. Its change
        /// events, and the undo/redo of transactions, mark it dirty so that the next export is forced.
        /// </summary>
        private void SetDesignShareDocument()
        {
            Inventor.Application app = _addInServer.GetInventorApp();
            Inventor.Document doc = app.ActiveDocument;

            if (_designShareDocEvents != null)
            {
                _designShareDocEvents.OnChange -= _designShareDocEvents_OnChange;
                _designShareDocEvents = null;
            }

            if (_transactionEvents == null)
            {
                _transactionEvents = app.TransactionManager.TransactionEvents;
                _transactionEvents.OnUndo += TransactionEvents_OnUndo;
                _transactionEvents.OnRedo += TransactionEvents_OnRedo;
            }

            _designShareDoc = doc;
            _designShareFullFileName = null;
            if (doc != null)
            {
                _designShareFullFileName = doc.FullFileName;
                _designShareDocEvents = doc.DocumentEvents;
                _designShareDocEvents.OnChange += _designShareDocEvents_OnChange;
            }
        }
    }
}
