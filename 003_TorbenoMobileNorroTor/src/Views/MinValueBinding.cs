using System;
using Android.Widget;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "MinValue": the lowest position of the number picker wheel.
    /// </summary>
    public class MinValueBinding : MvxTargetBinding
    {
        public MinValueBinding(NumberPicker view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(int); }
        }

        public override void SetValue(object value)
        {
            ((NumberPicker)Target).MinValue = (int)value;
        }
    }
}
