using Android.App;
using Android.OS;
using Torbeno.Mobile.Platform;
using Torbeno.Mobile.NorroTor.ViewModels;

namespace Torbeno.Mobile.NorroTor.Views
{
	/// <summary>
	/// Activity of the web portal tab; it hosts the portal page.
	/// </summary>
	[Activity(Label = "NorroTor", Exported = true)]
	public class ZaltenexWebContainer : MvxActivityFragmentHost
	{
		public ZaltenexWebContainer()
		{
			Register<ZaltenexWebViewModel>(() => new ZaltenexWebView());
		}
		/// <summary>
		/// Layout and host ids must be set before base.OnCreate.
		/// </summary>
		protected override void OnCreate(Bundle bundle)
		{
			ViewId = Resource.Layout.ZaltenexWebContainer;
			FragmentHostId = Resource.Id.fragmentHost;
			base.OnCreate(bundle);
		}
		/// <summary>
		/// The portal page is the only page, so back goes to the parent like the other tabs.
		/// </summary>
		public override void OnBackPressed()
		{
			if (Parent == null)
				base.OnBackPressed();
			else
				Parent.OnBackPressed();
		}
	}
}
