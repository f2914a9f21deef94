/*
 * Keeps page-level navigation and one fragment-level navigation service working together for the
 * primary view, and keeps the view's application bar in step with whichever fragment is active.
 * The constructor subscribes to page navigation events, and SetActiveFragmentNavigation moves a
 * second subscription to the current fragment service. A back press while fragments still have
 * history is cancelled and turned into a fragment step back. Otherwise fragment state is cleared
 * and Navigating is raised with a callback that sets Exiting. PrimaryView must be assigned before
 * any of these paths run.
 */
using System;
using Torbeno.Mobile.NorroTor;
using Torbeno.Mobile.NorroTor.Views;
using Torbeno.Mobile.NorroTor.ViewModels;
using System.Windows.Navigation;

namespace Torbeno.Mobile
{
    public class ComposedNavigationServiceAndroid : IComposedNavigationService
    {
        // When application is exiting
        private bool Exiting;
        // Active Fragment Navigation
        private IFragmentNavigationService ActiveFragmentNavigation;
        // Resetting flag to work around the faulty .Reset() in firstFragmentLoader
        private bool Resetting;
        // When in a native dialog box
        private bool InDialog;

        // Primary ViewController
        public MainPageView PrimaryView;
        // Navigation Service
        private INavigationService Navigation;
        // Bouncer
        private IBouncer Bouncer;

        public event Action<object, ComposedNavigatingEventArgs> Navigating;

        public ComposedNavigationServiceAndroid(IBouncer bouncer, INavigationService navigation)
        {
            Bouncer = bouncer;
            navigation.Navigating += navigation_Navigating;
            Navigation = navigation;
        }

        /// <summary>
        /// The old service is unsubscribed before the new one is subscribed, so only one fragment
        /// service feeds the app bar; passing null detaches it and clears the bar.
        /// </summary>
        public void SetActiveFragmentNavigation(IFragmentNavigationService navigation)
        {
            if (ActiveFragmentNavigation != null)
            {
                ActiveFragmentNavigation.Navigating -= ActiveFragmentNavigation_Navigating;
            }

            if (navigation != null)
            {
                navigation.Navigating += ActiveFragmentNavigation_Navigating;
            }

            // Active is read before ActualiseCurrent is called, and that captured value is what
            // goes to the app bar.
            var active = navigation != null ? navigation.Active : null;

            if (navigation != null)
            {
                navigation.ActualiseCurrent();
            }

            PrimaryView.SetApplicationBar(active);

            ActiveFragmentNavigation = navigation;
        }

        public void SetApplicationBar(IFragmentNavigationService navigation)
        {
            PrimaryView.SetApplicationBar(navigation != null ? navigation.Active : null);
        }

        /// <summary>
        /// Only a FrameScreen updates the bar; null or any other type leaves it unchanged.
        /// </summary>
        public void SetApplicationBar2(object vm)
        {
            if (vm != null && vm is FrameScreen)
            {
                PrimaryView.SetApplicationBar(vm as FrameScreen);
            }
        }

        private void ActiveFragmentNavigation_Navigating (object sender, FragmentNavigatingEventArgs e)
        {
            var vm = e.ViewModel;
            // Invisible fragment navigations do not change the bar.
            if (!e.Invisible)
                PrimaryView.SetApplicationBar(vm);
        }


        private void navigation_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            // Once a subscriber has run the exit callback, every later page event is ignored.
            if (Exiting)
                return;

            // The flag covers a single event: the first page navigation after Reset is skipped and
            // the flag is cleared.
            if (Resetting)
            {
                Resetting = false;
                return;
            }

            if (ActiveFragmentNavigation != null && ActiveFragmentNavigation.CanGoBack)
            {
                // While fragments have history, a forward page navigation is treated as opening a
                // native dialog, so the next back press closes the dialog instead of stepping
                // through fragments.
                if (e.NavigationMode == NavigationMode.Forward)
                {
                    InDialog = true;
                    return;
                }

                // Only a cancelable back navigation that the app itself started is turned into a
                // fragment step back.
                if (e.IsCancelable && e.NavigationMode == NavigationMode.Back && e.IsNavigationInitiator)
                {
                    if (!InDialog)
                    {
                        e.Cancel = true;
                        ActiveFragmentNavigation.GoBack();
                        if (ActiveFragmentNavigation.Active is FrameViewModelBase)
                        {
                            ((FrameViewModelBase)ActiveFragmentNavigation.Active).CancelJump();
                        }
                    }
                    else
                    {
                        InDialog = false;
                    }
                }
                else if (!e.IsCancelable && e.NavigationMode == NavigationMode.Back && !e.IsNavigationInitiator)
                {
                    InDialog = false;
                }
            }
            else
            {
                // With no fragment history left, the page navigation goes ahead and subscribers
                // decide what happens, using the callback to mark the app as exiting.
                ActiveFragmentNavigation = null;
                PrimaryView.SetApplicationBar((FrameScreen)null);

                var args = new ComposedNavigatingEventArgs(e, false, () =>
                {

                    Exiting = true;
                });
                OnNavigating(sender, args);
            }
        }

        private void OnNavigating(object sender, ComposedNavigatingEventArgs e)
        {
            // The delegate is copied first so the null check and the call see the same handler
            // list.
            var eventToCall = Navigating;
            if (eventToCall != null)
            {
                eventToCall(sender, e);
            }
        }
			
        public async void Reset(bool gotostart)
        {
            // Set first so the page navigation caused by the reset is swallowed by
            // navigation_Navigating.
            Resetting = true;
            if (ActiveFragmentNavigation != null)
            {
                ActiveFragmentNavigation.Reset();
            }
            SetActiveFragmentNavigation(null);

            if (Navigating != null)
            {
                // Every Navigating subscriber is removed, so listeners must subscribe again after
                // a reset.
                foreach(var e in Navigating.GetInvocationList())
                {
                    Navigating -= (Action<object, ComposedNavigatingEventArgs>)e;
                }
            }
                
            PrimaryView.ResetApp(gotostart);
        }

        /// <summary>
        /// Only the view is reset here; navigation flags and subscriptions stay as they are.
        /// </summary>
        public async System.Threading.Tasks.Task SoftReset() {
            await PrimaryView.SoftResetApp();
        }
    }
}
