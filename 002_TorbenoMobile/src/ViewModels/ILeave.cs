/*
 * Declares Leave, which takes an invisible flag.
 */
namespace Torbeno.Mobile.ViewModels
{
    public interface ILeave
    {
        void Leave(bool invisible);
    }
}
