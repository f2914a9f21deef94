/*
 * Raises SDCardRemoved with plain EventArgs.
 */
namespace Torbeno.Mobile.Networking
{
    public interface ISDStorage
    {
        event System.Action<object, System.EventArgs> SDCardRemoved;
    }
}
