/*
 * Declares a single call that receives a SnagPinpointResult.
 */
namespace Torbeno.Mobile
{
    public interface IResultGateway
    {
        void NotifyOfResult(SnagPinpointResult result);
    }
}
