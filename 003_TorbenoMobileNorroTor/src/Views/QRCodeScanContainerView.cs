/*
 * Activity that hosts the QR code scan fragment and the server check fragment, creating each for
 * its view model type inside the fragment host of the QRCodeScanLayout layout.
 */
using Android.App;
using Android.OS;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;
using Torbeno.Mobile.Platform;
using Torbeno.Mobile.NorroTor.ViewModels;

namespace Torbeno.Mobile.NorroTor.Views
{
	[Activity(Label = "NorroTor", Exported = true)]
	public class QRCodeScanContainerView : MvxActivityFragmentHost
	{
		public QRCodeScanContainerView()
		{
			Register<QRCodeScanViewModel>(() => new QRCodeScanView());
			Register<QRCodeScanServerCheckViewModel>(() => new QRCodeScanServerCheckView());
		}
		protected override void OnCreate(Bundle bundle)
		{
			ViewId = Resource.Layout.QRCodeScanLayout;
			FragmentHostId = Resource.Id.fragmentHost;
			base.OnCreate(bundle);
		}
	}
}
