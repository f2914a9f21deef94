using System;

namespace Torbeno.Mobile
{
    /// <summary>
    /// An entry of a screen's application-bar menu (the Windows Phone name). A main item stands in
    /// the menu itself; the items in its SubItems follow it with IsMainItem false and go into its
    /// sub-menu. A tap calls raiseClick.
    /// </summary>
    public class ApplicationBarMenuItem
    {
        public ApplicationBarMenuItem(string text)
        {
            Text = text;
            IsEnabled = true;
            IsMainItem = true;
            SubItems = new BindableCollection<ApplicationBarMenuItem>();
        }

        public string Text { get; private set; }

        public bool IsEnabled { get; set; }

        public bool IsMainItem { get; set; }

        public BindableCollection<ApplicationBarMenuItem> SubItems { get; set; }

        public event EventHandler Click;

        public void raiseClick()
        {
            EventHandler handler = Click;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
