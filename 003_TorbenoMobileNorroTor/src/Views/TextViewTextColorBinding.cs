using System;
using Android.Graphics;
using Android.Widget;
using Cirrious.MvvmCross.Binding.Droid.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "TVTextColor": the text colour of a TextView from a colour string such as "#C1C1C1".
    /// </summary>
    public class TextViewTextColorBinding : MvxAndroidTargetBinding
    {
        public TextViewTextColorBinding(TextView view)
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
            // A blank colour leaves the text colour as it is.
            if (string.IsNullOrWhiteSpace(color))
                return;

            ((TextView)target).SetTextColor(Color.ParseColor(color));
        }
    }
}
