using System;
using Android.Graphics;
using Android.Widget;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "TVBackground": the background colour of a TextView from a colour string.
    /// </summary>
    public class TextViewBackgroundBinding : MvxTargetBinding
    {
        public TextViewBackgroundBinding(TextView view)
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
            // A blank colour clears the background.
            ((TextView)Target).SetBackgroundColor(string.IsNullOrWhiteSpace(color) ? Color.Transparent : Color.ParseColor(color));
        }
    }
}
