using System;
using System.Reflection;
using Cirrious.MvvmCross.Binding;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "Value" on a TorbenoNumberPicker, both ways: the bound value sets the wheel, and a
    /// turn of the wheel (the picker's ValueChanged) is passed back to the view model.
    /// </summary>
    public class TorbenoNumberPickerValueTargetBinding : MvxPropertyInfoTargetBinding<TorbenoNumberPicker>
    {
        private bool subscribed;

        public TorbenoNumberPickerValueTargetBinding(object target, PropertyInfo targetPropertyInfo)
            : base(target, targetPropertyInfo)
        {
        }

        public override MvxBindingMode DefaultMode
        {
            get { return MvxBindingMode.TwoWay; }
        }

        public override void SubscribeToEvents()
        {
            var picker = View;
            if (picker == null)
                return;

            picker.ValueChanged += OnValueChanged;
            subscribed = true;
        }

        private void OnValueChanged(object sender, EventArgs e)
        {
            var picker = View;
            if (picker == null)
                return;

            FireValueChanged(picker.Value);
        }

        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing && subscribed)
            {
                var picker = View;
                if (picker != null)
                    picker.ValueChanged -= OnValueChanged;
                subscribed = false;
            }
            base.Dispose(isDisposing);
        }
    }
}
