using System;
using Cirrious.MvvmCross.Binding;
using Cirrious.MvvmCross.Binding.Bindings.Target;
using Cirrious.MvvmCross.Binding.Droid.Views;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "CustomSelectedItem", both ways: selects the spinner entry that equals the bound
    /// value (the entries compare by value, as Pair does), and passes the entry the user selects
    /// back to the view model.
    /// </summary>
    public class MvxSpinnerCustomSelectedItemBinding : MvxTargetBinding
    {
        private bool subscribed;

        public MvxSpinnerCustomSelectedItemBinding(MvxSpinner view)
            : base(view)
        {
        }

        private MvxSpinner Spinner
        {
            get { return (MvxSpinner)Target; }
        }

        public override Type TargetType
        {
            get { return typeof(object); }
        }

        public override MvxBindingMode DefaultMode
        {
            get { return MvxBindingMode.TwoWay; }
        }

        public override void SetValue(object value)
        {
            Spinner.SelectedItem = value;
        }

        public override void SubscribeToEvents()
        {
            Spinner.SelectedItemChanged += OnSelectedItemChanged;
            subscribed = true;
        }

        private void OnSelectedItemChanged(object sender, EventArgs e)
        {
            FireValueChanged(Spinner.SelectedItem);
        }

        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing && subscribed)
            {
                Spinner.SelectedItemChanged -= OnSelectedItemChanged;
                subscribed = false;
            }
            base.Dispose(isDisposing);
        }
    }
}
