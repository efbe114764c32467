/*
 * Hosts WPF prompt pages inside native parent windows on request from a message channel.
 * ModuleInterface.Initialize constructs the factory, which registers itself, and the factory's
 * first Create builds the one shared CommTerm. The CommTerm's handlers build a page in a child
 * HwndSource, size and colour it, fill it by parsing prompt markup, and return an integer handle.
 * Later messages destroy a page by that handle or parse prompt text and return the parser's Text.
 * Hyperlink clicks on a page go back over the channel as a message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Inventor.IPC;
using Autodesk.InventorBuilder;

namespace Autodesk.InvPrompter
{
    using HANDLE64 = UInt64;

    /// <summary>
    /// Interaction logic for PromptPage.xaml
    /// </summary>
    public partial class PromptPage : System.Windows.Controls.Page
    {
        /// <summary>
        /// Message endpoint that owns every live page, keyed by the integer handle Create returns;
        /// the counter and dictionary live on this single instance.
        /// </summary>
        internal class CommTerm : CommTermEx
        {
            public CommTerm(IMessageChannel outputTransfer) : base(outputTransfer)
            {
                Register();
            }

            [MessageHandlerEx]
            void Create(HANDLE64 hParentWindow, int width, int height, int marginLeft, UInt32 bkRgb, string prompt,
                BinaryWriter replies)
            {
                var hwndSource = new HwndSource(new HwndSourceParameters("Customization")
                {
                    ParentWindow = (IntPtr) (long) hParentWindow,
                    // WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS
                    WindowStyle = 0x54000000
                });

                var page = new PromptPage
                {
                    Width = width,
                    Height = height,
                    HwndSource = hwndSource
                };

                // Grows the height by the viewer's top margin so the margin does not take space
                // from the requested height.
                page.Height += page.m_flowDocViewer.Margin.Top;

                page.m_flowGrid.ColumnDefinitions[0].Width = new GridLength(marginLeft);
                // The first column takes the left margin and the second takes the rest; a
                // marginLeft larger than width gives a negative width, which GridLength rejects
                // with an exception.
                page.m_flowGrid.ColumnDefinitions[1].Width = new GridLength(width - marginLeft);

                page.m_parser.HyperlinkClicked += (sender, url) => { _SendMessage("OpenInDefaultWebBrowser", url); };

                // bkRgb holds red in the low byte, then green, then blue: 0x00336699 gives r=0x99,
                // g=0x66, b=0x33.
                byte r = (byte) (bkRgb & 0xFF);
                byte g = (byte) ((bkRgb >> 8) & 0xFF);
                byte b = (byte) ((bkRgb >> 16) & 0xFF);
                page.Background = new SolidColorBrush(Color.FromRgb(r, g, b));

                page.m_parser.Parse(prompt);

                hwndSource.RootVisual = page;

                // Handles start at 1 and only grow, so a destroyed page's handle is not issued
                // again.
                int hPromptPage = m_nextPromptPageHandle++;
                m_promptPageByHandle[hPromptPage] = page;

                replies._Write(hPromptPage);
            }

            [MessageHandlerEx]
            void Destroy(int hPromptPage)
            {
                // Unknown or already destroyed handles are ignored.
                if (!m_promptPageByHandle.ContainsKey(hPromptPage))
                    return;

                var page = m_promptPageByHandle[hPromptPage];
                m_promptPageByHandle.Remove(hPromptPage);

                var hwndSource = page.HwndSource;
                if (hwndSource == null)
                    return;

                hwndSource.RootVisual = null;
                hwndSource.Dispose();
            }

            [MessageHandlerEx]
            void ParsePrompt(string prompt, BinaryWriter replies)
            {
                // A parser with no document is used here only for its Text, which is sent back.
                var parser = new FlowParser(null);
                parser.Parse(prompt);
                replies._Write(parser.Text);
            }

            int m_nextPromptPageHandle = 1;
            readonly Dictionary<int, PromptPage> m_promptPageByHandle = new Dictionary<int, PromptPage>();
        }

        private readonly FlowParser m_parser;

        public PromptPage()
        {
            InitializeComponent();
            m_parser = new FlowParser(m_flowDoc);
        }

        internal class CommTermFactory : Autodesk.Inventor.IPC.CommTermFactory
        {
            public CommTermFactory() : base("PromptPage")
            {
                Register();
            }

            public override IMessageChannel Create(IMessageChannel outputTransfer)
            {
                // Only the first call builds the CommTerm; later channels get that same instance's
                // input channel and share its page table.
                if (Term == null)
                    Term = new CommTerm(outputTransfer);
                return Term.InputMessageTransfer;
            }
        }

        internal static CommTerm Term { get; set; }

        public HwndSource HwndSource { get; set; }
    }

    public static class ModuleInterface
    {
        public static bool Initialize()
        {
            new PromptPage.CommTermFactory();
            return true;
        }
    }
}
