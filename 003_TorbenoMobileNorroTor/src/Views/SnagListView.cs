using Android.OS;
using Android.Views;
using Cirrious.MvvmCross.Binding.Droid.BindingContext;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;
using Torbeno.Mobile.NorroTor.ViewModels;

namespace Torbeno.Mobile.NorroTor.Views
{
	/// <summary>
	/// Snag list fragment with search; the first visible row is kept in the view model.
	/// </summary>
	public class SnagListView : MvxFragment
	{
		View thisView;
		int index;

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			base.OnCreateView(inflater, container, savedInstanceState);
			thisView = this.BindingInflate(Resource.Layout.SnagListView, null);
			return thisView;
		}

		/// <summary>
		/// The first visible row is stored before pausing so it can be restored on resume.
		/// </summary>
		public override void OnPause()
		{
			if (thisView != null)
			{
				SnagExListView LV = thisView.FindViewById<SnagExListView>(Resource.Id.sl_listView);
				index = LV.FirstVisiblePosition;
				((SnagListViewModel)ViewModel).LVScrollIndex = index;
			}
			base.OnPause();
		}

		/// <summary>
		/// Restores the stored row; a stored row beyond the count falls back to the top.
		/// </summary>
		public override void OnResume()
		{
			base.OnResume();
			if (thisView != null)
			{
				index = ((SnagListViewModel)ViewModel).LVScrollIndex;
				SnagExListView LV = thisView.FindViewById<SnagExListView>(Resource.Id.sl_listView);
				if (LV.Count > 0)
				{
					if (LV.Count > index)
						LV.SetSelectionFromTop(index, 0);
					else
						LV.SetSelectionFromTop(0, 0);
				}
			}
		}
	}
}
