/*
 * Keeps the member list's scroll position across pause and resume: it records the first visible
 * row when paused and scrolls back to that row when resumed.
 */
using Android.OS;
using Android.Views;
using DeapExtensions.Binding.Droid.Views;
using Cirrious.MvvmCross.Binding.BindingContext;
using Cirrious.MvvmCross.Binding.Droid.BindingContext;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;

namespace Torbeno.Mobile.NorroTor.Views
{
	public class MemberListView : MvxFragment
	{
		View thisView;
		/// <summary>
		/// Row index saved by OnPause; it starts at 0, the top of the list.
		/// </summary>
		int index = 0;
			public override Android.Views.View OnCreateView (Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Bundle savedInstanceState)
			{
			base.OnCreateView (inflater, container, savedInstanceState);

			this.thisView = this.BindingInflate(Resource.Layout.MemberListView, null);
			return thisView;
		}

		public override void OnPause ()
		{
			if (thisView != null) {
				var memberlist = thisView.FindViewById<BindableGroupListView> (Resource.Id.GroupListView);
				index = memberlist.FirstVisiblePosition;
			}
			base.OnPause ();
		}

		public override void OnResume ()
		{
			base.OnResume ();

			if (thisView != null) {
				var memberlist = thisView.FindViewById<BindableGroupListView> (Resource.Id.GroupListView);

				// An empty list is left alone. A saved index past the end falls back to row 0; for
				// example, index 12 with only 5 rows scrolls to the top.
				if (memberlist.Count > 0) {
					if (memberlist.Count > index) {
						memberlist.SetSelectionFromTop (index, 0);
					} else {
						memberlist.SetSelectionFromTop (0, 0);
					}		
				}
			}
		}
	}
}
