using System;

namespace Torbeno.Mobile
{
    /// <summary>
    /// A button of a screen's application bar (the Windows Phone name). The main page turns the
    /// buttons into action-bar menu items: an icon unless ShowAsText, greyed when not enabled, and
    /// a tap calls raiseClick.
    /// </summary>
    public class ApplicationBarIconButton
    {
        public ApplicationBarIconButton()
        {
            IsEnabled = true;
        }

        public ApplicationBarIconButton(Uri iconUri)
            : this()
        {
            IconUri = iconUri;
        }

        public Uri IconUri { get; set; }

        public string Text { get; set; }

        public bool IsEnabled { get; set; }

        public bool ShowAsText { get; set; }

        public event EventHandler Click;

        public void raiseClick()
        {
            EventHandler handler = Click;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
