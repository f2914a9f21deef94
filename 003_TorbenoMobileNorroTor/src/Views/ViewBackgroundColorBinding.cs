using System;
using Android.Graphics;
using Android.Views;
using Cirrious.MvvmCross.Binding.Droid.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "BackgroundColor" on any other view: its background colour from a colour string.
    /// </summary>
    public class ViewBackgroundColorBinding : MvxAndroidTargetBinding
    {
        public ViewBackgroundColorBinding(View view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(string); }
        }

        protected override void SetValueImpl(object target, object value)
        {
            var color = (string)value;
            // A blank colour clears the background.
            ((View)target).SetBackgroundColor(string.IsNullOrWhiteSpace(color) ? Color.Transparent : Color.ParseColor(color));
        }
    }
}
