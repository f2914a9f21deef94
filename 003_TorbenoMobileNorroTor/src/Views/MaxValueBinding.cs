using System;
using Android.Widget;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "MaxValue": the highest position of the number picker wheel.
    /// </summary>
    public class MaxValueBinding : MvxTargetBinding
    {
        public MaxValueBinding(NumberPicker view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(int); }
        }

        public override void SetValue(object value)
        {
            ((NumberPicker)Target).MaxValue = (int)value;
        }
    }
}
