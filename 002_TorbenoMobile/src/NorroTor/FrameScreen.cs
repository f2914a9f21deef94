/*
 * Hosts one active view model and a fragment navigation service built with this screen as its
 * owner. Setting Active raises a property change so bound views can switch content, and ReActivate
 * re-triggers activation only when a file tree list view model is active. RequireAsync runs a
 * loader on the thread pool, raises MissingServerData when the result is null, and still returns
 * that null.
 */
namespace Torbeno.Mobile.NorroTor
{
	public class FrameScreen : Screen
	{
        private readonly IFragmentNavigationService navigation;
        private object active;

		public IFragmentNavigationService Navigation { get { return navigation; } }

		public object Active
		{
			get
			{
				return active;
			}
			set
			{
				active = value;
				this.NotifyOfPropertyChange(() => Active);
			}
		}

		public FrameScreen() {
			navigation=new FragmentNavigationService(this);
        }

		public void Activate(object viewModel) {
			Active = viewModel;
		}

		public void ReActivate() {
			if (Active is ViewModels.FileTreeListViewModel)
				( (ViewModels.FileTreeListViewModel)Active).DoActivate();
		}

		public void CancelJump() {
			Navigation.CancelJump();
        }


		public event System.EventHandler<System.EventArgs> MissingServerData;

		protected void OnMissingServerData(System.EventArgs e)
		{
			var handler = MissingServerData;
			if (handler != null)
				handler(this, e);
		}

        protected async System.Threading.Tasks.Task<T> RequireAsync<T>(System.Func<System.Threading.Tasks.Task<T>> asyncGetter) where T : class
        {
            T v = await System.Threading.Tasks.Task.Run(asyncGetter);
			if (v == null)
				OnMissingServerData(System.EventArgs.Empty);
			return v;
		}

		protected BindableCollection<ApplicationBarMenuItem> ItemsInternal;

		public BindableCollection<ApplicationBarMenuItem> Items { get { return ItemsInternal; } }

        /// <summary>
        /// The application bar counts as shown only when the derived class has set ButtonsInternal.
        /// </summary>
        public bool ShowApplicationBar { get { return Buttons != null; } }

		protected BindableCollection<ApplicationBarIconButton> ButtonsInternal;

		public BindableCollection<ApplicationBarIconButton> Buttons { get { return ButtonsInternal; } }

	}
}
