using System;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "MinValue": the lowest position of the number picker wheel.
    /// </summary>
    public class MinValueBinding : MvxTargetBinding
    {
        public MinValueBinding(TorbenoNumberPicker view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(int); }
        }

        public override void SetValue(object value)
        {
            ((TorbenoNumberPicker)Target).MinValue = (int)value;
        }
    }
}
