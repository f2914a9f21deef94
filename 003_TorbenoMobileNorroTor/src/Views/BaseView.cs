/*
 * Generic Android activity base that exposes the MvvmCross view model as TViewModel and lets
 * action mode overlay the content.
 */
using Android.OS;
using Cirrious.MvvmCross.Droid.Views;
using Torbeno.Mobile.NorroTor.DependencyServices;

namespace Torbeno.Mobile.NorroTor.Views
{
    public abstract class BaseView<TViewModel> : MvxActivity, IBaseView<TViewModel>
        where TViewModel : Torbeno.Mobile.Screen
    {
        public new TViewModel ViewModel
        {
            // The cast throws if the stored view model is another type.
            get => (TViewModel)base.ViewModel;
            set => base.ViewModel = value;
        }

        protected override void OnCreate(Bundle bundle)
        {
            // Android requires window features to be requested before content is set, so this
            // comes before base.OnCreate.
            RequestWindowFeature(Android.Views.WindowFeatures.ActionModeOverlay);
            base.OnCreate(bundle);
        }

    }
}
