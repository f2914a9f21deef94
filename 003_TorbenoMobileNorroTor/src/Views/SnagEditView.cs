using Android.OS;
using Android.Views;
using Cirrious.MvvmCross.Binding.Droid.BindingContext;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;
using Torbeno.Mobile.NorroTor.ViewModels;

namespace Torbeno.Mobile.NorroTor.Views
{
	/// <summary>
	/// Snag edit fragment: the list of field editors of one snag; the first visible row is kept
	/// in the view model.
	/// </summary>
	public class SnagEditView : MvxFragment
	{
		View thisView;
		int index;

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			base.OnCreateView(inflater, container, savedInstanceState);
			thisView = this.BindingInflate(Resource.Layout.SnagEditView, null);

			// Lets the input fields inside the rows take focus instead of the row itself.
			SnagEditExListView slv = thisView.FindViewById<SnagEditExListView>(Resource.Id.slv_listView);
			slv.ItemsCanFocus = true;

			return thisView;
		}

		public override void OnPause()
		{
			if (thisView != null)
			{
				SnagEditExListView LV = thisView.FindViewById<SnagEditExListView>(Resource.Id.slv_listView);
				index = LV.FirstVisiblePosition;
				((SnagEditViewModel)ViewModel).LVScrollIndex = index;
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
				index = ((SnagEditViewModel)ViewModel).LVScrollIndex;
				SnagEditExListView LV = thisView.FindViewById<SnagEditExListView>(Resource.Id.slv_listView);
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
