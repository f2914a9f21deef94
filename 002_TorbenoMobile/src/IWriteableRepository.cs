/*
 * Adds deletion, insertion that returns an int, and persisting of changes to a repository.
 */
using PageFiles;
using System.Threading.Tasks;

namespace Torbeno.Mobile
{
    public interface IWriteableRepository<T> : IRepository<T>
    {
        Task DeleteAsync(T subscription);
        Task<int> InsertAsync(T subscription);
        Task PersistChangesAsync();
    }
}
