using System;
using Android.Graphics;
using Android.Widget;
using Cirrious.MvvmCross.Binding.Droid.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "BackgroundColor" on a LinearLayout: its background colour from a colour string such as "#181C20".
    /// </summary>
    public class LinearLayoutBackgroundColorBinding : MvxAndroidTargetBinding
    {
        public LinearLayoutBackgroundColorBinding(LinearLayout view)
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
            ((LinearLayout)target).SetBackgroundColor(string.IsNullOrWhiteSpace(color) ? Color.Transparent : Color.ParseColor(color));
        }
    }
}
