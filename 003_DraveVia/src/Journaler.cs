/*
 * Records calls made on DCM2 objects as XML journals. ILoggable callbacks reach Journaler, each
 * parent gets its own file when its constructor call is entered, and each journaled call becomes a
 * Call element holding InArgs, OutArgs and an optional return value. Values of UseOriginalType
 * types are written directly and arrays go through JournalArrayObject. Any other object becomes a
 * JournalObject whose UID is kept in UIDHash, so the same object gets the same id across calls,
 * and objects first used on a writer are later written as UIDMapping elements. A per-parent level
 * counter and a method stack pick which nested calls are written, per-task calls are buffered in
 * memory and merged back, and chosen evaluate calls are bracketed by Xmit snapshots that
 * ExtractXmits can split into files.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Collections.Generic;

namespace DraveVia
{
    public class Journaler : IDisposable, ILoggable
    {
        /// <summary>
        /// One root XmlWriter per parent object, added when that parent's constructor call is
        /// entered.
        /// </summary>
        private Dictionary<object, XmlWriter> writers = new Dictionary<object, XmlWriter>();
        /// <summary>
        /// Sequence number of each root writer, equal to the number of writers when it was made, so
        /// the first parent writes its .xml and .tmp with 0 after the root name, the second with 1.
        /// </summary>
        private Dictionary<XmlWriter, int> writerID = new Dictionary<XmlWriter, int>();
        
        /// <summary>
        /// For each JournalObject, the writers that already have it queued or written as a
        /// UIDMapping; this keeps the mapping from being queued twice on one writer.
        /// </summary>
        internal Dictionary<JournalObject, List<XmlWriter>> writerMappings =
            new Dictionary<JournalObject, List<XmlWriter>>();
        /// <summary>
        /// Maps each object journaled by reference to its JournalObject so that a repeat argument
        /// reuses its UID; lookups and inserts are made under UIDHashLock.
        /// </summary>
        internal Dictionary<object, JournalObject> UIDHash { get; } =
            new Dictionary<object, JournalObject>();

        /// <summary>
        /// Returns the existing JournalObject for obj and, the first time obj is used on this
        /// writer, records the writer and pushes obj onto that writer's pending-mapping stack;
        /// later uses on the same writer change nothing. Requires obj to be in UIDHash, which
        /// callers check under UIDHashLock.
        /// </summary>
        internal JournalObject GetJournalObjectFromHash(object obj, XmlWriter writer)
        {
            JournalObject output = UIDHash[obj];
            if (!mappingsToOutput.ContainsKey(writer))
            {
                mappingsToOutput.Add(writer, new Stack<object>());
            }
            if (writerMappings.ContainsKey(output))
            {
                if (!writerMappings[output].Contains(writer))
                {
                    writerMappings[output].Add(writer);
                    mappingsToOutput[writer].Push(obj);
                }
            }
            else
            {
                writerMappings.Add(output, new List<XmlWriter> { writer });
                mappingsToOutput[writer].Push(obj);
            }
            return output;
        }

        /// <summary>
        /// Guards UIDHash for both GetJournalObject and JournalArrayObject.WriteXml.
        /// </summary>
        internal object UIDHashLock = new object();
        private object XmlWriterLock = new object();
        /// <summary>
        /// Types written by their own value instead of by UID; filled in the constructor.
        /// </summary>
        internal List<Type> UseOriginalType { get; } = new List<Type>();
        private string filenameRoot = null;
        /// <summary>
        /// Per-parent nesting counter read by IsInDCM; it rises when a call is written on the root
        /// writer and falls on the matching leave, and its parity decides which entering calls are
        /// recorded.
        /// </summary>
        private Dictionary<object, uint> dcmLevel = new Dictionary<object, uint>();
        /// <summary>
        /// Methods whose Call element is open on a root writer; a leave is written only when its
        /// method is on top. One stack serves every parent.
        /// </summary>
        private Stack<MethodBase> methodStack = new Stack<MethodBase>();
        private List<MethodBase> xmitMethods = null;
        /// <summary>
        /// True while DebugXmitOpts runs, which makes IsActive false so callbacks arriving then are
        /// not journaled.
        /// </summary>
        private bool IsXmiting { get; set; }
        /// <summary>
        /// Objects per writer whose UIDMapping is still to be written; emptied when the parent's
        /// level is back at zero.
        /// </summary>
        internal Dictionary<XmlWriter, Stack<object>> mappingsToOutput =
            new Dictionary<XmlWriter, Stack<object>>();

        private static string CopyrightYear
        {
            get { return "2014"; }
        }
        /// <summary>
        /// With enter true this reports an odd level, with enter false an even one. Example: a
        /// plain call at level 0 passes and raises the level to 1; a frustum call then passes,
        /// while another plain call is skipped. Throws if the parent has no level entry yet.
        /// </summary>
        private bool IsInDCM(object dcm, bool enter)
        {
            uint level = this.dcmLevel[dcm];
            return (level % 2 == 1) == enter;
        }
        /// <summary>
        /// Chains to the main constructor with no method list, then, only when xmitEvaluates is
        /// true, selects every public DCM2 overload named Evaluate, ReEvaluate, DynamicEvaluate or
        /// MoveAndEvaluate for snapshots; otherwise the list stays null and WriteXmit does nothing.
        /// </summary>
        public Journaler(string folder, string rootFilename, bool xmitEvaluates) :
            this(folder, rootFilename)
        {
            if (!xmitEvaluates)
            {
                return;
            }
            // Acquire the names of the evaluation methods.  This assumes the API doesn't change.
            xmitMethods = new List<MethodBase>();
            foreach (var method in typeof(DCM2).GetMethods())
            {
                var methodName = method.Name;
                if (methodName == "Evaluate" || methodName == "ReEvaluate" || methodName == "DynamicEvaluate" ||
                   methodName == "MoveAndEvaluate")
                {
                    xmitMethods.Add(method);
                }
            }
        }

        /// <summary>
        /// Builds the journal root path and creates the folder if needed. Example: folder C:/tmp
        /// and rootFilename run give C:\tmp\run.NETjou, to which the writer number and .xml or .tmp
        /// are appended later.
        /// </summary>
        public Journaler(string folder, string rootFilename, List<MethodBase> xmitMethods = null)
        {
            if (folder == null)
            {
                folder = Directory.GetCurrentDirectory();  // Playback temp files will land somewhere
            }
            // Separators are turned into backslashes so the trailing-separator check below sees
            // one form.
            filenameRoot = folder.Replace("/", "\\");
            if (!Directory.Exists(filenameRoot))
            {
                try
                {
                    Directory.CreateDirectory(filenameRoot);
                }
                catch
                {
                    // Any failure to create the folder surfaces as InvalidDataException naming the
                    // path.
                    throw new InvalidDataException("Error when creating directory " + filenameRoot);
                }
            }
            if (!filenameRoot.EndsWith("\\"))
            {
                filenameRoot += "\\";
            }
            filenameRoot += rootFilename + ".NETjou";
            UseOriginalType.Add(typeof(double));
            UseOriginalType.Add(typeof(int));
            UseOriginalType.Add(typeof(bool));
            UseOriginalType.Add(typeof(DCM2.VersionInfo));
            UseOriginalType.Add(typeof(DCM2.FrustumDelegates));
            UseOriginalType.Add(typeof(DCM2.BSData));
            UseOriginalType.Add(typeof(DCM2.ConicData));
            UseOriginalType.Add(typeof(string));
            // Every public or nested-public enum in the executing assembly is also written by
            // value.
            foreach (var type in Assembly.GetExecutingAssembly().GetTypes().Where(t =>
            {
                return t.IsEnum && (t.IsNestedPublic || t.IsPublic);
            }).ToList())
            {
                UseOriginalType.Add(type);
            }
            this.xmitMethods = xmitMethods;
            IsXmiting = false;
            MultipleTaskWriters = new Dictionary<IMultipleTasks, XmlWriter[]>();
            MultipleTaskStrings = new Dictionary<IMultipleTasks, StringBuilder[]>();
        }
        /// <summary>
        /// Ends each open document, which closes the DCM2 root and any element still open, then
        /// flushes and closes the file. Does nothing if the journaler is already inactive.
        /// </summary>
        public void Dispose()
        {
            if (!IsActive)
            {
                return;
            }
            // Clearing the root first makes IsActive false, so later callbacks are ignored and the
            // finalizer does not throw.
            filenameRoot = null;
            foreach (var writer in this.writers.Values)
            {
                writer.WriteEndDocument();
                writer.Flush();
                writer.Close();
                writer.Dispose();
            }
            this.writers.Clear();
        }
        ~Journaler()
        {
            if (IsActive)
            {
                throw new Exception("Must dispose of journaler before call to finalizer");
            }
        }
        /// <summary>
        /// Drives a JournalXmlReader over the file, calling Read until it reports EOF; Replay
        /// itself does nothing else.
        /// </summary>
        public static void Replay(string filename)
        {
            using (JournalXmlReader xmlReader = new JournalXmlReader(filename))
            {
                while (!xmlReader.EOF)
                {
                    xmlReader.Read();
                }
            }
        }
        public static List<string> ExtractXmits(string filename)
        {
            List<string> output = new List<string>();
            XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();
            // Snapshots are stored as XML comments inside Xmit elements, so comments must not be
            // skipped.
            xmlReaderSettings.IgnoreComments = false;
            xmlReaderSettings.IgnoreWhitespace = true;
            using (XmlReader xmlReader = XmlReader.Create(filename, xmlReaderSettings))
            {
                Dictionary<string, uint> xmitCounts = new Dictionary<string, uint>();
                Stack<uint> openXmits = new Stack<uint>();
                // Snapshots nest like calls. A Start pushes its per-function index, and the next
                // End pops it, so each End pairs with the innermost open Start. An End with no open
                // Start, as a constructor's, takes the next index of its function.
                while (xmlReader.ReadToFollowing("Xmit"))
                {
                    bool isStart = xmlReader.GetAttribute("when") == "Start";
                    // Names are lowercased, so Evaluate and evaluate share one counter and one
                    // file name.
                    string func = xmlReader.GetAttribute("func").ToLower();
                    if (!xmitCounts.ContainsKey(func))
                    {
                        xmitCounts.Add(func, 0);
                    }
                    uint index;
                    if (isStart)
                    {
                        index = xmitCounts[func];
                        openXmits.Push(index);
                        xmitCounts[func] = xmitCounts[func] + 1;
                    }
                    else
                    {
                        index = (openXmits.Count > 0) ? openXmits.Pop() : xmitCounts[func]++;
                    }
                    // Example: the first Evaluate Start gives evaluate0_start.xmt and its End
                    // gives evaluate0_end.xmt; the files are written relative to the current
                    // directory.
                    string xmitFilename = func + index.ToString() + ((isStart) ? "_start" : "_end") + ".xmt";
                    // Moves to the Xmit element's child, the comment WriteXmit wrote, whose Value
                    // is the snapshot text.
                    xmlReader.Read();
                    File.WriteAllText(xmitFilename, xmlReader.Value);
                    output.Add(xmitFilename);
                }
            }
            return output;
        }
        /// <summary>
        /// Journaling is on only between construction and Dispose, and never while a snapshot is
        /// being taken.
        /// </summary>
        internal bool IsActive
        {
            get { return this.filenameRoot != null && !IsXmiting; }
        }
        void ILoggable.FunctionEnter(object parent, MethodBase method, params Object[] args)
        {
            if (!IsActive)
            {
                return;
            }
            this.WriteFunctionEnter(parent, method, false, args);
        }
        /// <summary>
        /// Frustum entries are accepted but nothing is written; only FrustumFunctionCall records a
        /// frustum call.
        /// </summary>
        void ILoggable.FrustumFunctionEnter(object parent, MethodBase method)
        {
            if (!IsActive)
            {
                return;
            }
        }
        void ILoggable.FrustumFunctionCall(object parent, MethodBase method, params Object[] args)
        {
            if (!IsActive)
            {
                return;
            }
            WriteFunctionEnter(parent, method, true, args);
        }
        void ILoggable.FunctionLeave(object parent, MethodBase method, Object retVal, params Object[] args)
        {
            if (!IsActive)
            {
                return;
            }
            WriteFunctionLeave(parent, method, retVal, false, args);
        }
        void ILoggable.FrustumFunctionLeave(object parent, MethodBase method, Object retVal, params Object[] args)
        {
            if (!IsActive)
            {
                return;
            }
            WriteFunctionLeave(parent, method, retVal, true, args);
        }

        /// <summary>
        /// Passes the parent's root writer, or null before its constructor has made one, to
        /// DCM2.SetJournalLabel. Runs for every callback before any filtering and requires parent
        /// to be a DCM2.
        /// </summary>
        private void SetJournalLabel(object parent, MethodBase method, bool entering, object retVal, params Object[] args)
        {
            XmlWriter xmlWriter = null;
            this.writers.TryGetValue(parent, out xmlWriter);
            ((DCM2)parent).SetJournalLabel(this, xmlWriter, method, entering, retVal, args);
        }
        /// <summary>
        /// Writes the opening half of a call: an optional Xmit Start, then a Call element with func
        /// and nargs and its InArgs, leaving Call open for WriteFunctionLeave. Frustum calls are
        /// written only at odd levels and plain calls only at even ones, so a plain call made while
        /// another is open is dropped.
        /// </summary>
        private void WriteFunctionEnter(object parent, MethodBase method, bool frustum, params Object[] args)
        {
            SetJournalLabel(parent, method, true, null, args);
            CallInfo info = new CallInfo(this, frustum, method);
            if (!this.dcmLevel.ContainsKey(parent))
            {
                this.dcmLevel.Add(parent, 0);
            }
            // A skipped frustum call whose second argument is a task manager still raises the
            // level; WriteFunctionLeave lowers it again when the leave finds its method not on top
            // of the stack, keeping the parity of the enclosing calls.
            if (frustum && !IsInDCM(parent, true))
            {
                if (args.Length == 2 && args[1] is IMultipleTasks)
                {
                    this.dcmLevel[parent] = this.dcmLevel[parent] + 1;
                }
                return;
            }
            if (!frustum && !IsInDCM(parent, false))
            {
                return;
            }
            // A frustum call whose second argument is a task manager opens one in-memory writer
            // per task before any per-task call can be routed to them.
            if ((frustum && args.Length == 2) && (args[1] is IMultipleTasks))
            {
                CreateMultipleTaskWriters((IMultipleTasks)args[1]);
            }
            // Entering a constructor starts the parent's file and opens its DCM2 root element;
            // this must come before the writers lookup below, which throws for a parent without a
            // file.
            if (method is ConstructorInfo)
            {
                XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
                xmlWriterSettings.Indent = true;
                xmlWriterSettings.IndentChars = "  ";
                xmlWriterSettings.NewLineChars = "\r\n";
                xmlWriterSettings.NewLineHandling = NewLineHandling.Replace;
                XmlWriter xmlWriter = XmlWriter.Create(
                    filenameRoot + this.writers.Count.ToString() + ".xml", xmlWriterSettings);
                this.writerID.Add(xmlWriter, this.writers.Count);
                xmlWriter.WriteStartDocument();
                xmlWriter.WriteStartElement("DCM2");
                writers.Add(parent, xmlWriter);
            }
            XmlWriter rootWriter = this.writers[parent];
            XmlWriter writer = RetriveFunctionWriter(rootWriter, args);
            // Only calls on the root writer nest: they are pushed and raise the level, while
            // per-task calls go to their buffer without touching either.
            if (writer == rootWriter)
            {
                this.methodStack.Push(method);
                this.dcmLevel[parent] = this.dcmLevel[parent] + 1;
            }
            WriteXmit(writer, parent, method, true);
            writer.WriteStartElement("Call");
            writer.WriteAttributeString("func", info.Function);
            writer.WriteAttributeString("nargs", method.GetParameters().Length.ToString());
            WriteArguments(info, writer, true, args);
            // Flushes so the opening of the call reaches the writer's target before the call
            // proceeds.
            writer.Flush();
        }
        /// <summary>
        /// Writes the closing half of a call: OutArgs, an optional return element and the end of
        /// Call, then any pending UIDMapping elements, the application header after a constructor,
        /// and an optional Xmit End.
        /// </summary>
        private void WriteFunctionLeave(object parent, MethodBase method, Object retVal, bool frustum, params Object[] args)
        {
            SetJournalLabel(parent, method, false, retVal, args);
            CallInfo info = new CallInfo(this, frustum, method);
            XmlWriter rootWriter = this.writers[parent];
            XmlWriter writer = RetriveFunctionWriter(rootWriter, args);
            if (writer == rootWriter)
            {
                // A root-writer leave whose method is not on top of the stack is treated as a call
                // that was not written on entry and writes nothing, apart from undoing a skipped
                // task-manager call's level bump.
                if (!(this.methodStack.Count > 0) || this.methodStack.Peek() != method)
                {
                    if (frustum && args.Length == 2 && args[1] is IMultipleTasks)
                    {
                        this.dcmLevel[parent] = this.dcmLevel[parent] - 1;
                    }
                    return;
                }
                this.dcmLevel[parent] = this.dcmLevel[parent] - 1;
                this.methodStack.Pop();
            }
            // Copies the task buffers into the still-open Call before OutArgs, in task order, and
            // drops that manager's writers.
            if ((frustum && args.Length == 2) && (args[1] is IMultipleTasks))
            {
                DisposeMultipleTaskWriters(rootWriter, (IMultipleTasks)args[1]);
            }
            WriteArguments(info, writer, false, args);
            string retValString = null;
            string retValType = null;
            // A constructor's return value is the new DCM2, written by UID under type DCM2.
            if (method is ConstructorInfo)
            {
                retValString = GetJournalObject(retVal, writer, typeof(DCM2)).ToString();
                retValType = typeof(DCM2).ToString();
            }
            else if (method is MethodInfo)
            {
                Type type = ((MethodInfo)method).ReturnType;
                retValType = type.ToString();
                object output = GetJournalObject(retVal, writer, type);
                if (type != typeof(void))
                {
                    // Void methods get no return element; a null result is written as null and a
                    // double in e17 form, 18 significant digits, so it reads back to the same
                    // value.
                    retValString = (output != null) ? ((output is double) ? ((double)output).ToString("e17") : output.ToString()) : "null";
                }
            }
            if (retValString != null)
            {
                writer.WriteStartElement("return");
                writer.WriteAttributeString("type", retValType);
                writer.WriteValue(retValString);
                writer.WriteEndElement();
            }
            // Closes the Call element opened in WriteFunctionEnter.
            writer.WriteEndElement();
            writer.Flush();
            // Once the outermost call on this parent has returned, each object queued on this
            // writer gets a UIDMapping with its UID label and native pointer in hex, and the queue
            // is emptied. A Stack enumerates newest first, so mappings appear in reverse order of
            // first use.
            if (this.dcmLevel[parent] == 0)
            {
                foreach (var obj in this.mappingsToOutput[writer])
                {
                    writer.WriteStartElement("UIDMapping");
                    writer.WriteAttributeString("uid", UIDHash[obj].ToString());
                    if (obj is DCM2)
                    {
                        writer.WriteAttributeString("native_pointer", ((DCM2)obj).ds.ToString("X"));
                    }
                    else
                    {
                        writer.WriteAttributeString("native_pointer", ((DCM2)parent).GetUnmanagedPointer(obj).ToString("X"));
                    }
                    writer.WriteEndElement();
                }
                mappingsToOutput[writer].Clear();
            }
            // The header comment is placed after the constructor's Call element.
            if (method is ConstructorInfo)
            {
                WriteApplicationHeader(writer, (DCM2)parent);
            }
            WriteXmit(writer, parent, method, false);
        }
        /// <summary>
        /// Writes InArgs or OutArgs with an ISO 8601 timestamp and one ParamN element per declared
        /// parameter carrying its full type name. On entry an out parameter gets an empty element
        /// and consumes no value, matching GetJournalObjects; nulls print as null, IJournible
        /// values write themselves and doubles use e17.
        /// </summary>
        private void WriteArguments(CallInfo info, XmlWriter xmlWriter, bool entering, params Object[] args)
        {
            List<object> values = GetJournalObjects(xmlWriter, info, entering, args);
            int valueIndex = 0;
            xmlWriter.WriteStartElement(((entering) ? "In" : "Out") + "Args");
            xmlWriter.WriteAttributeString("time", DateTime.Now.ToString("o"));  // ISO 8601
            for (int i = 0; i < info.Parameters.Length; ++i)
            {
                xmlWriter.WriteStartElement("Param" + i.ToString());
                xmlWriter.WriteAttributeString("type", info.Parameters[i].ParameterType.FullName);
                if (!entering || !info.Parameters[i].IsOut)
                {
                    var value = values[valueIndex++];
                    if (value == null)
                    {
                        xmlWriter.WriteValue("null");
                    }
                    else if (value is IJournible)
                    {
                        ((IJournible)value).WriteXml(xmlWriter, this);
                    }
                    else if (value is double)
                    {
                        xmlWriter.WriteValue(((double)value).ToString("e17"));
                    }
                    else
                    {
                        xmlWriter.WriteValue(value.ToString());
                    }
                }
                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();
        }
        /// <summary>
        /// Converts raw arguments into the values WriteArguments prints, skipping out parameters on
        /// entry. Example: for f(int a, out double b), entry yields [a] and leave yields [a, b]. A
        /// method with one array or by-ref array parameter has the whole args array journaled as
        /// that single array, and null args yield one null.
        /// </summary>
        private List<object> GetJournalObjects(XmlWriter writer, CallInfo info, bool entering, params Object[] originals)
        {
            List<object> output = new List<object>();
            if (originals == null)
            {
                output.Add(null);
                return output;
            }
            if (info.Parameters.Length == 1 && (info.Parameters[0].ParameterType.FullName.EndsWith("[]") ||
                                                info.Parameters[0].ParameterType.FullName.EndsWith("[]&")))
            {
                output.Add(GetJournalObject(originals, writer, info.Parameters[0].ParameterType));
            }
            else
            {
                int currentOriginalIndex = 0;
                for (int i = 0; i < info.Parameters.Length; ++i)
                {
                    ParameterInfo pInfo = info.Parameters[i];
                    if (!entering || !pInfo.IsOut)
                    {
                        output.Add(GetJournalObject(originals[currentOriginalIndex], writer, pInfo.ParameterType));
                        ++currentOriginalIndex;
                    }
                }
            }
            return output;
        }
        /// <summary>
        /// Returns null for null, a JournalArrayObject for arrays, the value itself for
        /// UseOriginalType types, and otherwise the object's JournalObject, created and registered
        /// the first time the object is seen.
        /// </summary>
        private object GetJournalObject(Object original, XmlWriter writer, Type type)
        {
            if (original == null)
            {
                return null;
            }
            // By-ref and pointer types are reduced to their element type, so double& is handled as
            // double and int[]& as int[].
            if (!type.IsArray && type.GetElementType() != null)
            {
                type = type.GetElementType();
            }
            if (type.IsArray)
            {
                return new JournalArrayObject((Array)original);
            }
            if (UseOriginalType.Contains(type))
            {
                return original;
            }
            // Lookup and creation share one lock, and the JournalObject constructor adds the
            // object to UIDHash, so an object cannot be registered twice.
            lock (UIDHashLock)
            {
                if (UIDHash.ContainsKey(original))
                {
                    return GetJournalObjectFromHash(original, writer);
                }
                return new JournalObject(this, writer, original);
            }
        }
        /// <summary>
        /// Appends an XML comment giving the DCM2 version, the runtime, operating system and
        /// logical CPU count, each processor name from WMI Win32_Processor, and memory from
        /// Win32_OperatingSystem.
        /// </summary>
        private void WriteApplicationHeader(XmlWriter writer, DCM2 dcm)
        {
            string newLine = "\r\n\t";
            string header = newLine + "DCM .NET Journal File, Copyright " + CopyrightYear + " Siemens Industry Software";
            header += newLine + "DCM2 version " + dcm.GetVersion();
            header += newLine;
            header += newLine + ".NET Version        : " + Environment.Version;
            header += newLine + "Operating System    : " + Environment.OSVersion.ToString();
            header += newLine + "No. of Logical CPUs : " + Environment.ProcessorCount;
            using (ManagementObjectSearcher objectSearch = new ManagementObjectSearcher("select * from Win32_Processor"))
            using (ManagementObjectCollection processors = objectSearch.Get())
            {
                foreach (ManagementObject prop in processors)
                {
                    header += newLine + "CPU Name            : " + prop["Name"];
                }
            }
            double totalMemory = 0;
            double freeMemory = 0;
            using (ManagementObjectSearcher getPhysicalMemory =
                new ManagementObjectSearcher("select * from Win32_OperatingSystem"))
            using (ManagementObjectCollection systems = getPhysicalMemory.Get())
            {
                foreach (ManagementObject prop in systems)
                {
                    totalMemory = Convert.ToUInt64(prop["TotalVisibleMemorySize"]);
                    freeMemory = Convert.ToUInt64(prop["FreePhysicalMemory"]);
                }
            }
            // WMI reports these sizes in kilobytes, so dividing by 2 to the 20th gives gigabytes:
            // 16777216 becomes 16.00GB.
            totalMemory /= Math.Pow(2, 20);
            freeMemory /= Math.Pow(2, 20);
            header += newLine + "Memory              : " + totalMemory.ToString("F") + "GB, free " +
                      freeMemory.ToString("F") + "GB";
            writer.WriteComment(header + newLine);
        }
        /// <summary>
        /// For selected methods, asks the parent to write a snapshot to this writer's .tmp file and
        /// embeds the file's text as a comment in an Xmit element marked Start or End. A
        /// constructor gets only an End snapshot, and a false result from DebugXmitOpts leaves an
        /// error message instead.
        /// </summary>
        private void WriteXmit(XmlWriter writer, object parent, MethodBase method, bool entering)
        {
            if (this.xmitMethods == null || !this.xmitMethods.Contains(method))
            {
                return;
            }
            if (method is ConstructorInfo && entering)
            {
                return;
            }
            string tmpFilename = this.filenameRoot + this.writerID[writer].ToString() + ".tmp";
            // IsXmiting suspends journaling for the length of the snapshot call.
            IsXmiting = true;
            bool result = ((DCM2)parent).DebugXmitOpts(tmpFilename);
            IsXmiting = false;
            writer.WriteStartElement("Xmit");
            writer.WriteAttributeString("func", method.Name);
            writer.WriteAttributeString("when", (entering) ? "Start" : "End");
            if (result)
            {
                writer.WriteComment(File.ReadAllText(tmpFilename));
            }
            else
            {
                writer.WriteComment("Error writing xmit file");
            }
            writer.WriteEndElement();
            writer.Flush();
        }

        /// <summary>
        /// In-memory writers and their buffers per task manager, indexed by task number; they exist
        /// only between the enclosing frustum call's entry and leave.
        /// </summary>
        private Dictionary<IMultipleTasks, XmlWriter[]> MultipleTaskWriters { get; set; }
        private Dictionary<IMultipleTasks, StringBuilder[]> MultipleTaskStrings { get; set; }

        /// <summary>
        /// Fragment conformance lets each buffer hold a series of Call elements with no root
        /// element, ready to be copied raw into the file.
        /// </summary>
        private void CreateMultipleTaskWriters(IMultipleTasks taskManager)
        {
            StringBuilder[] stringBuilders = new StringBuilder[taskManager.NumberOfTasks];
            XmlWriter[] xmlWriters = new XmlWriter[taskManager.NumberOfTasks];
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
            xmlWriterSettings.Indent = true;
            xmlWriterSettings.IndentChars = "  ";
            xmlWriterSettings.NewLineChars = "\r\n";
            xmlWriterSettings.NewLineHandling = NewLineHandling.Replace;
            xmlWriterSettings.ConformanceLevel = ConformanceLevel.Fragment;
            for (int i = 0; i < taskManager.NumberOfTasks; ++i)
            {
                stringBuilders[i] = new StringBuilder();
                xmlWriters[i] = XmlWriter.Create(stringBuilders[i], xmlWriterSettings);
            }
            this.MultipleTaskWriters.Add(taskManager, xmlWriters);
            this.MultipleTaskStrings.Add(taskManager, stringBuilders);
        }
        /// <summary>
        /// Copies each task's buffer into the file writer in task index order and disposes the task
        /// writers. Requires CreateMultipleTaskWriters to have run for the same manager.
        /// </summary>
        private void DisposeMultipleTaskWriters(XmlWriter writer, IMultipleTasks taskManager)
        {
            XmlWriter[] xmlWriters = this.MultipleTaskWriters[taskManager];
            StringBuilder[] stringBuilders = this.MultipleTaskStrings[taskManager];
            for (int i = 0; i < taskManager.NumberOfTasks; ++i)
            {
                writer.WriteRaw(stringBuilders[i].ToString());
                xmlWriters[i].Dispose();
            }
            this.MultipleTaskWriters.Remove(taskManager);
            this.MultipleTaskStrings.Remove(taskManager);
        }

        /// <summary>
        /// Routes a call whose args are exactly a task manager and an int to that task's writer, so
        /// args (manager, 2) go to buffer 2; any other call keeps the root writer. The lookup is
        /// made under XmlWriterLock.
        /// </summary>
        private XmlWriter RetriveFunctionWriter(XmlWriter writer, params object[] args)
        {
            if (args.Length != 2)
            {
                return writer;
            }
            if (!(args[0] is IMultipleTasks) || !(args[1] is int))
            {
                return writer;
            }
            lock (this.XmlWriterLock)
            {
                return this.MultipleTaskWriters[(IMultipleTasks)args[0]][(int)args[1]];
            }
        }

        /// <summary>
        /// Label and parameters of a call. For a frustum call the method's type must itself be
        /// nested: method M on Outer.Inner gives Outer.Inner.M, while a plain call on DCM2 gives
        /// DCM2.M.
        /// </summary>
        private struct CallInfo
        {
            public readonly string Function;
            public readonly ParameterInfo[] Parameters;

            public CallInfo(Journaler journaler, bool frustum, MethodBase method)
            {
                this.Function = ((frustum) ? method.ReflectedType.ReflectedType.Name + "." : "") +
                                method.ReflectedType.Name + "." + method.Name;
                this.Parameters = method.GetParameters();
            }
        }
    }
    /// <summary>
    /// An object journaled by reference. UIDs come from a static counter shared by every Journaler,
    /// starting at 0 and rising by one per object.
    /// </summary>
    internal class JournalObject
    {
        private object original;
        private uint uid;
        private static uint nextUID;
        public string Label { get; set; }

        /// <summary>
        /// Registers the object in UIDHash, which throws if it is already there, and when a writer
        /// is given queues the object for that writer's UIDMapping output and records the writer.
        /// </summary>
        public JournalObject(Journaler journaler, XmlWriter writer, object original)
        {
            this.original = original;
            this.uid = nextUID;
            ++nextUID;
            this.Label = null;
            journaler.UIDHash.Add(original, this);
            if (writer != null)
            {
                if (!journaler.mappingsToOutput.ContainsKey(writer))
                {
                    journaler.mappingsToOutput.Add(writer, new Stack<object>());
                }
                journaler.mappingsToOutput[writer].Push(original);
                journaler.writerMappings.Add(this, new List<XmlWriter> { writer });
            }
        }
        public uint UID { get { return this.uid; } }
        public override string ToString()
        {
            // The UID, a dot, then the label: UID 5 with no label gives 5., with label X gives
            // 5.X.
            return this.uid.ToString() + "." + ((Label != null) ? Label : "");
        }
    }
    /// <summary>
    /// Writes an array argument into the current element as a length attribute followed by one e
    /// element per item.
    /// </summary>
    internal class JournalArrayObject : IJournible
    {
        private Array original;
        void IJournible.ReadXml(JournalXmlReader reader)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Must run before the enclosing element has any content, since it adds the length
        /// attribute first. A null array is written as null, an empty one as empty.
        /// </summary>
        void IJournible.WriteXml(XmlWriter writer, Journaler journaler)
        {
            if (this.original == null)
            {
                writer.WriteValue("null");
                return;
            }
            writer.WriteAttributeString("length", this.original.Length.ToString());
            if (this.original.Length == 0)
            {
                writer.WriteValue("empty");
                return;
            }
            // Each element's branch is chosen from the array's declared element type, not the
            // element's runtime type.
            Type type = this.original.GetType().GetElementType();
            bool useOriginalType = journaler.UseOriginalType.Contains(type);
            // The lookup and the insert share the journaler's lock, as in GetJournalObject.
            lock (journaler.UIDHashLock)
            {
                foreach (var element in original)
                {
                    writer.WriteStartElement("e");
                    if (element == null)
                    {
                        writer.WriteValue("null");
                    }
                    else if (type == typeof(double))
                    {
                        writer.WriteValue(((double)element).ToString("e17"));
                    }
                    else if (useOriginalType)
                    {
                        writer.WriteValue(element.ToString());
                    }
                    else if (journaler.UIDHash.ContainsKey(element))
                    {
                        writer.WriteValue(journaler.GetJournalObjectFromHash(element, writer).ToString());
                    }
                    else if (type.IsArray)
                    {
                        ((IJournible)new JournalArrayObject((Array)element)).WriteXml(writer, journaler);
                    }
                    else
                    {
                        // An element not seen before gets a new JournalObject, which queues it for
                        // this writer's UIDMapping output.
                        writer.WriteValue(new JournalObject(journaler, writer, element).ToString());
                    }
                    writer.WriteEndElement();
                }
            }
        }
        public JournalArrayObject(Array original)
        {
            this.original = original;
        }
    }
}
