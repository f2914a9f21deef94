using System;
using Android.Graphics;
using Android.Widget;
using Cirrious.MvvmCross.Binding.Droid.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "TextColor": the text colour of a TextView from a colour string such as "#FF8800".
    /// </summary>
    public class MyCustomBinding : MvxAndroidTargetBinding
    {
        public MyCustomBinding(TextView view)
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
