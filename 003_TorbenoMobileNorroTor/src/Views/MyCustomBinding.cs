using System;
using Android.Graphics;
using Android.Widget;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "TextColor": the text colour of a TextView from a colour string such as "#FF8800".
    /// </summary>
    public class MyCustomBinding : MvxTargetBinding
    {
        public MyCustomBinding(TextView view)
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
