using Cirrious.MvvmCross.Droid.Views;
using Torbeno.Mobile.NorroTor.DependencyServices;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// The tab-activity twin of BaseView: an MvvmCross tab activity whose ViewModel is typed.
    /// </summary>
    public abstract class BaseTabbedView<TViewModel> : MvxTabActivity, IBaseView<TViewModel>
        where TViewModel : Torbeno.Mobile.Screen
    {
        public new TViewModel ViewModel
        {
            // A cast that throws if the bound model isn't a TViewModel.
            get => (TViewModel)base.ViewModel;
            set => base.ViewModel = value;
        }
    }
}
