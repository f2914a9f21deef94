using Android.OS;
using Android.Views;
using Cirrious.MvvmCross.Binding.Droid.BindingContext;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;

namespace Torbeno.Mobile.NorroTor.Views
{
	/// <summary>
	/// Fragment listing the filter criteria of the snag or diary list.
	/// </summary>
	public class FilterListView : MvxFragment
	{
		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			base.OnCreateView(inflater, container, savedInstanceState);
			return this.BindingInflate(Resource.Layout.FilterListView, null);
		}
	}
}
