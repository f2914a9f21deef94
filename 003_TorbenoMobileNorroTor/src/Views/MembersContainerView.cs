/*
 * Activity that hosts the member list and member detail fragments, picking the fragment by view
 * model type. Callers can recolour the background of the layout element with id FileTreeMainView.
 */
using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;
using Torbeno.Mobile.NorroTor.ViewModels;
using Torbeno.Mobile.Platform;

namespace Torbeno.Mobile.NorroTor.Views
{
	[Activity(Label = "NorroTor", Exported = true)]
	public class MembersContainerView : MvxActivityFragmentHost
	{
		public MembersContainerView()
		{
			Register<MemberListViewModel>(() => new MemberListView());
			Register<MemberDetailViewModel>(() => new MemberDetailView());
		}

		protected override void OnCreate(Bundle bundle)
		{
			ViewId = Resource.Layout.Members;
			FragmentHostId = Resource.Id.fragmentHost;
			base.OnCreate(bundle);
		}

		public void setBColor(Color cl)
		{
			// FindViewById returns null when the current layout lacks this id, and the next call
			// would then throw.
			LinearLayout ll = FindViewById<LinearLayout>(Resource.Id.FileTreeMainView);
			ll.SetBackgroundColor(cl);
		}

    }
}
