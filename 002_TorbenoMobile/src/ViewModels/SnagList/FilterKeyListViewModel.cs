/*
 * Holds the bindable collection of Tree3Info fields offered for filtering and raises a
 * property-change notification whenever the whole collection is replaced.
 */
using Cirrious.MvvmCross.ViewModels;
using Torbeno.Mobile.NorroTor;
using Torbeno.Mobile.Core;

namespace Torbeno.Mobile.ViewModels.SnagList
{
	public class FilterKeyListViewModel : PropertyChangedBase
	{
		private BindableCollection<Tree3Info.Field> _FilterableFields = null;
		public BindableCollection<Tree3Info.Field> FilterableFields
		{
			get
			{
				return _FilterableFields;
			}
			set
			{
				_FilterableFields = value;
				NotifyOfPropertyChange(() => FilterableFields);
			}
		}
	}
}
