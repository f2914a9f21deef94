/*
 * Declares one setter that takes the relative root folder name.
 */
namespace Torbeno.Mobile
{
    public interface IDirectFileSystemAccess
    {
        void SetRelativeRootFolderName(string name);
    }
}
