/*
 * Navigation event data that adds its flags and target Uri to Cancel.
 */
using System;
using System.ComponentModel;

namespace System.Windows.Navigation
{
	public sealed class NavigatingCancelEventArgs : CancelEventArgs
	{
		public bool IsCancelable { get; set; }
		public bool IsNavigationInitiator { get; set; }
		public NavigationMode NavigationMode { get; set; }
		public Uri Uri { get; set; }
	}
}
