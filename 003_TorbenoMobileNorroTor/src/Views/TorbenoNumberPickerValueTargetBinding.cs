using System.Reflection;
using Android.Widget;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "Value" on a TorbenoNumberPicker, both ways: the bound value sets the wheel, and the
    /// picker's ValueChanged (raised for a turn of the wheel) passes the new value back, as the
    /// property binding does for an event named after the property.
    /// </summary>
    public class TorbenoNumberPickerValueTargetBinding : MvxPropertyInfoTargetBinding<NumberPicker>
    {
        public TorbenoNumberPickerValueTargetBinding(object target, PropertyInfo targetPropertyInfo)
            : base(target, targetPropertyInfo)
        {
        }
    }
}
