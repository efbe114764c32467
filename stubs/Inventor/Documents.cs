// Plain stand-in of the CAD host (see Application.cs): documents, views, transactions and the
// application events. Host-side acts that raise events (before, then after): Application.ActivateView,
// Document.Close, Document.Change, TransactionManager.Undo / Redo.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Inventor
{
    public enum DocumentTypeEnum { kPartDocumentObject, kAssemblyDocumentObject, kDrawingDocumentObject }
    public enum CommandTypesEnum { }

    public delegate void ViewEventHandler(View ViewObject, EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);
    public delegate void WebViewEventHandler(WebView WebViewObject, EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);
    public delegate void CloseDocumentEventHandler(_Document DocumentObject, string FullDocumentName, EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);
    public delegate void DocumentChangeEventHandler(CommandTypesEnum ReasonsForChange, EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);
    public delegate void TransactionEventHandler(Transaction TransactionObject, NameValueMap Context, EventTimingEnum BeforeOrAfter, out HandlingCodeEnum HandlingCode);

    public interface _Document
    {
        string FullFileName { get; }
        string FullDocumentName { get; }
        DocumentTypeEnum DocumentType { get; }
    }

    /// <summary>
    /// An open document; its type follows the file extension (.iam assembly, .ipt part, else drawing).
    /// </summary>
    public class Document : _Document
    {
        private readonly Application _application;

        internal Document(Application application, string fullFileName)
        {
            _application = application;
            FullFileName = fullFileName;
            string ext = Path.GetExtension(fullFileName).ToLowerInvariant();
            DocumentType = ext == ".iam" ? DocumentTypeEnum.kAssemblyDocumentObject
                : ext == ".ipt" ? DocumentTypeEnum.kPartDocumentObject : DocumentTypeEnum.kDrawingDocumentObject;
        }

        public string FullFileName { get; private set; }
        public string FullDocumentName { get { return FullFileName; } }
        public DocumentTypeEnum DocumentType { get; private set; }
        public bool Open { get; private set; } = true;
        public CommandTypesEnum DisabledCommandTypes { get; set; }
        public DocumentEvents DocumentEvents { get; } = new DocumentEvents();
        public int SaveCount { get; private set; }

        public void Save() { SaveCount++; }

        /// <summary>
        /// Host side: the document is edited.
        /// </summary>
        public void Change(CommandTypesEnum reasonsForChange)
        {
            foreach (EventTimingEnum timing in Application.BeforeAndAfter)
                DocumentEvents.FireChange(reasonsForChange, timing);
        }

        /// <summary>
        /// Host side: the user closes the document.
        /// </summary>
        public void Close()
        {
            _application.ApplicationEvents.FireCloseDocument(this, EventTimingEnum.kBefore);
            Open = false;
            _application.Documents.Items.Remove(this);
            _application.ForgetDocument(this);
            _application.ApplicationEvents.FireCloseDocument(this, EventTimingEnum.kAfter);
        }
    }

    public class DocumentEvents
    {
        public event DocumentChangeEventHandler OnChange;

        internal void FireChange(CommandTypesEnum reasons, EventTimingEnum timing)
        {
            HandlingCodeEnum code;
            if (OnChange != null) OnChange(reasons, timing, new NameValueMap(), out code);
        }
    }

    /// <summary>
    /// The open documents. Open with openVisible shows the document in a new view that fills the
    /// client area and activates it.
    /// </summary>
    public class Documents : HostCollection<Document>
    {
        private readonly Application _application;

        internal Documents(Application application) { _application = application; }

        public Document Open(string FullFileName, bool OpenVisible)
        {
            Document document = Items.Find(d => d.FullFileName == FullFileName);
            if (document == null)
            {
                document = new Document(_application, FullFileName);
                Items.Add(document);
            }
            if (OpenVisible)
                _application.ActivateView(new View(document)
                {
                    Left = _application.MDIClientLeft, Top = _application.MDIClientTop,
                    Width = _application.MDIClientWidth, Height = _application.MDIClientHeight
                });
            return document;
        }

        public Document get_ItemByName(string DocumentName)
        {
            Document document = Items.Find(d => d.FullDocumentName == DocumentName);
            if (document == null)
                throw new ArgumentException("No open document " + DocumentName);
            return document;
        }
    }

    /// <summary>
    /// A view of a document; SaveAsBitmap writes a bitmap of the given size.
    /// </summary>
    public class View
    {
        public View(Document document) { Document = document; }

        public Document Document { get; private set; }
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public void SaveAsBitmap(string FullFileName, int Width, int Height)
        {
            using (Bitmap bitmap = new Bitmap(Width, Height))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                    graphics.Clear(Color.White);
                bitmap.Save(FullFileName, ImageFormat.Bmp);
            }
        }
    }

    /// <summary>
    /// A web page shown by the host in a view (named by the event delegates of 001_Inventor/src).
    /// </summary>
    public class WebView
    {
    }

    public class ApplicationEvents
    {
        public event ViewEventHandler OnActivateView;
        public event ViewEventHandler OnDeactivateView;
        public event ViewEventHandler OnCloseView;
        public event ViewEventHandler OnMoveView;
        public event ViewEventHandler OnResizeView;
        public event WebViewEventHandler OnActivateWebView;
        public event WebViewEventHandler OnDeactivateWebView;
        public event WebViewEventHandler OnCloseWebView;
        public event CloseDocumentEventHandler OnCloseDocument;

        internal void FireActivateView(View view)
        {
            HandlingCodeEnum code;
            foreach (EventTimingEnum timing in Application.BeforeAndAfter)
                if (OnActivateView != null) OnActivateView(view, timing, new NameValueMap(), out code);
        }

        internal void FireCloseDocument(Document document, EventTimingEnum timing)
        {
            HandlingCodeEnum code;
            if (OnCloseDocument != null) OnCloseDocument(document, document.FullDocumentName, timing, new NameValueMap(), out code);
        }
    }

    public class Transaction
    {
        internal Transaction(Document document) { Document = document; }
        public Document Document { get; private set; }
    }

    public class TransactionEvents
    {
        public event TransactionEventHandler OnUndo;
        public event TransactionEventHandler OnRedo;

        internal void Fire(bool undo, Transaction transaction)
        {
            HandlingCodeEnum code;
            TransactionEventHandler handler = undo ? OnUndo : OnRedo;
            foreach (EventTimingEnum timing in Application.BeforeAndAfter)
                if (handler != null) handler(transaction, new NameValueMap(), timing, out code);
        }
    }

    /// <summary>
    /// Host side: Undo / Redo of the last transaction on the active document.
    /// </summary>
    public class TransactionManager
    {
        private readonly Application _application;

        internal TransactionManager(Application application) { _application = application; }

        public TransactionEvents TransactionEvents { get; } = new TransactionEvents();

        public void Undo() { TransactionEvents.Fire(true, new Transaction(_application.ActiveDocument)); }
        public void Redo() { TransactionEvents.Fire(false, new Transaction(_application.ActiveDocument)); }
    }
}
