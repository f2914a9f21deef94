using Android.OS;
using Android.Views;
using Cirrious.MvvmCross.Binding.Droid.BindingContext;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;

namespace Torbeno.Mobile.NorroTor.Views
{
	/// <summary>
	/// Fragment for picking a room with three wheels and the matching room list.
	/// </summary>
	public class RoomPickerView : MvxFragment
	{
		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			base.OnCreateView(inflater, container, savedInstanceState);
			return this.BindingInflate(Resource.Layout.RoomPickerView, null);
		}
	}
}
