/*
 * Hosts the tree base module in its own nested navigation. The first activation pushes the home
 * screen, and every completed sync resets the nested stack.
 */
using System;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class TreeBaseContainerViewModel : FrameScreen
    {
        private AppContext Context;
        private IComposedNavigationService PrimaryNavigation;
        private SyncViewModel Sync;

        public string ModuleName
        {
            get
            {
                return "TreeBase";
            }
        }

        private string _Title;
        public string Title
        {
            get
            {
                return _Title;
            }
            set
            {
                _Title = value;
                NotifyOfPropertyChange(() => Title);
            }
        }

        public TreeBaseContainerViewModel(AppContext context, IComposedNavigationService navigation, SyncViewModel sync)
        {
            Context = context;
            PrimaryNavigation = navigation;
            sync.SyncExecuted += new Action<object, EventArgs>(sync_SyncExecuted);
            Sync = sync;
        }

        void sync_SyncExecuted(object arg1, EventArgs arg2)
        {
            Navigation.Reset();
        }

        protected override void OnActivate()
        {
            // The home screen is only created when nothing is active, so returning to the module
            // keeps the current screen.
            if (Active == null)
            {
                // The home screen gets both the outer composed navigation and this container's
                // nested one.
                Navigation.Go(new TreeBaseHomeViewModel(Context, PrimaryNavigation, Navigation));
            }
            base.OnActivate();
        }
    }   

}
