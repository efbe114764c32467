using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace InventorConnect
{
    /// <summary>
    /// Exports one open Inventor document for a given session id. The export goes through the
    /// translator add-in into an SVF output folder plus a ".collaboration" file, and the instance
    /// is registered in a static map keyed by that id. All paths are built lazily and cached: the
    /// temp folder holds "&lt;sessionId&gt;.collaboration", and the LMV folder holds an SVF
    /// subfolder named after that file without its extension. The constructor resolves the
    /// document, registers itself, and then runs GenerateCollaborationFile. That method reuses
    /// existing output unless forced, and otherwise deletes it and exports again.
    /// </summary>
    public class InventorConnectCollaborationFile
    {
        Inventor.Application _inventorApplication;
        Inventor.TranslatorAddIn _svfTranslatorAddIn;
        Inventor._Document _document;
        string _documentFullFileName;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="invApp"></param>
        /// <param name="fullFileName"></param>
        public InventorConnectCollaborationFile(Inventor.Application invApp, string fullFileName,
            string sessionId, bool flagForce = false)
        {
            _inventorApplication = invApp;
            // The add-in is looked up by its id. The "as" cast gives null if the add-in found
            // there is not a TranslatorAddIn.
            _svfTranslatorAddIn = _inventorApplication.ApplicationAddIns.get_ItemById("{C200B99B-B7DD-4114-A5E9-6557AB5ED8EC}") as Inventor.TranslatorAddIn;
            _documentFullFileName = fullFileName;
            Inventor.Documents openedDocuments = _inventorApplication.Documents;
            try
            {
                // This is an exact lookup by name among the open documents. If it throws, the loop
                // below retries with a case-insensitive comparison of full paths.
                _document = openedDocuments.get_ItemByName(_documentFullFileName);
            }
            catch (Exception ex)
            {
                // sometimes it is too strict
                foreach (Inventor._Document doc in openedDocuments)
                {
                    if (doc.FullFileName.Equals(_documentFullFileName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        _document = doc;
                        break;
                    }
                }

                // If neither lookup found the document, the exception is shown and thrown again,
                // so the constructor ends before registering anything in the map.
                if (_document == null)
                {
                    MessageBox.Show(ex.ToString());
                    throw ex;
                }
            }

            SessionId = sessionId;
            // The indexer replaces any earlier entry for the same session id. Registration happens
            // before the export, so the entry stays even when the export fails, because
            // GenerateCollaborationFile catches its own errors.
            MapSessionIdAndCollaborationFile[sessionId] = this;
            GenerateCollaborationFile(flagForce);
        }

        /// <summary>
        /// Lmv data directory
        /// </summary>
        private string fullPathOfLmvDataDirectory;
        public string GetFullPathOfLmvDataDirectory()
        {
            if (fullPathOfLmvDataDirectory == null)
            {
                // The folder is created on the first call. With a store path S, the result is
                // "S\Inventor Connect\LMV\", and the trailing separator lets callers append names
                // directly.
                fullPathOfLmvDataDirectory = ServerData.LwsDocStorePath() + "\\Inventor Connect\\LMV\\";
                if (!Directory.Exists(fullPathOfLmvDataDirectory))
                    Directory.CreateDirectory(fullPathOfLmvDataDirectory);
            }

            return fullPathOfLmvDataDirectory;
        }



        /// <summary>
        /// SVF data directory
        /// </summary>
        private string fullPathOfSvfDataDirectory;
        public string GetFullPathOfSvfDataDirectory()
        {
            if (fullPathOfSvfDataDirectory == null)
            {
                // The SVF folder name is appended without a trailing separator, and this method
                // does not create the folder. For session "abc", the result is the LMV folder
                // followed by "abc".
                fullPathOfSvfDataDirectory = GetFullPathOfLmvDataDirectory() + GetSvfDataFolderName();
            }

            return fullPathOfSvfDataDirectory;
        }

        /// <summary>
        /// Temp directory
        /// </summary>
        private string fullPathOfInventorConnectPlugInDataTmpDirectory;
        public string GenerateFullPathOfInventorConnectPlugInDataTmpDirectory()
        {
            if (fullPathOfInventorConnectPlugInDataTmpDirectory == null)
            {
                // Same pattern as the LMV folder, using the "Temp" branch, and this folder is
                // created on the first call.
                fullPathOfInventorConnectPlugInDataTmpDirectory =
                    ServerData.LwsDocStorePath() + "\\Inventor Connect\\Temp\\";
                if (!Directory.Exists(fullPathOfInventorConnectPlugInDataTmpDirectory))
                    Directory.CreateDirectory(fullPathOfInventorConnectPlugInDataTmpDirectory);
            }

            return fullPathOfInventorConnectPlugInDataTmpDirectory;
        }

        /// <summary>
        /// The derived names are cached on their first use, so changing this field afterwards does
        /// not change any path already computed.
        /// </summary>
        public string SessionId;
        public string GetSessionId()
        {
            return SessionId;
        }

        string collaborationFileName;
        public string GetCollaborationFileName()
        {
            if (collaborationFileName == null)
            {
                // For example, session id "abc" gives "abc.collaboration".
                collaborationFileName = GetSessionId() + ".collaboration";
            }

            return collaborationFileName;
        }

        private string fullPathOfCollaborationFile;
        public string GetFullPathOfCollaborationFile()
        {
            if (fullPathOfCollaborationFile == null)
            {
                fullPathOfCollaborationFile = GenerateFullPathOfInventorConnectPlugInDataTmpDirectory() +
                                              GetCollaborationFileName();
            }

            return fullPathOfCollaborationFile;
        }

        string svfDataFolderName;
        public string GetSvfDataFolderName()
        {
            // Removing the extension gives back the session id. An id containing a dot keeps it:
            // "a.b.collaboration" becomes "a.b".
            if (svfDataFolderName == null)
                svfDataFolderName = Path.GetFileNameWithoutExtension(GetCollaborationFileName());
            return svfDataFolderName;
        }

        /// <summary>
        /// Generate collaboration file by svf format
        /// Save it in the temp folder 
        /// </summary>
        public void GenerateCollaborationFile(bool flagForce = false)
        {
            try
            {
                // Existing output is reused only when not forced and both the file and the folder
                // exist. In every other case, any leftovers are removed so a new export never
                // mixes with older output.
                if (!flagForce && File.Exists(GetFullPathOfCollaborationFile()) &&
                    Directory.Exists(GetFullPathOfSvfDataDirectory()))
                    return;
                else
                {
                    if (File.Exists(GetFullPathOfCollaborationFile()))
                        File.Delete(GetFullPathOfCollaborationFile());
                    if (Directory.Exists(GetFullPathOfSvfDataDirectory()))
                        Directory.Delete(GetFullPathOfSvfDataDirectory(), true);
                }

                Inventor.TranslationContext context = _inventorApplication.TransientObjects.CreateTranslationContext();
                context.Type = Inventor.IOMechanismEnum.kFileBrowseIOMechanism;

                // The option "SVFFileOutputDir" sends the SVF output into this session's folder,
                // while the data medium below names the ".collaboration" file.
                Inventor.NameValueMap translateOptions = _inventorApplication.TransientObjects.CreateNameValueMap();
                translateOptions.set_Value("EnableExpressTranslation", false);
                translateOptions.set_Value("ExportFileProperties", false);
                translateOptions.set_Value("ObfuscateLabels", true);
                translateOptions.set_Value("SVFFileOutputDir", GetFullPathOfSvfDataDirectory());

                Inventor.DataMedium dataMedium = _inventorApplication.TransientObjects.CreateDataMedium();
                dataMedium.FileName = GetFullPathOfCollaborationFile();
                // The export runs only when the translator reports save-copy-as options for this
                // document and context. Otherwise nothing is written and no error is raised.
                if (_svfTranslatorAddIn.get_HasSaveCopyAsOptions(_document, context, translateOptions))
                {
                    // The output folder is created just before the export writes into it.
                    Directory.CreateDirectory(GetFullPathOfSvfDataDirectory());
                    _svfTranslatorAddIn.SaveCopyAs(_document, context, translateOptions, dataMedium);
                }
            }
            catch (Exception ex)
            {
                // Errors are shown in a message box and not rethrown, so callers cannot tell
                // whether the export succeeded.
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// This map is shared by the whole process and keyed by session id, so any code can find
        /// the export that belongs to a session.
        /// </summary>
        public static Dictionary<string, InventorConnectCollaborationFile> MapSessionIdAndCollaborationFile =
            new Dictionary<string, InventorConnectCollaborationFile>();
    }
}
