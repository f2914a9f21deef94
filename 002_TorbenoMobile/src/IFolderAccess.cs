/*
 * Resolves a relative path to a DirectoryInfo asynchronously.
 */
using System.IO;
using System.Threading.Tasks;

namespace Torbeno.Mobile
{
    public interface IFolderAccess
    {
        Task<DirectoryInfo> GetFolder(string relativePath);
    }
}
