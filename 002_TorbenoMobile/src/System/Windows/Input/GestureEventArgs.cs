using System.Windows;

namespace System.Windows.Input
{
	/// <summary>
	/// Gesture event data with a Handled flag.
	/// </summary>
	public sealed class GestureEventArgs : RoutedEventArgs
	{
		public bool Handled { get; set; }
	}
}
