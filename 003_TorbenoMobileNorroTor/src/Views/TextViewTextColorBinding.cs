using System;
using Android.Graphics;
using Android.Widget;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "TVTextColor": the text colour of a TextView from a colour string such as "#C1C1C1".
    /// </summary>
    public class TextViewTextColorBinding : MvxTargetBinding
    {
        public TextViewTextColorBinding(TextView view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(string); }
        }

        public override void SetValue(object value)
        {
            var color = (string)value;
            // A blank colour leaves the text colour as it is.
            if (string.IsNullOrWhiteSpace(color))
                return;

            ((TextView)Target).SetTextColor(Color.ParseColor(color));
        }
    }
}
