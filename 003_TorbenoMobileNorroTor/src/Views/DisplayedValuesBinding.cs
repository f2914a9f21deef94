using System;
using Cirrious.MvvmCross.Binding.Droid.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "DisplayedValues": the texts the number picker wheel shows for its positions (the room number parts).
    /// </summary>
    public class DisplayedValuesBinding : MvxAndroidTargetBinding
    {
        public DisplayedValuesBinding(TorbenoNumberPicker view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(string[]); }
        }

        protected override void SetValueImpl(object target, object value)
        {
            ((TorbenoNumberPicker)target).SetDisplayedValues((string[])value);
        }
    }
}
