using System;
using Cirrious.MvvmCross.Binding.Droid.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "MaxValue": the highest position of the number picker wheel.
    /// </summary>
    public class MaxValueBinding : MvxAndroidTargetBinding
    {
        public MaxValueBinding(TorbenoNumberPicker view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(int); }
        }

        protected override void SetValueImpl(object target, object value)
        {
            ((TorbenoNumberPicker)target).MaxValue = (int)value;
        }
    }
}
