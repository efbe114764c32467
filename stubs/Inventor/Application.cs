// Plain stand-in of the CAD host application (namespace Inventor), compiled with 001_Inventor/src
// into the assembly Inventor. It holds only the members that 002_InventorConnect calls, keeps what
// the add-in asked of it as readable state, and raises its events when the host side acts (see
// Documents.cs and UserInterface.cs). The subscription check answers not enabled: only a test's own
// code sets SubscriptionStatus.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Inventor
{
    public enum SubscriptionStatusEnum { kSubscriptionNotEnabled, kSubscriptionEnabled }
    public enum EventTimingEnum { kBefore, kAfter }
    public enum HandlingCodeEnum { kEventNotHandled, kEventHandled }
    public enum IOMechanismEnum { kFileBrowseIOMechanism }

    /// <summary>
    /// A list the host keeps (add-ins, documents, dialogs, windows, buttons), enumerable like its own.
    /// </summary>
    public class HostCollection<T> : IEnumerable
    {
        internal readonly List<T> Items = new List<T>();

        internal T Added(T item)
        {
            Items.Add(item);
            return item;
        }

        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
    }

    /// <summary>
    /// What the host calls on an add-in it loads.
    /// </summary>
    public interface ApplicationAddInServer
    {
        void Activate(ApplicationAddInSite addInSiteObject, bool firstTime);
        void Deactivate();
        void ExecuteCommand(int commandId);
        object Automation { get; }
    }

    /// <summary>
    /// Handed to an add-in on activation: its way to the host.
    /// </summary>
    public class ApplicationAddInSite
    {
        public ApplicationAddInSite(Application application) { Application = application; }
        public Application Application { get; private set; }
    }

    /// <summary>
    /// One entry of the host's add-in list; Hidden is what the add-in manager shows.
    /// </summary>
    public class ApplicationAddIn
    {
        public string ClassIdString { get; internal set; }
        public bool Hidden { get; set; }
    }

    /// <summary>
    /// The host's add-in list. Add registers an add-in server by its Guid attribute, the way the host
    /// lists an add-in it loads: "{GUID}" in upper case.
    /// </summary>
    public class ApplicationAddIns : HostCollection<ApplicationAddIn>
    {
        public ApplicationAddIn Add(ApplicationAddInServer server)
        {
            return Added(new ApplicationAddIn { ClassIdString = "{" + server.GetType().GUID.ToString().ToUpperInvariant() + "}" });
        }

        public ApplicationAddIn get_ItemById(string classIdString)
        {
            ApplicationAddIn addIn = Items.Find(a => string.Equals(a.ClassIdString, classIdString, StringComparison.OrdinalIgnoreCase));
            if (addIn == null)
                throw new ArgumentException("No add-in " + classIdString);
            return addIn;
        }
    }

    /// <summary>
    /// The host's SVF translator: SaveCopyAs writes an .svf file of the document under the options'
    /// SVFFileOutputDir (in output\1, where the viewer pages look) and the collaboration file, a zip
    /// of that folder, to the data medium. SavedCopies lists the collaboration files written.
    /// </summary>
    public class TranslatorAddIn : ApplicationAddIn
    {
        public const string SvfClassIdString = "{C200B99B-B7DD-4114-A5E9-6557AB5ED8EC}";
        public readonly List<string> SavedCopies = new List<string>();

        public bool get_HasSaveCopyAsOptions(object SourceObject, TranslationContext Context, NameValueMap Options)
        {
            return SourceObject is Document && Context.Type == IOMechanismEnum.kFileBrowseIOMechanism;
        }

        public void SaveCopyAs(object SourceObject, TranslationContext Context, NameValueMap Options, DataMedium TargetData)
        {
            Document document = (Document)SourceObject;
            string svfDir = (string)Options.get_Value("SVFFileOutputDir");
            string outputDir = Path.Combine(svfDir, "output", "1");
            Directory.CreateDirectory(outputDir);
            File.WriteAllText(Path.Combine(outputDir, Path.GetFileNameWithoutExtension(document.FullFileName) + ".svf"),
                document.DocumentType + " " + document.FullFileName);
            if (File.Exists(TargetData.FileName))
                File.Delete(TargetData.FileName);
            ZipFile.CreateFromDirectory(svfDir, TargetData.FileName);
            SavedCopies.Add(TargetData.FileName);
        }
    }

    public class SoftwareVersion
    {
        public int Major { get { return 20; } }
        public int Minor { get { return 2; } }
        public string DisplayVersion { get { return Major + "." + Minor; } }
    }

    public class GeneralOptions
    {
        public bool Show3DIndicator { get; set; } = true;
    }

    /// <summary>
    /// Records each help topic asked for, as (help file, topic id).
    /// </summary>
    public class HelpManager
    {
        public readonly List<KeyValuePair<string, string>> TopicsShown = new List<KeyValuePair<string, string>>();

        public void DisplayHelpTopic(string HelpFileName, string HelpTopic)
        {
            TopicsShown.Add(new KeyValuePair<string, string>(HelpFileName, HelpTopic));
        }
    }

    /// <summary>
    /// A modelling environment of the host, named by its internal name.
    /// </summary>
    public class Environment
    {
        public Environment(string internalName) { InternalName = internalName; }
        public string InternalName { get; private set; }
    }

    public class NameValueMap
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public object get_Value(string Name)
        {
            object value;
            return _values.TryGetValue(Name, out value) ? value : null;
        }

        public void set_Value(string Name, object Value) { _values[Name] = Value; }
    }

    public class TranslationContext
    {
        public IOMechanismEnum Type { get; set; }
    }

    public class DataMedium
    {
        public string FileName { get; set; }
    }

    public class TransientObjects
    {
        public TranslationContext CreateTranslationContext() { return new TranslationContext(); }
        public NameValueMap CreateNameValueMap() { return new NameValueMap(); }
        public DataMedium CreateDataMedium() { return new DataMedium(); }
    }

    /// <summary>
    /// The host application. Like the real host it creates its per-version settings folder under the
    /// application-data folder, and it lists its SVF translator among its add-ins.
    /// </summary>
    public class Application
    {
        internal static readonly EventTimingEnum[] BeforeAndAfter = { EventTimingEnum.kBefore, EventTimingEnum.kAfter };

        public Application()
        {
            Directory.CreateDirectory(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "Autodesk", "Inventor " + SoftwareVersion.DisplayVersion));
            ApplicationAddIns.Items.Add(new TranslatorAddIn { ClassIdString = TranslatorAddIn.SvfClassIdString });
            Documents = new Documents(this);
            TransactionManager = new TransactionManager(this);
        }

        /// <summary>
        /// The purchase state the subscription check answers; not enabled unless a test sets it.
        /// </summary>
        public SubscriptionStatusEnum SubscriptionStatus { get; set; } = SubscriptionStatusEnum.kSubscriptionNotEnabled;

        public SubscriptionStatusEnum GetSubscriptionEnablerStatus(string Version)
        {
            return SubscriptionStatus;
        }

        public ApplicationAddIns ApplicationAddIns { get; } = new ApplicationAddIns();
        public Documents Documents { get; private set; }
        public TransientObjects TransientObjects { get; } = new TransientObjects();
        public WebBrowserDialogs WebBrowserDialogs { get; } = new WebBrowserDialogs();
        public UserInterfaceManager UserInterfaceManager { get; } = new UserInterfaceManager();
        public CommandManager CommandManager { get; } = new CommandManager();
        public ApplicationEvents ApplicationEvents { get; } = new ApplicationEvents();
        public TransactionManager TransactionManager { get; private set; }
        public HelpManager HelpManager { get; } = new HelpManager();
        public SoftwareVersion SoftwareVersion { get; } = new SoftwareVersion();
        public GeneralOptions GeneralOptions { get; } = new GeneralOptions();
        public string LanguageCode { get; set; } = "en-US";
        public int MainFrameHWND { get { return 0; } }

        public Document ActiveDocument { get; set; }
        public Document ActiveEditDocument { get; set; }
        public Environment ActiveEnvironment { get; set; }
        public View ActiveView { get; private set; }

        /// <summary>
        /// The client area in which the host lays out its views.
        /// </summary>
        public int MDIClientLeft = 0, MDIClientTop = 0, MDIClientWidth = 1200, MDIClientHeight = 800;

        public void GetMDIClientAreaExtents(out int Left, out int Top, out int Width, out int Height)
        {
            Left = MDIClientLeft; Top = MDIClientTop; Width = MDIClientWidth; Height = MDIClientHeight;
        }

        /// <summary>
        /// Host side: the user activates a view. Its document becomes the active one.
        /// </summary>
        public void ActivateView(View view)
        {
            ActiveView = view;
            ActiveDocument = ActiveEditDocument = view.Document;
            ActiveEnvironment = new Environment(view.Document.DocumentType == DocumentTypeEnum.kAssemblyDocumentObject
                ? "AMxAssemblyEnvironment" : view.Document.DocumentType == DocumentTypeEnum.kPartDocumentObject
                ? "PMxPartEnvironment" : view.Document.DocumentType.ToString());
            ApplicationEvents.FireActivateView(view);
        }

        internal void ForgetDocument(Document document)
        {
            if (ActiveView != null && ActiveView.Document == document)
                ActiveView = null;
            if (ActiveDocument == document)
                ActiveDocument = ActiveEditDocument = null;
        }

        /// <summary>
        /// The host's sign-in, through the sign-in service (stubs/WebServices).
        /// </summary>
        public bool Login()
        {
            Autodesk.WebServicesUI.CWebServicesUIManager signIn = new Autodesk.WebServicesUI.CWebServicesUIManager();
            signIn.Initialize();
            return signIn.Login();
        }
    }
}
