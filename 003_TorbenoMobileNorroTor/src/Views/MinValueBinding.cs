using System;
using Cirrious.MvvmCross.Binding.Droid.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "MinValue": the lowest position of the number picker wheel.
    /// </summary>
    public class MinValueBinding : MvxAndroidTargetBinding
    {
        public MinValueBinding(TorbenoNumberPicker view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(int); }
        }

        protected override void SetValueImpl(object target, object value)
        {
            ((TorbenoNumberPicker)target).MinValue = (int)value;
        }
    }
}
