using Cirrious.MvvmCross.ViewModels;
using Torbeno.Mobile.NorroTor.ViewModels;

namespace Torbeno.Mobile.NorroTor
{
    /// <summary>
    /// The MvvmCross application Setup.CreateApp returns. Setup has registered every service
    /// before, so the app only names its start: the main page view model, which MvvmCross builds
    /// with the registered INavigationService and AppContext.
    /// </summary>
    public class NorroTorApp : MvxApplication
    {
        public override void Initialize()
        {
            RegisterAppStart<MainPageViewModel>();
        }
    }
}
