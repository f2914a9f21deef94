using System;
using Android.Views;
using Android.Widget;
using Cirrious.MvvmCross.Binding;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "FocusText", both ways: the bound text is shown in the field, and what the user
    /// typed goes back to the view model only when the field loses focus, not on every key.
    /// </summary>
    public class MvxEditTextFocusChangeTextSpecialTargetBinding : MvxTargetBinding
    {
        private bool subscribed;

        public MvxEditTextFocusChangeTextSpecialTargetBinding(EditText view)
            : base(view)
        {
        }

        private EditText EditText
        {
            get { return (EditText)Target; }
        }

        public override Type TargetType
        {
            get { return typeof(string); }
        }

        public override MvxBindingMode DefaultMode
        {
            get { return MvxBindingMode.TwoWay; }
        }

        public override void SetValue(object value)
        {
            ((EditText)Target).Text = (string)value ?? "";
        }

        public override void SubscribeToEvents()
        {
            EditText.FocusChange += OnFocusChange;
            subscribed = true;
        }

        private void OnFocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (!e.HasFocus)
                FireValueChanged(EditText.Text);
        }

        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing && subscribed)
            {
                EditText.FocusChange -= OnFocusChange;
                subscribed = false;
            }
            base.Dispose(isDisposing);
        }
    }
}
