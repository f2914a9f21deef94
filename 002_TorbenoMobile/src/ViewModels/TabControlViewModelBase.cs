/*
 * Base screen for tab containers: child screens sit in Items, and ActivateItem does nothing unless
 * a subclass overrides it.
 */
using System.Collections.Concurrent;

using System.Linq.Expressions;
using Cirrious.MvvmCross.ViewModels;

namespace Torbeno.Mobile.ViewModels
{
	public class TabControlViewModelBase : Screen
	{
		private BindableCollection<Screen> _Items = new BindableCollection<Screen>();
		public BindableCollection<Screen> Items
		{
			get { return _Items; }
			set { _Items = value; }
		}

		public virtual void ActivateItem(Screen item)
		{ }
	}
}
