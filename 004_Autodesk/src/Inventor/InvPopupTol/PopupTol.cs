/*
 * A WPF window that offers account, trial and product links, driven over an inter-process channel.
 * The nested factory creates a single CommTerm the first time a channel is requested and stores it
 * in the static Term, which every window shares. When the other side sends a Create message,
 * CommTerm builds a window, records its native handle and shows it modally. Opening the popup then
 * uses Term to ask the other side to open a video dialog. Term must be set before any window's
 * popupOpen runs.
 */
using Autodesk.Inventor.IPC;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Navigation;
using WF = System.Windows.Forms;

namespace Autodesk.Inventor.InvPopupTol
{
    public partial class PopupTol : Window
    {
        /// <summary>
        /// Set only by the factory on its first Create call and read by popupOpen, so a null value
        /// there would throw.
        /// </summary>
        internal static PopupTol.CommTerm Term { get; set; }

        /// <summary>
        /// Per window, so each new popup asks for the video dialog afresh.
        /// </summary>
        private bool videoDialogOpened = false;
        public ImageSource Source { get; set; }
        /// <summary>
        /// Computed per instance from the running executable's location.
        /// </summary>
        string appPath = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);

        public PopupTol()
        {
            this.InitializeComponent();
            link2.NavigateUri = new Uri("https://products.example/tolerance-analysis/overview");
        }

        public void OnClick1(object sender, RoutedEventArgs e)
        {
            Process.Start("https://account.example/myaccount");
        }

        public void OnClick2(object sender, RoutedEventArgs e)
        {
            Process.Start("https://trial.example/freetrial");
        }

        private void Link_Clicked(object sender, RequestNavigateEventArgs e)
        {
            // The shell opens the link, and marking the event handled stops the window from
            // navigating itself.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void popupOpen(object sender, RoutedEventArgs e)
        {
            // A false reply leaves the flag false, so the next popupOpen event on this window asks
            // again; a true reply stops further requests.
            if (videoDialogOpened == false)
            {
                videoDialogOpened = Term.VideoDialog();
            }
        }

        internal class CommTerm : CommTermEx
        {
            public IntPtr windowHandle { get; private set; }

            public CommTerm(IMessageChannel outputTransfer)
              : base(outputTransfer)
            {
                this.Register();
            }

            [MessageHandlerEx]
            private void Create(string hyperlink)
            {
                PopupTol popup = new PopupTol();
                // The handle is made before the modal loop, so it is known while the popup shows.
                this.windowHandle = new WindowInteropHelper(popup).EnsureHandle();
                popup.ShowDialog();
            }

            public bool VideoDialog()
            {
                // Sends the text command and reads one boolean from the reply.
                return this._SendMessage("OpenvideoDialog").ReadBoolean();
            }
        }
        
        internal class CommTermFactory : Autodesk.Inventor.IPC.CommTermFactory
        {
            public CommTermFactory()
              : base("PopupTol")
            {
                this.Register();
            }

            public override IMessageChannel Create(IMessageChannel outputTransfer)
            {
                // Only the first request builds the Term; later calls reuse it and ignore their
                // outputTransfer, so each returns the same input channel.
                if (PopupTol.Term == null)
                    PopupTol.Term = new PopupTol.CommTerm(outputTransfer);
                return PopupTol.Term.InputMessageTransfer;
            }
        }
    }
}
