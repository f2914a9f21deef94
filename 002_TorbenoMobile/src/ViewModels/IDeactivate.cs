/*
 * Declares a single Deactivate call.
 */
namespace Torbeno.Mobile.ViewModels
{
    public interface IDeactivate
    {
        void Deactivate();
    }
}
