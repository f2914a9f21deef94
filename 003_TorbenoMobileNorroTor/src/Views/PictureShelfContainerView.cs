/*
 * Activity that hosts the picture shelf screens as fragments, one registered per view model type,
 * including the shared room, member and QR code pickers. When the slide container is showing, Back
 * is routed through that screen's field check.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;
using Torbeno.Mobile.Platform;
using Torbeno.Mobile.NorroTor.ViewModels;

namespace Torbeno.Mobile.NorroTor.Views
{
	[Activity(Label = "NorroTor", Exported = true)]
	public class PictureShelfContainerView : MvxActivityFragmentHost
	{
		public PictureShelfContainerView()
		{
            Register<PictureShelfHomeViewModel   >(()=> new PictureShelfHomeView   ());
            Register<PictureShelfGroupViewModel  >(()=> new PictureShelfGroupView  ());
            Register<PictureShelfSlideContainerViewModel>(()=> new PictureShelfSlideContainerView());
			Register<RoomPickerViewModel>(()=> new RoomPickerView());
			Register<MemberPickerViewModel>(()=> new MemberPickerView());
            Register<PictureShelfAddMiscTagViewModel   >(()=> new PictureShelfAddMiscTagView   ());
            Register<PictureShelfImageViewModel>(()=> new PictureShelfImageView());
            Register<QRCodeScanViewModel>(()=> new QRCodeScanView());
        }
		protected override void OnCreate(Bundle bundle)
		{
			ViewId = Resource.Layout.picturesBrowser;
			FragmentHostId = Resource.Id.fragmentHost;
			base.OnCreate(bundle);
		}

		/// <summary>
		/// While a slide container view model is current, Back never reaches the base handler here
		/// and CheckReqiredAndGoBackFields decides what happens. Every other view model gets the
		/// default Back.
		/// </summary>
		public override void OnBackPressed()
		{
			FrameViewModelBase v = VM as FrameViewModelBase;
			if (v is PictureShelfSlideContainerViewModel)
			{
				((PictureShelfSlideContainerViewModel)v).CheckReqiredAndGoBackFields();
			}
			else
			{
				base.OnBackPressed();
			}
		}

	}
}
