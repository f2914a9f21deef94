using System;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "DisplayedValues": the texts the number picker wheel shows for its positions (the room number parts).
    /// </summary>
    public class DisplayedValuesBinding : MvxTargetBinding
    {
        public DisplayedValuesBinding(TorbenoNumberPicker view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(string[]); }
        }

        public override void SetValue(object value)
        {
            ((TorbenoNumberPicker)Target).SetDisplayedValues((string[])value);
        }
    }
}
