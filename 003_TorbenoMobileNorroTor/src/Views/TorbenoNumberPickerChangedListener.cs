using Android.Widget;
using Cirrious.MvvmCross.ViewModels;
using Torbeno.Mobile.NorroTor.ViewModels;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Passes a turn of the wheel on to the picker's ValueChanged subscribers (the Value binding
    /// and the layout's command). With the room picker as view model, the new position is written
    /// to its Looper_ActualValue first, which the ValueChanged commands read.
    /// </summary>
    public class TorbenoNumberPickerChangedListener : Java.Lang.Object, NumberPicker.IOnValueChangeListener
    {
        private readonly TorbenoNumberPicker picker;
        private readonly IMvxViewModel viewModel;

        public TorbenoNumberPickerChangedListener(TorbenoNumberPicker picker, IMvxViewModel viewModel)
        {
            this.picker = picker;
            this.viewModel = viewModel;
        }

        public void OnValueChange(NumberPicker numberPicker, int oldVal, int newVal)
        {
            var roomPicker = viewModel as RoomPickerViewModel;
            if (roomPicker != null)
                roomPicker.Looper_ActualValue = newVal;

            picker.InternalSetValueAndRaiseChanged(newVal);
        }
    }
}
