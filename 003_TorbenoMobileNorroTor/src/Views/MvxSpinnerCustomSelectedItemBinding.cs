using System;
using Android.Widget;
using Cirrious.MvvmCross.Binding;
using Cirrious.MvvmCross.Binding.Droid.Target;
using Cirrious.MvvmCross.Binding.Droid.Views;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "CustomSelectedItem", both ways: selects the spinner row whose item equals the bound
    /// value (the entries compare by value, as Pair does), and passes the item of a row the user
    /// selects back to the view model. A value that is not among the items changes nothing.
    /// </summary>
    public class MvxSpinnerCustomSelectedItemBinding : MvxAndroidTargetBinding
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

        protected override void SetValueImpl(object target, object value)
        {
            var spinner = (MvxSpinner)target;
            if (spinner.ItemsSource == null)
                return;

            var position = 0;
            foreach (var item in spinner.ItemsSource)
            {
                if (Equals(item, value))
                {
                    spinner.SetSelection(position);
                    return;
                }
                position++;
            }
        }

        public override void SubscribeToEvents()
        {
            Spinner.ItemSelected += OnItemSelected;
            subscribed = true;
        }

        private void OnItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            var itemsSource = Spinner.ItemsSource;
            if (itemsSource == null)
                return;

            var position = 0;
            foreach (var item in itemsSource)
            {
                if (position == e.Position)
                {
                    FireValueChanged(item);
                    return;
                }
                position++;
            }
        }

        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing && subscribed)
            {
                Spinner.ItemSelected -= OnItemSelected;
                subscribed = false;
            }
            base.Dispose(isDisposing);
        }
    }
}
