using CefSharp;

namespace Autodesk.Inventor.WebBrowser
{
    /// <summary>
    /// FrameLoadTransition describes the source and the qualifiers of a frame load.
    /// </summary>
    internal class FrameLoadTransition : IFrameLoadTransition
    {
        //Source of the load source - reload, back/forward, initial load, redirect etc.
        public FrameLoadSource Source { get; }

        /// <summary>
        /// IsBlocked - flage to indicate the navigation is blocked or not.
        /// </summary>
        public bool Blocked { get; }

        /// <summary>
        /// IsForwardBack - When the transition type is BackForward then this flag
        /// can be checked to determine whether it is navigation forward or backward.
        /// </summary>
        public bool ForwardBack { get; }

        /// <summary>
        /// IsChainStart - Flagged to indicate that the navigation is the start of a
        /// sequence of navigations caused by one or more RedirectResponse (300 range
        /// responses) from the server.
        /// </summary>
        public bool ChainStart { get; }

        /// <summary>
        /// IsChainEnd - Flagged to indicate that the navigation is the end of a sequence
        /// of navigations caused by one or more RedirectResponse (300 range responses)
        /// from the server.
        /// </summary>
        public bool ChainEnd { get; }

        /// <summary>
        /// IsClientRedirect - Flagged if the navigation was for a client redirect.
        /// </summary>
        public bool ClientRedirect { get; }

        /// <summary>
        /// IsServerRedirect - Flagged if the navigation was for a server redirect.
        /// </summary>
        public bool ServerRedirect { get; }

        /// <summary>
        /// Raw value of the TransitionType (Flags value, 0 or more bits can be set).
        /// </summary>
        public int Raw { get; }

        internal FrameLoadTransition(TransitionType transitionType)
        {
            // Only one Source is chosen even when several qualifier bits are set, so the order of
            // these tests is a priority list: Reload wins over FormSubmit, which wins over the
            // subframe kinds, then Explicit.
            if ((transitionType & TransitionType.Reload) == TransitionType.Reload)
            {
                Source = FrameLoadSource.Reload;
            }
            else if ((transitionType & TransitionType.FormSubmit) == TransitionType.FormSubmit)
            {
                Source = FrameLoadSource.FormSubmit;
            }
            else if ((transitionType & TransitionType.ManualSubFrame) == TransitionType.ManualSubFrame)
            {
                Source = FrameLoadSource.ManualSubFrame;
            }
            else if ((transitionType & TransitionType.AutoSubFrame) == TransitionType.AutoSubFrame)
            {
                Source = FrameLoadSource.AutoSubFrame;
            }
            else if ((transitionType & TransitionType.Explicit) == TransitionType.Explicit)
            {
                Source = FrameLoadSource.Explicit;
            }
            else
            {
                // No qualifier bit matched, so the load is treated as a link click; this is also
                // the result for a value of 0.
                Source = FrameLoadSource.LinkClicked;
            }

            // The qualifier flags are tested independently of Source, so any combination of them
            // can be true at once.
            Blocked = (transitionType & TransitionType.Blocked) == TransitionType.Blocked;
            ForwardBack = (transitionType & TransitionType.ForwardBack) == TransitionType.ForwardBack;
            ChainStart = (transitionType & TransitionType.ChainStart) == TransitionType.ChainStart;
            ChainEnd = (transitionType & TransitionType.ChainEnd) == TransitionType.ChainEnd;
            ClientRedirect = (transitionType & TransitionType.ClientRedirect) == TransitionType.ClientRedirect;
            ServerRedirect = (transitionType & TransitionType.ServerRedirect) == TransitionType.ServerRedirect;

            // Keeps every bit, including ones that neither Source nor the flags above represent.
            Raw = (int)transitionType;
        }
    }
}
