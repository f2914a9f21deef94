using System;

namespace System.Windows
{
	public class RoutedEventArgs : EventArgs
	{
		public RoutedEventArgs() { }
		/// <summary>
		/// Only code in this assembly can set this property.
		/// </summary>
		public object OriginalSource { get; internal set; }
	}
}
