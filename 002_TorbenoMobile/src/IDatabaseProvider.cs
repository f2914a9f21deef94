/*
 * Opens an IDatabase asynchronously from a relative path.
 */
using System.Threading.Tasks;
using Torbeno.Mobile.Data;

namespace Torbeno.Mobile
{
	public interface IDatabaseProvider
	{
        Task<IDatabase> OpenDatabaseAsync(string relativePath);
	}
}
