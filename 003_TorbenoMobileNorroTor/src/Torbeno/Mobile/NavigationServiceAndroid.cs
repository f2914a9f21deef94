using Cirrious.CrossCore;
using Cirrious.CrossCore.Droid.Platform;
using System.Windows.Navigation;

namespace Torbeno.Mobile
{
    /// <summary>
    /// The page navigation of the Android head. GoBack first raises Navigating as a cancelable back
    /// move started by the app; the composed navigation cancels it while the active screen still
    /// has sub-pages to pop. Otherwise the top activity is finished.
    /// </summary>
    public class NavigationServiceAndroid : INavigationService
    {
        public event NavigatingCancelEventHandler Navigating;

        public void GoBack()
        {
            var args = new NavigatingCancelEventArgs
            {
                NavigationMode = NavigationMode.Back,
                IsCancelable = true,
                IsNavigationInitiator = true,
            };

            NavigatingCancelEventHandler handler = Navigating;
            if (handler != null)
                handler(this, args);

            if (!args.Cancel)
                Mvx.Resolve<IMvxAndroidCurrentTopActivity>().Activity.Finish();
        }
    }
}
