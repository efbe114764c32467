using System;
using System.Linq;
using System.Text;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace Autodesk.InvPrompter
{
    /// <summary>
    /// Parses the AnswerResult XML to a FlowDocument. Valid element names are p, a, xml, but both case insensitive.
    /// If root is xml then its direct children can be either p, a, or text. If no root exists it must be an
    /// element (which equals to XML root). Every element begins a new paragraph. If the XML is not valid it
    /// is used as text.
    /// </summary>
    public class FlowParser
    {
        /// <summary>
        /// May be null; paragraphs are then still built and the plain text is still collected, but
        /// nothing is added to a document.
        /// </summary>
        private readonly FlowDocument m_flowDoc;

        // clicking on hyperlink
        public event EventHandler<string> HyperlinkClicked;
        private void OnHyperlinkClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is Hyperlink hl)
            {
                // NavigateUri is set for every link that is added, because AddLink adds a link
                // without a valid URI as plain text.
                HyperlinkClicked?.Invoke(this, hl.NavigateUri.AbsoluteUri);
            }
        }

        // actual paragraph
        private Paragraph m_paragraph;

        // xml message with removed xml tags
        private readonly StringBuilder m_text = new StringBuilder();
        public string Text => m_text.ToString();

        // background, when active
        private Brush m_background;
        public Brush Background
        {
            get => m_background;
            set
            {
                m_background = value;
                // A change also recolours the paragraph still being built; paragraphs already
                // finished keep their old background.
                if (m_paragraph != null)
                {
                    m_paragraph.Background = value;
                }
            }
        }

        // initialize using FlowDoc
        public FlowParser(FlowDocument flowDoc)
        {
            m_flowDoc = flowDoc;
        }

        // compares if names equals (case-insensitive), either name can be null
        private bool IsSame(XName a, string b)
        {
            if (a == null || b == null)
            {
                // With one side null this is true only when both are null.
                return a == b;
            }
            return string.Equals(a.LocalName, b, StringComparison.OrdinalIgnoreCase);
        }

        // ends current paragraph (if any) and start new one
        private void NewLine()
        {
            EndLine();
            m_paragraph = new Paragraph();
            if (Background != null)
            {
                m_paragraph.Background = Background;
            }
        }

        // string adds as text to the end of current paragraph
        private void Add(string text)
        {
            if (text == null)
            {
                return;
            }
            if (m_paragraph == null)
            {
                NewLine();
            }
            m_text.Append(text);
            // Text is appended to the plain-text buffer and to the paragraph together, so Text
            // mirrors what is shown.
            m_paragraph.Inlines.Add(text);
        }

        // hyperlink add to the end of current paragraph
        private void Add(Hyperlink hl)
        {
            if (hl == null)
            {
                return;
            }
            if (m_paragraph == null)
            {
                NewLine();
            }
            m_paragraph.Inlines.Add(hl);
        }

        private void AddLine(string text)
        {
            NewLine();
            Add(text);
            EndLine();
        }

        private void EndLine()
        {
            if (m_paragraph != null)
            {
                // The paragraph is cleared even when there is no document, so the next Add always
                // starts a fresh paragraph.
                m_flowDoc?.Blocks.Add(m_paragraph);
            }
            m_paragraph = null;
        }

        // add link element
        private void AddLink(XElement a)
        {
            var hl = new Hyperlink(new Run(a.Value));
            // The href attribute is matched case-insensitively, in line with the element names.
            var attr = a.Attributes().FirstOrDefault(attribute => IsSame("href", attribute.Name.LocalName));
            if (attr != null)
            {
                try
                {
                    // A relative or malformed href throws here and leaves NavigateUri null, so the
                    // link falls back to plain text below.
                    hl.NavigateUri = new Uri(attr.Value);
                }
                catch
                {
                }
            }
            if (hl.NavigateUri == null)
            {
                Add(a.Value);
                return;
            }
            // Link text goes into the plain-text buffer here because Add(Hyperlink) does not
            // record it.
            m_text.Append(a.Value);
            hl.Click += OnHyperlinkClick;
            Add(hl);
        }

        // add paragraph
        private void AddParagraph(XElement p)
        {
            NewLine();
            foreach (var child in p.Nodes())
            {
                switch (child.NodeType)
                {
                    case XmlNodeType.Element:
                        Add(child as XElement);
                        break;
                    case XmlNodeType.Text:
                        // The text's value, with entities such as &amp; read back to their characters.
                        Add(((XText)child).Value);
                        break;
                }
            }
            EndLine();
        }

        // add body
        private void AddBody(XElement body)
        {
            foreach (var child in body.Nodes())
            {
                switch (child.NodeType)
                {
                    case XmlNodeType.Element:
                        Add(child as XElement);
                        break;
                    case XmlNodeType.Text:
                        Add(((XText)child).Value);
                        break;
                }
            }
            EndLine();
        }

        // general add element
        private void Add(XElement elm)
        {
            if (elm == null)
            {
                return;
            }
            if (IsSame(elm.Name, "a"))
            {
                AddLink(elm);
                return;
            }
            if (IsSame(elm.Name, "p"))
            {
                AddParagraph(elm);
                return;
            }
            // Elements with any other name are skipped together with their content.
            if (IsSame(elm.Name, "xml"))
            {
                AddBody(elm);
            }
        }

        // parse the xml from QuickAnswerResult/AnswerResult
        public void Parse(string msg)
        {
            if (msg == null)
            {
                return;
            }
            try
            {
                // Inside a paragraph, a nested p ends the current paragraph early, and any text
                // after it in the outer element starts a new one.
                Add(XElement.Parse(msg));
            }
            catch (Exception)
            {
                // Input that is not well-formed XML is shown verbatim as a single paragraph.
                AddLine(msg);
            }
        }
    }
}
