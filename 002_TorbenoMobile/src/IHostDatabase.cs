/*
 * Returns the host's IDatabase synchronously, unlike IDatabaseProvider's async open.
 */
using Torbeno.Mobile.Data;

namespace Torbeno.Mobile
{
	public interface IHostDatabase
	{
		IDatabase GetDatabase();
	}
}
