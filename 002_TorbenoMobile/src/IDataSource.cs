/*
 * Fetches a value of type T by a mode string and a relative path.
 */
namespace Torbeno.Mobile
{
    public interface IDataSource
    {
        T Get<T>(string mode, string relativePath);
    }
}
