/*
 * Activity that hosts the settings screens as fragments: office account, space list, space edit,
 * add account, general, home and QR code scan. Each is built by its registered factory for its
 * view model type inside the settingsContainer layout.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;
using Torbeno.Mobile.Platform;
using Torbeno.Mobile.NorroTor.ViewModels;
using Torbeno.Mobile.ViewModels.Settings;

namespace Torbeno.Mobile.NorroTor.Views
{
	[Activity(Label = "NorroTor", Exported = true)]
	public class SettingsContainerView : MvxActivityFragmentHost
	{
		public SettingsContainerView()
		{
			Register<SettingsOfficeAccountViewModel>(() => new SettingsOfficeAccountView());
			Register<SettingsSpaceListViewModel>(() => new SettingsSpaceListView());
			Register<SettingsAddAccountViewModel>(() => new SettingsAddAccountView());
			Register<SettingsGeneralViewModel>(() => new SettingsGeneralView());
			Register<SettingsSpaceEditViewModel>(() => new SettingsSpaceEditView());
			Register<SettingsHomeViewModel>(() => new SettingsHomeView());
			Register<QRCodeScanViewModel>(() => new QRCodeScanView());
		}
		protected override void OnCreate(Bundle bundle)
		{
			// Back is not overridden in this host, so every settings screen uses the default Back
			// handling.
			ViewId = Resource.Layout.settingsContainer;
			FragmentHostId = Resource.Id.fragmentHost;
			base.OnCreate(bundle);
		}
	}
}
