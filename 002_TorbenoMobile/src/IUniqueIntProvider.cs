/*
 * Supplies a unique integer asynchronously on each call.
 */
using System.Threading.Tasks;

namespace Torbeno.Mobile
{
    public interface IUniqueIntProvider
    {
        Task<int> GetUniqueIntegerAsync();
    }
}
