using System;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "MaxValue": the highest position of the number picker wheel.
    /// </summary>
    public class MaxValueBinding : MvxTargetBinding
    {
        public MaxValueBinding(TorbenoNumberPicker view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(int); }
        }

        public override void SetValue(object value)
        {
            ((TorbenoNumberPicker)Target).MaxValue = (int)value;
        }
    }
}
