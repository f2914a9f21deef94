using System;
using Android.Graphics;
using Android.Widget;
using Cirrious.MvvmCross.Binding.Droid.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "TVBackground": the background colour of a TextView from a colour string.
    /// </summary>
    public class TextViewBackgroundBinding : MvxAndroidTargetBinding
    {
        public TextViewBackgroundBinding(TextView view)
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
            ((TextView)target).SetBackgroundColor(string.IsNullOrWhiteSpace(color) ? Color.Transparent : Color.ParseColor(color));
        }
    }
}
