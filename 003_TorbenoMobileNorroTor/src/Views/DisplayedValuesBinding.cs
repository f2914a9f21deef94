using System;
using Android.Widget;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "DisplayedValues": the texts the number picker wheel shows for its positions (the room number parts).
    /// </summary>
    public class DisplayedValuesBinding : MvxTargetBinding
    {
        public DisplayedValuesBinding(NumberPicker view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(string[]); }
        }

        public override void SetValue(object value)
        {
            ((NumberPicker)Target).SetDisplayedValues((string[])value);
        }
    }
}
