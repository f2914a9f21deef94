using System;
using Android.Graphics;
using Android.Widget;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "BackgroundColor" on a LinearLayout: its background colour from a colour string such as "#181C20".
    /// </summary>
    public class LinearLayoutBackgroundColorBinding : MvxTargetBinding
    {
        public LinearLayoutBackgroundColorBinding(LinearLayout view)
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
            ((LinearLayout)Target).SetBackgroundColor(string.IsNullOrWhiteSpace(color) ? Color.Transparent : Color.ParseColor(color));
        }
    }
}
