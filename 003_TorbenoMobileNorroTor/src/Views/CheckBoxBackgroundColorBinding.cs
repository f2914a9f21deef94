using System;
using Android.Graphics;
using Android.Widget;
using Cirrious.MvvmCross.Binding.Droid.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "BackgroundColor" on a CheckBox: its background colour from a colour string.
    /// </summary>
    public class CheckBoxBackgroundColorBinding : MvxAndroidTargetBinding
    {
        public CheckBoxBackgroundColorBinding(CheckBox view)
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
            ((CheckBox)target).SetBackgroundColor(string.IsNullOrWhiteSpace(color) ? Color.Transparent : Color.ParseColor(color));
        }
    }
}
