using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace DraveVia
{
    /// <summary>
    /// Reads a journal written by Journaler node by node and performs each top-level Call again on
    /// a solver: the constructor call makes a new DCM2, and later calls go to it. Nested Calls are
    /// the solver's own callbacks, which it makes again by itself.
    /// </summary>
    internal class JournalXmlReader : IDisposable
    {
        private readonly XmlReader reader;
        private DCM2 dcm;
        /// <summary>The objects the replay has made, by the number of the UID they had in the journal.</summary>
        private readonly Dictionary<string, object> made = new Dictionary<string, object>();

        public JournalXmlReader(string filename)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.IgnoreComments = true;
            settings.IgnoreWhitespace = true;
            reader = XmlReader.Create(filename, settings);
        }

        public bool EOF
        {
            get { return reader.EOF; }
        }

        /// <summary>Moves to the next node; a top-level Call is read whole and performed.</summary>
        public bool Read()
        {
            if (reader.Depth == 1 && reader.NodeType == XmlNodeType.Element && reader.Name == "Call")
            {
                Perform((XElement)XNode.ReadFrom(reader));
                return !reader.EOF;
            }
            return reader.Read();
        }

        public void Dispose()
        {
            reader.Dispose();
        }

        private void Perform(XElement call)
        {
            string func = (string)call.Attribute("func");
            string name = func.Substring(func.IndexOf('.') + 1);
            var parameters = call.Element("InArgs").Elements().ToList();
            Type[] types = parameters.Select(p => TypeOf((string)p.Attribute("type"))).ToArray();
            object[] args = parameters.Select((p, i) => Rebuild(types[i], p)).ToArray();
            object result;
            if (name == ".ctor")
            {
                result = dcm = (DCM2)(typeof(DCM2).GetConstructor(types) ?? throw new InvalidDataException("No DCM2 member " + func)).Invoke(args);
            }
            else
            {
                result = (typeof(DCM2).GetMethod(name, types) ?? throw new InvalidDataException("No DCM2 member " + func)).Invoke(dcm, args);
            }
            XElement returned = call.Element("return");
            if (result != null && returned != null && !IsText(result.GetType()))
            {
                made[Uid(returned.Value)] = result;
            }
        }

        private static Type TypeOf(string typeName)
        {
            return typeof(DCM2).Assembly.GetType(typeName) ?? Type.GetType(typeName, true);
        }

        /// <summary>Values of these types are journaled as text; any other object by its UID.</summary>
        private static bool IsText(Type type)
        {
            return type == typeof(double) || type == typeof(int) || type == typeof(bool) || type == typeof(string) || type.IsEnum;
        }

        private object Rebuild(Type type, XElement parameter)
        {
            string text = parameter.Value;
            // An out parameter has no value on entry.
            if (text == "null" || (type.IsByRef && text == ""))
            {
                return null;
            }
            if (type.IsByRef)
            {
                type = type.GetElementType();
            }
            if (type == typeof(double))
            {
                return double.Parse(text);
            }
            if (type == typeof(int))
            {
                return int.Parse(text);
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (type == typeof(string))
            {
                return text;
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }
            return made[Uid(text)];
        }

        /// <summary>"7.pt" and "7." are both UID 7: the label after the dot may change.</summary>
        private static string Uid(string text)
        {
            return text.Substring(0, text.IndexOf('.'));
        }
    }
}
