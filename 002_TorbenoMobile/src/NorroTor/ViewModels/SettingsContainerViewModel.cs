/*
 * Hosts the settings area as a frame whose first page, a SettingsHomeViewModel, is created on
 * activation and kept in SHVM.
 */
using System.Reactive.Linq;
using System.Windows;
using Torbeno.Mobile.Core;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
	public class SettingsContainerViewModel : FrameScreen
	{
		private AppContext Context;
		private IComposedNavigationService PrimaryNavigation;
        private SyncViewModel Sync;

        private Torbeno.HomePageInfo homePageInfo;

        public SettingsHomeViewModel SHVM = null;

        #region properties

        public string ModuleName
        {
            get
            {
                return "Setup";
            }
        }

        #endregion

        #region overrides

        protected override void OnActivate()
		{
			// Active is null only when no page is shown yet, so later activations keep the current
			// page instead of pushing a new home page.
			if (this.Active == null)
			{
				// PrimaryNavigation becomes the home page's composed navigation and this frame's
				// own Navigation its fragment navigation.
				this.SHVM = new SettingsHomeViewModel(this.Context, PrimaryNavigation, this.Navigation, this.Sync, this.homePageInfo);
				this.Navigation.Go(SHVM);
			}

			base.OnActivate();
		}

		protected override void OnInitialize()
		{
			base.OnInitialize();
		}

        #endregion

		public SettingsContainerViewModel(AppContext context, IComposedNavigationService navigation, SyncViewModel sync, HomePageInfo hpi)
		{
			this.Context = context;
			this.PrimaryNavigation = navigation;
            this.Sync = sync;

            this.homePageInfo = hpi;
		}
	}
}
