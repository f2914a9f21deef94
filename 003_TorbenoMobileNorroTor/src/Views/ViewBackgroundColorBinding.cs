using System;
using Android.Graphics;
using Android.Views;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "BackgroundColor" on any other view: its background colour from a colour string.
    /// </summary>
    public class ViewBackgroundColorBinding : MvxTargetBinding
    {
        public ViewBackgroundColorBinding(View view)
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
            ((View)Target).SetBackgroundColor(string.IsNullOrWhiteSpace(color) ? Color.Transparent : Color.ParseColor(color));
        }
    }
}
