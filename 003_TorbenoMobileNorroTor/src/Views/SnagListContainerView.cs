/*
 * Activity that hosts the snag screens as fragments keyed by view model type. These include list,
 * edit, image and presets, plus the shared room, member, filter and QR pickers. On the edit
 * screen, Back goes through a required-field check.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;
using Torbeno.Mobile.Platform;
using Torbeno.Mobile.NorroTor.ViewModels;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using Torbeno.Mobile.ViewModels.SnagList;

namespace Torbeno.Mobile.NorroTor.Views
{
	[Activity(Label = "NorroTor", Exported = true)]
	public class SnagListContainerView : MvxActivityFragmentHost
	{
		public SnagListContainerView()
		{
            Register<SnagListViewModel>(() => new SnagListView());
            Register<SnagEditViewModel>(() => new SnagEditView());
			Register<ImageViewModel>(() => new SnagImageView());
            Register<RoomPickerViewModel>(() => new RoomPickerView());
			Register<MemberPickerViewModel>(() => new MemberPickerView());
			Register<FilterListViewModel>(() => new FilterListView());
			Register<QRCodeScanViewModel>(() => new QRCodeScanView());
            Register<SnagPresetsListViewModel>(() => new SnagPresetsListView());
		}
		protected override void OnCreate(Bundle bundle)
		{
			ViewId = Resource.Layout.SnagListMain;
			FragmentHostId = Resource.Id.fragmentHost;
			base.OnCreate(bundle);
		}

		/// <summary>
		/// On the edit screen, Back is handed entirely to CheckReqiredFieldsAndGoBack and the base
		/// handler is not called. Other screens go back normally.
		/// </summary>
		public override void OnBackPressed()
		{
			FrameViewModelBase v = VM as FrameViewModelBase;
			if (v is SnagEditViewModel)
			{
				((SnagEditViewModel)v).CheckReqiredFieldsAndGoBack();
			}
			else
			{
				base.OnBackPressed();
			}
		}
	}
}
