using System;
using Torbeno.Mobile.Core;

namespace Torbeno.Mobile
{
	/// <summary>
	/// Event data that hands listeners the Space that became current.
	/// </summary>
	public class SpaceChangedEventArgs : EventArgs
	{
		private readonly Space _NewSpace;
		public Space NewSpace { get { return _NewSpace; } }

		public SpaceChangedEventArgs(Space newSpace)
		{
			_NewSpace = newSpace;
		}
	}
}
