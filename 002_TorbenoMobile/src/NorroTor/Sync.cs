/*
 * Empty class with only a parameterless constructor and no state.
 */
using Torbeno.Mobile.NorroTor;

namespace Torbeno.Mobile.NorroTor
{
	class Sync
	{
		public Sync() { }
	}
}
