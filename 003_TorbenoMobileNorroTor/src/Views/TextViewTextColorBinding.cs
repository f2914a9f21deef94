using Android.Widget;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "TVTextColor": the same text colour binding as "TextColor" (MyCustomBinding),
    /// registered under the name the list layouts use.
    /// </summary>
    public class TextViewTextColorBinding : MyCustomBinding
    {
        public TextViewTextColorBinding(TextView view)
            : base(view)
        {
        }
    }
}
