/*
 * Declares a generic repository whose only operation loads all items as a list.
 */
using PageFiles;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Torbeno.Mobile
{
	public interface IRepository<T>
	{
        Task<IList<T>> GetAllAsync();
	}
}
