/*
 * Hosts time tracking in its own nested navigation. It pushes a new hour-entry screen each time it
 * activates and resets the nested stack after every completed sync.
 */
using System;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class TimeTrackingContainerViewModel : FrameScreen
    {
        private AppContext Context;
        private IComposedNavigationService PrimaryNavigation;

        public string ModuleName
        {
            get
            {
                return "Zeiterfassung";
            }
        }

        /// <summary>
        /// There is no Active check here, unlike the other containers, so every activation pushes a
        /// fresh EnterHoursViewModel.
        /// </summary>
        protected override void OnActivate()
        {            
            var vm = new EnterHoursViewModel(Context, Navigation);
            Navigation.Go(vm);
            base.OnActivate();
        }

        public TimeTrackingContainerViewModel(AppContext context, IComposedNavigationService navigation, SyncViewModel sync)
        {
            Context = context;
            PrimaryNavigation = navigation;
            sync.SyncExecuted += new Action<object, EventArgs>(sync_SyncExecuted);
        }

        void sync_SyncExecuted(object arg1, EventArgs arg2)
        {
            Navigation.Reset();
        }        
    }
}
