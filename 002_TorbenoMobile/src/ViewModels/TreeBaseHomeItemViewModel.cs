/*
 * Plain property bag grouping a title, module info, a screen view model and a navigation service.
 */
using System.Reactive.Concurrency;
using Torbeno;
using Torbeno.Mobile.Core;

namespace Torbeno.Mobile.ViewModels
{
	public class TreeBaseHomeItemViewModel
	{
		public string Title
		{
			get;
			set;
		}
		
		public ModuleInfo Info
		{
			get;
			set;
		}

		public Screen ViewModel
		{
			get;
			set;
		}

		public IFragmentNavigationService Navigation
		{
			get;
			set;
		}
	}
}
