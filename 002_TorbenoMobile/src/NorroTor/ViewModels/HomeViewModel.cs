/*
 * Drives the home screen. It turns the module list into tiles that activate their module through
 * the application bus, and shows a background image and a logo read from the data source. The
 * images are loaded on every activation and again after each sync, when the app colours and
 * application bar are also reapplied. A help menu item and ActivateModuleCommand both raise the
 * static GoToHelp event with the localized help title.
 */
using System;
using Cirrious.MvvmCross.ViewModels;
using Cirrious.CrossCore;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Windows.Input;
using System.Threading.Tasks;
using Android.Graphics;
using Android.Runtime;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
	public class HomeViewModel : FrameScreen
	{
		private readonly IApplicationBus bus;
		Action<Type> ActivateModuleDelegate;

		AppContext Context;
		HomePageInfo HPI;
		IComposedNavigationService ComposedNavigation;

		string _title;

		public delegate void OnGoToHelp(string HelpTabName);
		/// <summary>
		/// Static, so every handler attached here hears help requests from any HomeViewModel
		/// instance.
		/// </summary>
		public static event OnGoToHelp GoToHelp;


		public string ModuleName
		{
			get { return "Start"; }
		}

		public string Title { get { return _title; } }

		BindableCollection<ModuleItemViewModel> _Modules;
		public BindableCollection<ModuleItemViewModel> Modules
		{
			get { return _Modules; }
			set { _Modules = value; NotifyOfPropertyChange(() => Modules); }
		}

		List<ModuleInfo> moduleInfos;

		Uri _BackgroundImageUri;
		public Uri BackgroundImageUri
		{
			get
			{
				return _BackgroundImageUri;
			}
			set
			{
				_BackgroundImageUri = value;
				NotifyOfPropertyChange(() => BackgroundImageUri);
			}
		}


		string _BackgroundImageUriAndroid;
		public string BackgroundImageUriAndroid
		{
			get
			{
				return _BackgroundImageUriAndroid;
			}
			set
			{
				_BackgroundImageUriAndroid = value;
				NotifyOfPropertyChange(() => BackgroundImageUriAndroid);
			}
		}

		Uri _LogoImageUri;
		public Uri LogoImageUri
		{
			get
			{
				return _LogoImageUri;
			}
			set
			{
				_LogoImageUri = value;
				NotifyOfPropertyChange(() => LogoImageUri);
			}
		}



		string _LogoImageUriAndroid;
		public string LogoImageUriAndroid
		{
			get
			{
				return _LogoImageUriAndroid;
			}
			set
			{
				_LogoImageUriAndroid = value;
				NotifyOfPropertyChange(() => LogoImageUriAndroid);
			}
		}

		string _LogoVerticalImageUriAndroid;
		public string LogoVerticalImageUriAndroid
		{
			get
			{
				return _LogoVerticalImageUriAndroid;
			}
			set
			{
				_LogoVerticalImageUriAndroid = value;
				NotifyOfPropertyChange(() => LogoVerticalImageUriAndroid);
			}
		}


		public System.Windows.Input.ICommand ActivateModuleCommand
		{
			get
			{

				return new MvxCommand(() =>
				{
					// Routes to the same handler as the help menu item.
					HandleClick(this, EventArgs.Empty);
				});
			}
		}


		public ApplicationBarMenuItem helpBtn;
		public HomeViewModel(AppContext context, List<ModuleInfo> moduleInfos, SyncViewModel sync, IApplicationBus bus, IComposedNavigationService composedNavigation)
		{
			this.Context = context;
			this.ComposedNavigation = composedNavigation;
			this.moduleInfos = moduleInfos;
			this.helpBtn = new ApplicationBarMenuItem(context.Tr("Help", "Hilfe", "Aide"));
			this.helpBtn.Click += HandleClick;
			this.ItemsInternal = new BindableCollection<ApplicationBarMenuItem>(new[] { helpBtn });
			// Through this handler the sync model keeps a reference to this view model.
			sync.SyncExecuted += new Action<object, EventArgs>(sync_SyncExecuted);
			_title = ModuleName;
			this.bus = bus;
		}

		private async void sync_SyncExecuted(object arg1, System.EventArgs arg2)
		{
			await SetHomeScreenImages();
			// Colours are reapplied only after the images have been reloaded.
			MainPageViewModelBase.setAppColors(await Context.DataSource.GetHomeScreenInfo(), Context.CurrentSpace);

			if (ComposedNavigation != null)
			{
				ComposedNavigation.SetApplicationBar(Navigation);
			}
		}

		private void HandleClick(object sender, EventArgs e)
		{
			// Nothing happens when no handler is attached.
			if (GoToHelp != null) { GoToHelp(Context.Tr("Help", "Hilfe", "Aide")); }
		}


		protected override void OnInitialize()
		{
			// Modules are built before the base initialization runs.
			Initialize();
			base.OnInitialize();
		}

		private void Initialize()
		{
			var items = new BindableCollection<ModuleItemViewModel>();

			// Returns a fresh closure per type, so each tile activates its own module rather than
			// the last one in the loop.
			Func<Type, Action> act = t=>()=> bus.ActivateModule(t);


			foreach (var info in moduleInfos)
			{
				items.Add(new ModuleItemViewModel(act(info.Type))
				{
					Name = info.Title,
					ShowInTabNavigation = info.ShowInTabNavigation
				});
			}

			Modules = items;
		}

		public void Refresh()
		{
			foreach (var mod in Modules)
			{
				// Re-raises the Kachel notification on every tile so their views read it again.
				mod.NotifyOfPropertyChange(() => mod.Kachel);
			}
		}


		private async Task SetHomeScreenImages()
		{
			var source = Context.DataSource;

			if (await source.ExistsHomeScreenImage(".jpg"))
			{
				Uri preUri = source.GetHomeScreenImageUri(".jpg");
				BackgroundImageUri = preUri != null ? preUri : null;
				// Without a background file only the Android path is cleared; BackgroundImageUri
				// keeps its previous value.
				BackgroundImageUriAndroid = BackgroundImageUri.AbsolutePath;
			}
			else
			{
				BackgroundImageUriAndroid = "";
			}

			if (await source.ExistsHomeScreenLogoImage(".png"))
			{
				Uri preUri = source.GetHomeScreenLogoImageUri(".png");
				LogoImageUri = preUri != null ? preUri : null;
				var isOrientationVertical = false;
				try
				{
					// A logo taller than it is wide goes into the vertical slot. Any exception
					// while decoding or reading the bitmap is swallowed, and the logo is then
					// treated as horizontal.
					Bitmap myBitmap = BitmapFactory.DecodeFile(LogoImageUri.AbsolutePath.Trim());
					if (myBitmap.Height > myBitmap.Width)
					{
						isOrientationVertical = true;
					}
				}
				catch (Exception)
				{
				}
				// Exactly one of the two logo paths is filled and the other is set to empty.
				if (isOrientationVertical)
				{
					LogoVerticalImageUriAndroid = LogoImageUri.AbsolutePath;
					LogoImageUriAndroid = "";
				}
				else
				{
					LogoVerticalImageUriAndroid = "";
					LogoImageUriAndroid = LogoImageUri.AbsolutePath;
				}
			}
			else
			{
				// Only the horizontal logo path is cleared here.
				LogoImageUriAndroid = "";
			}
		}

		protected override async void OnActivate()
		{
			// Because this method is async void, base activation runs only after the images are
			// set.
			await SetHomeScreenImages();

			base.OnActivate();
		}
	}
}
