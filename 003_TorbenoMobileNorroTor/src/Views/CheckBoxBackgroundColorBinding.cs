using System;
using Android.Graphics;
using Android.Widget;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "BackgroundColor" on a CheckBox: its background colour from a colour string.
    /// </summary>
    public class CheckBoxBackgroundColorBinding : MvxTargetBinding
    {
        public CheckBoxBackgroundColorBinding(CheckBox view)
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
            ((CheckBox)Target).SetBackgroundColor(string.IsNullOrWhiteSpace(color) ? Color.Transparent : Color.ParseColor(color));
        }
    }
}
